// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: DICOM Part 10 files (PS3.10 §7): preamble, "DICM", meta group and data set; the file reference.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom.IO
{
    public interface IFileReference
    {
        string Name { get; }
        bool Exists { get; }
        void Delete();
    }

    internal sealed class FileReference : IFileReference
    {
        internal FileReference(string name) { Name = Path.GetFullPath(name); }

        public string Name { get; }
        public bool Exists => System.IO.File.Exists(Name);
        public void Delete() { if (Exists) System.IO.File.Delete(Name); }
        public override string ToString() => Name;
    }
}

namespace FellowOakDicom
{
    public enum FileReadOption { Default, ReadAll, ReadLargeOnDemand, SkipLargeTags }

    public class DicomFile
    {
        public DicomFile() { Dataset = new DicomDataset(); FileMetaInfo = new DicomFileMetaInformation(); }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo = new DicomFileMetaInformation(dataset);
        }

        public DicomDataset Dataset { get; protected set; }

        // The file on disk this object was opened from or last saved to; null for one that only lives in memory.
        public IFileReference File { get; protected internal set; }

        public DicomFileMetaInformation FileMetaInfo { get; protected set; }

        // ----- reading -----

        public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default) => Open(fileName, null, readOption);

        public static DicomFile Open(string fileName, Encoding fallbackEncoding, FileReadOption readOption = FileReadOption.Default)
        {
            DicomFile f = Parse(System.IO.File.ReadAllBytes(fileName), fallbackEncoding);
            f.File = new FileReference(fileName);
            return f;
        }

        public static DicomFile Open(Stream stream, FileReadOption readOption = FileReadOption.Default) => Parse(ReadAll(stream), null);
        public static DicomFile Open(Stream stream, Encoding fallbackEncoding, FileReadOption readOption = FileReadOption.Default) => Parse(ReadAll(stream), fallbackEncoding);

        public static Task<DicomFile> OpenAsync(string fileName, FileReadOption readOption = FileReadOption.Default) => OpenAsync(fileName, null, readOption);

        public static async Task<DicomFile> OpenAsync(string fileName, Encoding fallbackEncoding, FileReadOption readOption = FileReadOption.Default)
        {
            DicomFile f = Parse(await System.IO.File.ReadAllBytesAsync(fileName).ConfigureAwait(false), fallbackEncoding);
            f.File = new FileReference(fileName);
            return f;
        }

        public static async Task<DicomFile> OpenAsync(Stream stream, FileReadOption readOption = FileReadOption.Default) => Parse(await ReadAllAsync(stream).ConfigureAwait(false), null);
        public static async Task<DicomFile> OpenAsync(Stream stream, Encoding fallbackEncoding, FileReadOption readOption = FileReadOption.Default) => Parse(await ReadAllAsync(stream).ConfigureAwait(false), fallbackEncoding);

        private static byte[] ReadAll(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static async Task<byte[]> ReadAllAsync(Stream stream)
        {
            var ms = new MemoryStream();
            await stream.CopyToAsync(ms).ConfigureAwait(false);
            return ms.ToArray();
        }

        private static bool IsDicm(byte[] b, int at) => b.Length >= at + 4 && b[at] == 'D' && b[at + 1] == 'I' && b[at + 2] == 'C' && b[at + 3] == 'M';

        internal static DicomFile Parse(byte[] b, Encoding fallback)
        {
            int pos;
            if (IsDicm(b, 128)) pos = 132;
            else if (IsDicm(b, 0)) pos = 4;
            else if (b.Length >= 2 && BinaryPrimitives.ReadUInt16LittleEndian(b) == 0x0002) pos = 0;   // meta group without preamble
            else if (b.Length >= 8 && b[0] % 2 == 0 && b[0] >= 2 && b[0] <= 0x10 && b[1] == 0 && BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) < b.Length)
            {
                // No meta information: a bare data set, read as implicit VR little endian (PS3.5 §10.1 default).
                DicomDataset bare = DicomDatasetCodec.Decode(b, 0, b.Length, DicomTransferSyntax.ImplicitVRLittleEndian, fallback);
                return new DicomFile { Dataset = bare, FileMetaInfo = new DicomFileMetaInformation(bare) };
            }
            else throw new DicomDataException("Not a DICOM file: no \"DICM\" prefix and no data set");

            // The meta group is explicit VR little endian; its end is where group 0002 stops.
            int metaEnd = pos;
            while (metaEnd + 8 <= b.Length && BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(metaEnd)) == 0x0002)
            {
                string vr = Encoding.ASCII.GetString(b, metaEnd + 4, 2);
                DicomVR v = DicomVR.Lookup(vr) ?? throw new DicomDataException($"Bad VR '{vr}' in file meta information");
                metaEnd += v.LongLength ? 12 + (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(metaEnd + 8)) : 8 + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(metaEnd + 6));
            }
            DicomDataset metaSet = DicomDatasetCodec.Decode(b, pos, metaEnd - pos, DicomTransferSyntax.ExplicitVRLittleEndian, null);
            var meta = new DicomFileMetaInformation(metaSet);
            DicomTransferSyntax ts = meta.TransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;
            DicomDataset ds = DicomDatasetCodec.Decode(b, metaEnd, b.Length - metaEnd, ts, fallback);
            return new DicomFile { Dataset = ds, FileMetaInfo = meta };
        }

        // ----- writing -----

        public void Save(string fileName, DicomWriteOptions options = null)
        {
            using (var fs = System.IO.File.Create(fileName)) Save(fs, options);
            File = new FileReference(fileName);
        }

        public void Save(Stream stream, DicomWriteOptions options = null)
        {
            byte[] bytes = Encode();
            stream.Write(bytes, 0, bytes.Length);
        }

        public async Task SaveAsync(string fileName, DicomWriteOptions options = null)
        {
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                await SaveAsync(fs, options).ConfigureAwait(false);
            File = new FileReference(fileName);
        }

        public async Task SaveAsync(Stream stream, DicomWriteOptions options = null)
        {
            byte[] bytes = Encode();
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        private byte[] Encode()
        {
            FileMetaInfo.Refresh(Dataset);
            var ms = new MemoryStream();
            ms.Write(new byte[128], 0, 128);
            ms.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            DicomDatasetCodec.Write(ms, FileMetaInfo, DicomTransferSyntax.ExplicitVRLittleEndian);
            DicomDatasetCodec.Write(ms, Dataset, FileMetaInfo.TransferSyntax ?? Dataset.InternalTransferSyntax);
            return ms.ToArray();
        }

        public override string ToString() => $"DicomFile ({FileMetaInfo.MediaStorageSOPInstanceUID?.UID})";
    }

    // The file meta information, group 0002 (PS3.10 §7.1), always explicit VR little endian.
    public class DicomFileMetaInformation : DicomDataset
    {
        // This implementation's class UID: a UUID-derived UID (PS3.5 §B.2).
        private static readonly DicomUID StandInClassUID = new DicomUID("2.25.112910089605698913379667725852723611695", "LORVIDEX fo-dicom stand-in", DicomUidType.Unknown);

        public DicomFileMetaInformation()
        {
            AddOrUpdate(DicomTag.FileMetaInformationGroupLength, 0u);
            AddOrUpdate(new DicomOtherByte(DicomTag.FileMetaInformationVersion, 0x00, 0x01));
            TransferSyntax = DicomTransferSyntax.ExplicitVRLittleEndian;
            ImplementationClassUID = StandInClassUID;
            ImplementationVersionName = "LORVIDEX_FO_1";
        }

        // From a data set: its SOP class, instance and transfer syntax; from a meta group read from a file: that group as it is.
        public DicomFileMetaInformation(DicomDataset dataset) : this()
        {
            if (dataset == null) return;
            if (dataset is DicomFileMetaInformation || dataset.Contains(DicomTag.TransferSyntaxUID))
            {
                Clear();
                foreach (DicomItem item in dataset) if (item.Tag.Group == 2) AddOrUpdate(item);
                return;
            }
            TransferSyntax = dataset.InternalTransferSyntax;
            Refresh(dataset);
        }

        // Media storage SOP class and instance follow the data set's SOP Common module.
        internal void Refresh(DicomDataset dataset)
        {
            string cls = dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, null);
            string inst = dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null);
            if (cls != null) AddOrUpdate(DicomTag.MediaStorageSOPClassUID, cls);
            if (inst != null) AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, inst);
        }

        private DicomUID Uid(DicomTag tag)
        {
            string v = GetSingleValueOrDefault<string>(tag, null);
            return v == null ? null : DicomUID.Parse(v);
        }

        private void SetUid(DicomTag tag, string uid) { if (uid == null) Remove(tag); else AddOrUpdate(tag, uid); }

        public DicomTransferSyntax TransferSyntax
        {
            get { string v = GetSingleValueOrDefault<string>(DicomTag.TransferSyntaxUID, null); return v == null ? null : DicomTransferSyntax.Parse(v); }
            set => SetUid(DicomTag.TransferSyntaxUID, value?.UID.UID);
        }

        public DicomUID MediaStorageSOPClassUID { get => Uid(DicomTag.MediaStorageSOPClassUID); set => SetUid(DicomTag.MediaStorageSOPClassUID, value?.UID); }
        public DicomUID MediaStorageSOPInstanceUID { get => Uid(DicomTag.MediaStorageSOPInstanceUID); set => SetUid(DicomTag.MediaStorageSOPInstanceUID, value?.UID); }
        public DicomUID ImplementationClassUID { get => Uid(DicomTag.ImplementationClassUID); set => SetUid(DicomTag.ImplementationClassUID, value?.UID); }

        public string ImplementationVersionName
        {
            get => GetSingleValueOrDefault<string>(DicomTag.ImplementationVersionName, null);
            set { if (value == null) Remove(DicomTag.ImplementationVersionName); else AddOrUpdate(DicomTag.ImplementationVersionName, value); }
        }

        public string SourceApplicationEntityTitle
        {
            get => GetSingleValueOrDefault<string>(DicomTag.SourceApplicationEntityTitle, null);
            set { if (value == null) Remove(DicomTag.SourceApplicationEntityTitle); else AddOrUpdate(DicomTag.SourceApplicationEntityTitle, value); }
        }
    }
}
