// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the data set walker and the writer that encodes what it walks.
using System.IO;
using System.Text;
using FellowOakDicom.IO;

namespace FellowOakDicom.IO
{
    public interface IByteTarget
    {
        void Write(byte[] buffer, uint offset, uint count);
    }

    public class StreamByteTarget : IByteTarget
    {
        private readonly Stream stream;

        public StreamByteTarget(Stream stream) { this.stream = stream; }

        public void Write(byte[] buffer, uint offset, uint count) => stream.Write(buffer, (int)offset, (int)count);
    }
}

namespace FellowOakDicom.IO.Writer
{
    public class DicomWriteOptions
    {
        public static DicomWriteOptions Default => new DicomWriteOptions();
    }

    // Encodes each walked top-level item (with its nested sequences) in the transfer syntax.
    public class DicomWriter : IDicomDatasetWalker
    {
        private readonly DicomTransferSyntax syntax;
        private readonly IByteTarget target;
        private Encoding encoding;

        public DicomWriter(DicomTransferSyntax syntax, DicomWriteOptions options, IByteTarget target)
        {
            this.syntax = syntax.IsDeflate ? DicomTransferSyntax.ExplicitVRLittleEndian : syntax;
            this.target = target;
        }

        public void OnBeginWalk(DicomDataset dataset) => encoding = dataset.TextEncoding(null);

        public bool OnElement(DicomItem item)
        {
            var ms = new MemoryStream();
            new DicomDatasetCodec.Encoder(ms, syntax.IsExplicitVR, syntax.Endian == Endian.Big).WriteItem(item, encoding);
            target.Write(ms.GetBuffer(), 0, (uint)ms.Length);
            return true;
        }

        public void OnEndWalk() { }
    }
}

namespace FellowOakDicom
{
    public interface IDicomDatasetWalker
    {
        void OnBeginWalk(DicomDataset dataset);
        bool OnElement(DicomItem item);
        void OnEndWalk();
    }

    public class DicomDatasetWalker
    {
        private readonly DicomDataset dataset;

        public DicomDatasetWalker(DicomDataset dataset) { this.dataset = dataset; }

        public void Walk(IDicomDatasetWalker walker)
        {
            walker.OnBeginWalk(dataset);
            foreach (DicomItem item in dataset) if (!walker.OnElement(item)) break;
            walker.OnEndWalk();
        }
    }
}
