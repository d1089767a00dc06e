using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Dicom
{
    /// <summary>One DICOM file of a media file-set, as its DICOMDIR records it.</summary>
    public sealed class DicomDirInstance
    {
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string StudyInstanceUid { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string StudyId { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyDescription { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string Modality { get; set; }
        public string SeriesNumber { get; set; }
        public string SopClassUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string TransferSyntaxUid { get; set; }
        public string InstanceNumber { get; set; }
        /// <summary>The file's path in the file-set, one component per folder (for example DICOM, P0000001, I0000001).</summary>
        public IReadOnlyList<string> ReferencedFileId { get; set; }
    }

    /// <summary>
    /// Writes a DICOMDIR (PS3.10 media storage directory, explicit VR little endian, defined lengths) for a set of files:
    /// PATIENT, STUDY, SERIES and IMAGE records in the directory record sequence, with the byte offsets that link them
    /// (next record at the same level, first record of the level below). <see cref="ReadReferencedFileIds"/> reads such a
    /// file back.
    /// </summary>
    public static class DicomDirWriter
    {
        public const string MediaStorageDirectorySopClassUid = "1.2.840.10008.1.3.10";
        public const string ExplicitVrLittleEndianUid = "1.2.840.10008.1.2.1";
        private const string ImplementationClassUid = "2.25.167306911383372549317312520616519446307";
        private const string ImplementationVersionName = "LORVIDEX_DIR_1";
        private const int PreambleLength = 132;

        private sealed class Record
        {
            public string Type;
            public List<byte[]> Keys = new List<byte[]>();
            public List<Record> Children = new List<Record>();
            public Record NextSibling;
            public int Offset;
            public int Length;
        }

        public static byte[] Build(IEnumerable<DicomDirInstance> instances, string fileSetId, string mediaStorageSopInstanceUid)
        {
            List<Record> patients = BuildTree((instances ?? Enumerable.Empty<DicomDirInstance>()).Where(i => i != null).ToList());
            LinkSiblings(patients);
            List<Record> ordered = new List<Record>();
            foreach (Record p in patients)
                Flatten(p, ordered);

            byte[] meta = BuildMeta(mediaStorageSopInstanceUid);
            byte[] fileSet = Element(0x0004, 0x1130, "CS", Text(fileSetId ?? string.Empty, ' '));
            // fixed-size parts before the sequence: the two root offsets (UL), the consistency flag (US), the sequence header
            int datasetStart = PreambleLength + meta.Length;
            int beforeSequence = fileSet.Length + 12 + 12 + 10;
            int sequenceHeader = 12;
            foreach (Record r in ordered)
                r.Length = 8 + RecordBody(r).Length;

            int position = datasetStart + beforeSequence + sequenceHeader;
            foreach (Record r in ordered)
            {
                r.Offset = position;
                position += r.Length;
            }

            using (var output = new MemoryStream())
            {
                output.Write(new byte[128], 0, 128);
                output.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
                output.Write(meta, 0, meta.Length);
                output.Write(fileSet, 0, fileSet.Length);
                Write(output, Element(0x0004, 0x1200, "UL", BitConverter.GetBytes((uint)(patients.Count > 0 ? patients[0].Offset : 0))));
                Write(output, Element(0x0004, 0x1202, "UL", BitConverter.GetBytes((uint)(patients.Count > 0 ? patients[patients.Count - 1].Offset : 0))));
                Write(output, Element(0x0004, 0x1212, "US", BitConverter.GetBytes((ushort)0)));

                int sequenceLength = ordered.Sum(r => r.Length);
                Write(output, Tag(0x0004, 0x1220));
                Write(output, Encoding.ASCII.GetBytes("SQ"));
                Write(output, new byte[2]);
                Write(output, BitConverter.GetBytes((uint)sequenceLength));
                foreach (Record r in ordered)
                {
                    byte[] body = RecordBody(r);
                    Write(output, Tag(0xFFFE, 0xE000));
                    Write(output, BitConverter.GetBytes((uint)body.Length));
                    Write(output, body);
                }
                return output.ToArray();
            }
        }

        /// <summary>The ReferencedFileID of every record of a DICOMDIR written by <see cref="Build"/> (components joined by '\').</summary>
        public static IReadOnlyList<string> ReadReferencedFileIds(byte[] dicomDir)
        {
            var found = new List<string>();
            if (dicomDir == null || dicomDir.Length < PreambleLength || Encoding.ASCII.GetString(dicomDir, 128, 4) != "DICM")
                throw new InvalidDataException("Not a DICOM file.");
            ReadElements(dicomDir, PreambleLength, dicomDir.Length, found);
            return found;
        }

        private static void ReadElements(byte[] data, int position, int end, List<string> found)
        {
            while (position + 8 <= end)
            {
                ushort group = BitConverter.ToUInt16(data, position);
                ushort element = BitConverter.ToUInt16(data, position + 2);
                if (group == 0xFFFE)
                {
                    uint itemLength = BitConverter.ToUInt32(data, position + 4);
                    ReadElements(data, position + 8, position + 8 + (int)itemLength, found);
                    position += 8 + (int)itemLength;
                    continue;
                }
                string vr = Encoding.ASCII.GetString(data, position + 4, 2);
                int length;
                int valueStart;
                if (vr == "OB" || vr == "OW" || vr == "SQ" || vr == "UN" || vr == "UT")
                {
                    length = (int)BitConverter.ToUInt32(data, position + 8);
                    valueStart = position + 12;
                }
                else
                {
                    length = BitConverter.ToUInt16(data, position + 6);
                    valueStart = position + 8;
                }
                if (length < 0 || valueStart + length > end)
                    throw new InvalidDataException("A DICOMDIR element runs past its end.");
                if (vr == "SQ")
                    ReadElements(data, valueStart, valueStart + length, found);
                else if (group == 0x0004 && element == 0x1500)
                    found.Add(Encoding.ASCII.GetString(data, valueStart, length).TrimEnd(' ', '\0'));
                position = valueStart + length;
            }
        }

        private static List<Record> BuildTree(List<DicomDirInstance> instances)
        {
            var patients = new List<Record>();
            foreach (var byPatient in instances.GroupBy(i => i.PatientId ?? string.Empty))
            {
                DicomDirInstance p = byPatient.First();
                Record patient = new Record { Type = "PATIENT" };
                patient.Keys.Add(Element(0x0010, 0x0010, "PN", Text(p.PatientName, ' ')));
                patient.Keys.Add(Element(0x0010, 0x0020, "LO", Text(p.PatientId, ' ')));
                foreach (var byStudy in byPatient.GroupBy(i => i.StudyInstanceUid ?? string.Empty))
                {
                    DicomDirInstance s = byStudy.First();
                    Record study = new Record { Type = "STUDY" };
                    study.Keys.Add(Element(0x0008, 0x0020, "DA", Text(s.StudyDate, ' ')));
                    study.Keys.Add(Element(0x0008, 0x0030, "TM", Text(s.StudyTime, ' ')));
                    study.Keys.Add(Element(0x0008, 0x0050, "SH", Text(s.AccessionNumber, ' ')));
                    study.Keys.Add(Element(0x0008, 0x1030, "LO", Text(s.StudyDescription, ' ')));
                    study.Keys.Add(Element(0x0020, 0x000D, "UI", Text(s.StudyInstanceUid, '\0')));
                    study.Keys.Add(Element(0x0020, 0x0010, "SH", Text(s.StudyId, ' ')));
                    patient.Children.Add(study);
                    foreach (var bySeries in byStudy.GroupBy(i => i.SeriesInstanceUid ?? string.Empty))
                    {
                        DicomDirInstance r = bySeries.First();
                        Record series = new Record { Type = "SERIES" };
                        series.Keys.Add(Element(0x0008, 0x0060, "CS", Text(r.Modality ?? "OT", ' ')));
                        series.Keys.Add(Element(0x0020, 0x000E, "UI", Text(r.SeriesInstanceUid, '\0')));
                        series.Keys.Add(Element(0x0020, 0x0011, "IS", Text(r.SeriesNumber, ' ')));
                        study.Children.Add(series);
                        foreach (DicomDirInstance i in bySeries)
                        {
                            Record image = new Record { Type = "IMAGE" };
                            image.Keys.Add(Element(0x0004, 0x1500, "CS", Text(string.Join("\\", i.ReferencedFileId ?? new string[0]), ' ')));
                            image.Keys.Add(Element(0x0004, 0x1510, "UI", Text(i.SopClassUid, '\0')));
                            image.Keys.Add(Element(0x0004, 0x1511, "UI", Text(i.SopInstanceUid, '\0')));
                            image.Keys.Add(Element(0x0004, 0x1512, "UI", Text(i.TransferSyntaxUid ?? ExplicitVrLittleEndianUid, '\0')));
                            image.Keys.Add(Element(0x0020, 0x0013, "IS", Text(i.InstanceNumber, ' ')));
                            series.Children.Add(image);
                        }
                    }
                }
                patients.Add(patient);
            }
            return patients;
        }

        private static void Flatten(Record record, List<Record> ordered)
        {
            ordered.Add(record);
            foreach (Record child in record.Children)
                Flatten(child, ordered);
        }

        private static void LinkSiblings(List<Record> records)
        {
            for (int i = 0; i < records.Count; i++)
            {
                records[i].NextSibling = i + 1 < records.Count ? records[i + 1] : null;
                LinkSiblings(records[i].Children);
            }
        }

        // a record's elements in tag order: its links and type (group 0004), then its keys (an IMAGE's group 0004 keys first)
        private static byte[] RecordBody(Record record)
        {
            using (var body = new MemoryStream())
            {
                Write(body, Element(0x0004, 0x1400, "UL", BitConverter.GetBytes((uint)(record.NextSibling?.Offset ?? 0))));
                Write(body, Element(0x0004, 0x1410, "US", BitConverter.GetBytes((ushort)0xFFFF)));
                Write(body, Element(0x0004, 0x1420, "UL", BitConverter.GetBytes((uint)(record.Children.Count > 0 ? record.Children[0].Offset : 0))));
                Write(body, Element(0x0004, 0x1430, "CS", Text(record.Type, ' ')));
                foreach (byte[] key in record.Keys)
                    Write(body, key);
                return body.ToArray();
            }
        }

        private static byte[] BuildMeta(string mediaStorageSopInstanceUid)
        {
            using (var group = new MemoryStream())
            {
                Write(group, Element(0x0002, 0x0001, "OB", new byte[] { 0, 1 }));
                Write(group, Element(0x0002, 0x0002, "UI", Text(MediaStorageDirectorySopClassUid, '\0')));
                Write(group, Element(0x0002, 0x0003, "UI", Text(mediaStorageSopInstanceUid, '\0')));
                Write(group, Element(0x0002, 0x0010, "UI", Text(ExplicitVrLittleEndianUid, '\0')));
                Write(group, Element(0x0002, 0x0012, "UI", Text(ImplementationClassUid, '\0')));
                Write(group, Element(0x0002, 0x0013, "SH", Text(ImplementationVersionName, ' ')));
                byte[] elements = group.ToArray();
                byte[] length = Element(0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)elements.Length));
                return length.Concat(elements).ToArray();
            }
        }

        private static byte[] Text(string value, char pad)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
            return bytes.Length % 2 == 0 ? bytes : bytes.Concat(new[] { (byte)pad }).ToArray();
        }

        private static byte[] Tag(ushort group, ushort element)
        {
            return BitConverter.GetBytes(group).Concat(BitConverter.GetBytes(element)).ToArray();
        }

        private static byte[] Element(ushort group, ushort element, string vr, byte[] value)
        {
            using (var e = new MemoryStream())
            {
                Write(e, Tag(group, element));
                Write(e, Encoding.ASCII.GetBytes(vr));
                if (vr == "OB" || vr == "OW" || vr == "SQ" || vr == "UN" || vr == "UT")
                {
                    Write(e, new byte[2]);
                    Write(e, BitConverter.GetBytes((uint)value.Length));
                }
                else
                {
                    Write(e, BitConverter.GetBytes((ushort)value.Length));
                }
                Write(e, value);
                return e.ToArray();
            }
        }

        private static void Write(Stream output, byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
