/*
 * Parses an OCT container in three passes over one seekable stream. ReadHeader validates the fixed
 * header and records type and version. WalkChunkTable hops from entry to entry by seeking past
 * each payload, building an index of names, payload offsets and declared sizes. Dispatch then
 * hands each indexed payload to the FdaChunks parser chosen by its name. No payload is parsed
 * until the whole table has been walked and bounds-checked, so a truncated file fails before any
 * chunk decoding. Dispatch keeps the first instance of a single-use chunk, gives richer chunk
 * versions precedence whatever their order, and collects unrecognised or duplicate chunks as
 * opaque entries on the returned FdaFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Reads Topcon "flat chunk" OCT files (<c>.fda</c> / <c>.faa</c>):
    /// a 15-byte header — <c>FOCT</c> magic, a 3-byte type selector, two LE int32 version
    /// numbers — followed by a self-describing chunk table. Each entry is a 1-byte name
    /// length, an ASCII name (including its leading '@'), a 4-byte LE payload size, then
    /// the payload; a name length of 0 ends the table. An entry whose declared payload
    /// runs past the end of the stream is reported as a truncated file.
    /// </summary>
    public static class FdaReader
    {
        private const string Magic = "FOCT";
        private const int HeaderSize = 15;

        /// <summary>Parses a complete <c>.fda</c>/<c>.faa</c> file held in memory.</summary>
        public static FdaFile Read(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // The stream is read-only over the caller's array and is disposed here once parsing
            // returns or throws.
            using (MemoryStream memory = new MemoryStream(bytes, false))
            {
                return Read(memory);
            }
        }

        /// <summary>Parses a complete <c>.fda</c>/<c>.faa</c> file from a seekable stream.</summary>
        public static FdaFile Read(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("The .fda stream must be readable.", "stream");
            }

            if (!stream.CanSeek)
            {
                throw new ArgumentException("The .fda stream must be seekable (the chunk table is walked by seeking).", "stream");
            }

            // Passing leaveOpen true keeps disposal of the reader from closing the caller's
            // stream.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                FdaFile file = new FdaFile();
                // Parsing starts at the current position rather than at zero. This offset only
                // feeds header error messages, while chunk offsets recorded later are absolute
                // stream positions.
                long baseOffset = stream.Position;
                // The order matters: the table walk assumes the stream sits just past the 15
                // header bytes, and Dispatch needs the complete, bounds-checked index.
                ReadHeader(reader, baseOffset, file);
                List<FdaChunkIndexEntry> index = WalkChunkTable(reader);
                file.ChunkIndex = index.AsReadOnly();
                Dispatch(reader, index, file);
                return file;
            }
        }

        private static void ReadHeader(BinaryReader reader, long offset, FdaFile file)
        {
            // ReadBytes returns a shorter array instead of throwing at end of stream, hence the
            // explicit length check.
            byte[] header = reader.ReadBytes(HeaderSize);
            if (header.Length < HeaderSize)
            {
                throw new FdaFormatException(
                    "header at offset " + offset + ": only " + header.Length + " of " +
                    HeaderSize + " bytes available (truncated file)");
            }

            // Header layout: bytes 0-3 magic, 4-6 type selector, 7-10 major version, 11-14 minor
            // version.
            string magic = Encoding.ASCII.GetString(header, 0, 4);
            if (magic != Magic)
            {
                throw new FdaFormatException(
                    "header at offset " + offset + ": bad magic '" + Printable(magic) + "' (expected " + Magic + ")");
            }

            string type = Encoding.ASCII.GetString(header, 4, 3);
            // The sibling container types get their own message before the generic unknown-type
            // check, so the caller learns why the file is refused.
            if (type == "FDS" || type == "FAS")
            {
                throw new FdaFormatException(
                    "header at offset " + offset + ": file type '" + type + "' is a Topcon .fds/.fas container, " +
                    "which this reader does not support (its chunk set differs: @IMG_SCAN_03, @IMG_OBS, no segmentation)");
            }

            if (type != "FDA" && type != "FAA")
            {
                throw new FdaFormatException(
                    "header at offset " + offset + ": unknown file type '" + Printable(type) + "' (expected FDA or FAA)");
            }

            file.FileType = type;
            file.MajorVersion = (int)BitConverter.ToUInt32(header, 7);
            file.MinorVersion = (int)BitConverter.ToUInt32(header, 11);
        }

        /// <summary>
        /// Walks the chunk table top to bottom, recording each entry's name, payload
        /// offset and declared size.
        /// </summary>
        private static List<FdaChunkIndexEntry> WalkChunkTable(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            List<FdaChunkIndexEntry> index = new List<FdaChunkIndexEntry>();

            while (true)
            {
                // Remembered for error messages, because the name and size reads below move the
                // position.
                long entryOffset = stream.Position;
                // ReadByte returns -1 at end of stream, so running out of data where a name length
                // is expected ends the table the same way as an explicit 0 terminator, without an
                // error.
                int nameLen = stream.ReadByte();
                if (nameLen <= 0)
                {
                    break;
                }

                byte[] nameBytes = reader.ReadBytes(nameLen);
                if (nameBytes.Length < nameLen)
                {
                    throw new FdaFormatException(
                        "chunk table at offset " + entryOffset + ": chunk name truncated (" +
                        nameBytes.Length + " of " + nameLen + " bytes)");
                }

                string name = Encoding.ASCII.GetString(nameBytes);
                if (name.Length == 0 || name[0] != '@')
                {
                    throw new FdaFormatException(
                        "chunk table at offset " + entryOffset + ": chunk name '" + Printable(name) + "' does not start with '@'");
                }

                byte[] sizeBytes = reader.ReadBytes(4);
                if (sizeBytes.Length < 4)
                {
                    throw FdaFormatException.ForChunk(name, entryOffset, "chunk size field truncated");
                }

                // Read as unsigned into a long, so a size near 4 GiB stays positive and the bounds
                // sum below cannot overflow.
                long declaredSize = BitConverter.ToUInt32(sizeBytes, 0);
                long payloadOffset = stream.Position;

                // Example: an entry at offset 15 with a 10-byte name has its payload at 15 + 1 +
                // 10 + 4 = 30. A declared size of 100 needs a stream of at least 130 bytes, and
                // the next entry starts at 130.
                if (payloadOffset + declaredSize > stream.Length)
                {
                    throw FdaFormatException.ForChunk(
                        name,
                        payloadOffset,
                        "payload of " + declaredSize + " bytes runs past the end of the stream (length " + stream.Length + ", truncated file)");
                }

                index.Add(new FdaChunkIndexEntry(name, payloadOffset, declaredSize));
                // Seeking skips the payload unread; Dispatch returns to it later through the
                // recorded offset.
                stream.Position = payloadOffset + declaredSize;
            }

            return index;
        }

        private static void Dispatch(BinaryReader reader, List<FdaChunkIndexEntry> index, FdaFile file)
        {
            List<FdaContour> contours = new List<FdaContour>();
            List<FdaOpaqueChunk> opaque = new List<FdaOpaqueChunk>();
            List<FdaCorneaResult> corneaResults = new List<FdaCorneaResult>();
            // Ordinal comparison, so chunk names match byte for byte as decoded from ASCII.
            HashSet<string> seenSingletons = new HashSet<string>(StringComparer.Ordinal);

            foreach (FdaChunkIndexEntry entry in index)
            {
                string name = entry.Name;
                long offset = entry.Offset;
                long size = entry.Size;

                // Multi-instance chunks are handled before the singleton check, so every copy is
                // parsed instead of all but the first being shunted to the opaque list.
                switch (name)
                {
                    case "@CONTOUR_INFO":
                        contours.Add(FdaChunks.ParseContourInfo(reader, offset, size));
                        continue; // multi-instance, one @CONTOUR_INFO per layer
                    case "@RESULT_CORNEA_CURVE":
                    case "@RESULT_CORNEA_THICKNESS":
                        // multi-instance, like @CONTOUR_INFO, not singleton
                        corneaResults.Add(FdaChunks.ParseCorneaResult(reader, offset, size, name));
                        continue;
                }

                // HashSet.Add returns false for a name already seen, which routes every repeat of
                // a singleton name to the opaque list.
                if (!seenSingletons.Add(name))
                {
                    // First instance wins; later duplicates of a singleton chunk stay opaque.
                    opaque.Add(new FdaOpaqueChunk(name, offset, size));
                    continue;
                }

                switch (name)
                {
                    case "@FDA_FILE_INFO":
                        file.FileInfo = FdaChunks.ParseFileInfo(reader, offset, size);
                        break;
                    case "@HW_INFO_03":
                        file.Hardware = FdaChunks.ParseHwInfo03(reader, offset, size);
                        break;
                    case "@HW_INFO_02":
                        // Precedence does not depend on chunk order. _03 fills Hardware whenever
                        // it first appears. _02 replaces an earlier result only when there is none
                        // or its LayoutVersion is below 2. _01 is used only when nothing has been
                        // parsed yet.
                        if (file.Hardware == null || file.Hardware.LayoutVersion < 2)
                        {
                            file.Hardware = FdaChunks.ParseHwInfo02Or01(reader, offset, size, 2);
                        }

                        break;
                    case "@HW_INFO_01":
                        if (file.Hardware == null)
                        {
                            file.Hardware = FdaChunks.ParseHwInfo02Or01(reader, offset, size, 1);
                        }

                        break;
                    case "@PATIENT_INFO_02":
                        FdaPatientInfo patient = FdaChunks.ParsePatientInfo02(reader, offset, size);
                        // If _03 came first it created a placeholder patient; copying its raw
                        // bytes across keeps them when this decoded object replaces the
                        // placeholder.
                        if (file.Patient != null)
                        {
                            patient.OpaqueVersion03 = file.Patient.OpaqueVersion03;
                        }

                        file.Patient = patient;
                        break;
                    case "@PATIENT_INFO_03":
                        // The decoded FdaPatientInfo fields always come from the _02 chunk;
                        // _03 is kept raw — stash it on the patient object and also keep it
                        // visible in the opaque-chunk list.
                        if (file.Patient == null)
                        {
                            // When _03 precedes _02, this empty object only carries the raw bytes
                            // until the _02 case swaps in the decoded one.
                            file.Patient = new FdaPatientInfo();
                        }

                        file.Patient.OpaqueVersion03 = FdaChunks.ReadRaw(reader, offset, size, name);
                        opaque.Add(new FdaOpaqueChunk(name, offset, size));
                        break;
                    // _02 overwrites any earlier plain @CAPTURE_INFO result, and a later plain
                    // chunk is skipped by the check in the next case.
                    case "@CAPTURE_INFO_02":
                        file.Capture = FdaChunks.ParseCaptureInfo02(reader, offset, size);
                        break;
                    case "@CAPTURE_INFO":
                        if (file.Capture != null)
                        {
                            // _02 already parsed — keep the richer one.
                            break;
                        }

                        file.Capture = FdaChunks.ParseCaptureInfo(reader, offset, size);
                        break;
                    case "@PARAM_SCAN_04":
                        // Same rule as capture info: _04 overwrites, and _02 only fills an empty
                        // slot.
                        file.ScanParams = FdaChunks.ParseParamScan04(reader, offset, size);
                        break;
                    case "@PARAM_SCAN_02":
                        if (file.ScanParams != null)
                        {
                            break;
                        }

                        file.ScanParams = FdaChunks.ParseParamScan02(reader, offset, size);
                        break;
                    case "@IMG_JPEG":
                        file.Volume = FdaChunks.ParseImgJpeg(reader, offset, size);
                        break;
                    case "@IMG_MOT_COMP_03":
                        file.MotionCompensated = FdaChunks.ParseImgMotComp03(reader, offset, size);
                        break;
                    case "@IMG_FUNDUS":
                        file.Fundus = FdaChunks.ParseImgFundus(reader, offset, size);
                        break;
                    case "@IMG_TRC_02":
                        file.Trc = FdaChunks.ParseImgTrc02(reader, offset, size);
                        break;
                    case "@IMG_PROJECTION":
                        file.Projection = FdaChunks.ParseImgProjection(reader, offset, size);
                        break;
                    case "@REGIST_INFO":
                        file.Registration = FdaChunks.ParseRegistInfo(reader, offset, size);
                        break;
                    case "@EFFECTIVE_SCAN_RANGE":
                        file.EffectiveScanRange = FdaChunks.ParseEffectiveScanRange(reader, offset, size);
                        break;
                    case "@ALIGN_INFO":
                        file.Align = FdaChunks.ParseAlignInfo(reader, offset, size);
                        break;
                    case "@FAST_Q2_INFO":
                        file.QualityStatistics = FdaChunks.ParseFastQ2Info(reader, offset, size);
                        break;
                    case "@PARAM_OBS_02":
                        file.ParamObs = FdaChunks.ParseParamObs02(reader, offset, size);
                        break;
                    case "@THUMBNAIL":
                        file.Thumbnail = FdaChunks.ParseThumbnail(reader, offset, size);
                        break;
                    case "@MAIN_MODULE_INFO":
                        file.MainModule = FdaChunks.ParseMainModuleInfo(reader, offset, size);
                        break;
                    default:
                        // Names with no parser here keep only name, offset and size, so callers
                        // can still locate their payloads in the stream.
                        opaque.Add(new FdaOpaqueChunk(name, offset, size));
                        break;
                }
            }

            // Read-only wrappers over the local lists; a file with no such chunks yields empty
            // lists rather than null.
            file.Contours = contours.AsReadOnly();
            file.OpaqueChunks = opaque.AsReadOnly();
            file.CorneaResults = corneaResults.AsReadOnly();
        }

        /// <summary>
        /// Used only in error messages. It replaces any character outside printable ASCII (32 to
        /// 126) with '?', so corrupt bytes show up legibly; null gives an empty string.
        /// </summary>
        private static string Printable(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                builder.Append((c >= 32 && c < 127) ? c : '?');
            }

            return builder.ToString();
        }
    }
}
