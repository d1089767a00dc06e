using System;
using System.Collections.Generic;
using System.IO;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Result of opening a Cirrus archive file. Inspectable, never thrown.
    /// </summary>
    public sealed class CirrusReadResult
    {
        public CirrusReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }

        public bool Success => Failure == CirrusReadFailure.None && Object != null;

        /// <summary>
        /// The parsed object. Non-null whenever any of the dataset was readable, so a
        /// truncated file still reports the geometry it declared, with the failure
        /// recorded beside it.
        /// </summary>
        public CirrusObject Object { get; internal set; }

        /// <summary>Bytes pulled through the stream reader.</summary>
        public long BytesRead { get; internal set; }

        /// <summary>Number of read calls the parser made against the stream.</summary>
        public int ReadCalls { get; internal set; }
    }

    /// <summary>One B-scan frame, split out and validated.</summary>
    public sealed class CirrusFrame
    {
        internal CirrusFrame(int index, CirrusFrameLocation location, CirrusFrameStatus status,
            byte[] jp2, CirrusJp2Info info, int signatureOffset, string detail)
        {
            Index = index;
            Location = location;
            Status = status;
            Jp2 = jp2;
            Info = info;
            SignatureOffset = signatureOffset;
            Detail = detail;
        }

        public int Index { get; }
        public CirrusFrameLocation Location { get; }
        public CirrusFrameStatus Status { get; }

        /// <summary>The frame bytes as unscrambled.</summary>
        public byte[] Jp2 { get; }

        /// <summary>Parsed JP2/codestream container. Null when the frame could not be read or validated.</summary>
        public CirrusJp2Info Info { get; }

        /// <summary>Byte offset of the signature within the raw frame, -1 when absent.</summary>
        public int SignatureOffset { get; }

        /// <summary>Reason the frame was not assembled.</summary>
        public string Detail { get; }

        public bool Success => (Status == CirrusFrameStatus.Unscrambled || Status == CirrusFrameStatus.Plain) && Info != null;

        /// <summary>
        /// The bare codestream, ready for a decoder. Copied per call from the
        /// retained bytes. Null when the frame is not usable.
        /// </summary>
        public byte[] GetCodestream()
        {
            if (!Success) return null;
            return Info.CopyCodestream(Jp2);
        }
    }

    /// <summary>
    /// Fragment geometry plus what reading actually cost.
    /// </summary>
    public sealed class CirrusFrameLocations
    {
        public CirrusReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }

        public bool Success => Failure == CirrusReadFailure.None;

        public IReadOnlyList<CirrusFrameLocation> Locations { get; internal set; }

        /// <summary>True when pixel data was encapsulated and its fragments were walked.</summary>
        public bool Encapsulated { get; internal set; }

        /// <summary>Bytes actually pulled through the stream reader during the walk.</summary>
        public long BytesRead { get; internal set; }
    }

    /// <summary>
    /// A fully resolved frame set. <see cref="Failure"/> is set when loading stopped
    /// before reaching the end of pixel data (truncation), so a caller can tell a
    /// complete set from a partial one.
    /// </summary>
    public sealed class CirrusFrameSet
    {
        public CirrusReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }

        public bool Success => Failure == CirrusReadFailure.None;

        public IReadOnlyList<CirrusFrame> Frames { get; internal set; }

        /// <summary>Bytes pulled through the stream reader, header metadata included.</summary>
        public long BytesRead { get; internal set; }
    }

    /// <summary>
    /// Reads Zenlelio Cirrus archive files whose <c>PixelData</c> holds the B-scans
    /// as JPEG 2000 codestreams behind a device signature.
    ///
    /// Every tag is read with an explicit decision about its VR, its length and where
    /// its value lives - see <see cref="CirrusDicomParser"/>.
    ///
    /// Nothing here decodes pixels: it yields the codestream bytes and leaves decoding
    /// to a later stage. Reading the header records the pixel span but never copies it.
    /// </summary>
    public static partial class CirrusArchiveReader
    {
        private const int FrameWalkChunkBytes = 256;
        private const int SequentialChunkBytes = 64 * 1024;

        /// <summary>Opens and parses a Cirrus archive file from disk.</summary>
        public static CirrusReadResult ReadHeader(string path, CirrusReadOptions options = null)
        {
            if (!TryOpen(path, out var stream, out var failure)) return failure;
            using (stream) return ReadHeader(stream, path, options);
        }

        /// <summary>
        /// Parses the file meta group and the archive dataset from a seekable stream.
        /// Pixel data is not read - use <see cref="LocateFrames"/> or <see cref="ReadAllFrames(Stream, CirrusObject)"/>
        /// to enumerate the B-scans.
        /// </summary>
        public static CirrusReadResult ReadHeader(Stream stream, string pathLabel = null, CirrusReadOptions options = null)
        {
            options = options ?? CirrusReadOptions.Default;

            var parse = CirrusDicomParser.Parse(stream, options);

            var result = new CirrusReadResult
            {
                Failure = parse.Failure,
                Detail = parse.Detail,
                BytesRead = parse.BytesRead,
                ReadCalls = parse.ReadCalls,
            };

            // The dataset is returned even on a parse failure whenever any of it survived:
            // a truncated pixel tail must not erase the geometry that was declared.
            if (parse.Dataset != null && parse.Dataset.Elements.Count > 0)
            {
                try { result.Object = Build(parse, pathLabel, options); }
                catch (Exception ex)
                {
                    result.Failure = CirrusReadFailure.InternalError;
                    result.Detail = "model build: " + ex.GetType().Name;
                }
            }
            else if (result.Failure == CirrusReadFailure.None)
            {
                result.Failure = CirrusReadFailure.NotDicom;
                result.Detail = "empty dataset";
            }
            return result;
        }

        /// <summary>
        /// Works out where each frame's bytes sit, without copying them. Fragment
        /// headers are walked with targeted seeks and the fragment bodies skipped.
        /// </summary>
        public static CirrusFrameLocations LocateFrames(Stream stream, CirrusObject obj)
        {
            var result = new CirrusFrameLocations { Locations = new CirrusFrameLocation[0] };
            if (obj == null || obj.PixelData == null)
            {
                result.Failure = CirrusReadFailure.MalformedElement;
                result.Detail = "object has no pixel data";
                return result;
            }
            if (stream == null || !stream.CanRead || !stream.CanSeek)
            {
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = "stream must be readable and seekable";
                return result;
            }

            var pixel = obj.PixelData;
            if (pixel.Fragments != null)
            {
                // The parser already located them and read nothing.
                result.Locations = pixel.Fragments;
                result.Encapsulated = true;
                return result;
            }

            try
            {
                var reader = new CirrusStreamReader(stream, FrameWalkChunkBytes, 1024);
                Locate(reader, pixel, result);
                result.BytesRead = reader.BytesRead;
            }
            catch (IOException ex)
            {
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = ex.GetType().Name;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = ex.GetType().Name;
            }
            return result;
        }

        /// <summary>
        /// Reads one frame's raw bytes from the stream, validates and unscrambles them.
        /// </summary>
        public static CirrusFrame ReadFrame(Stream stream, CirrusFrameLocation location)
        {
            if (stream == null || location == null)
                return new CirrusFrame(-1, location, CirrusFrameStatus.ReadError, null, null, -1, "no stream or location");

            try
            {
                if (location.Offset < 0 || location.Offset + location.Length > stream.Length)
                    return new CirrusFrame(location.Index, location, CirrusFrameStatus.ReadError, null, null, -1,
                        "frame passes end of file");

                var raw = new byte[location.Length];
                stream.Seek(location.Offset, SeekOrigin.Begin);
                int total = 0;
                while (total < raw.Length)
                {
                    int n = stream.Read(raw, total, raw.Length - total);
                    if (n <= 0) break;
                    total += n;
                }
                if (total < raw.Length)
                    return new CirrusFrame(location.Index, location, CirrusFrameStatus.ReadError, null, null, -1,
                        "frame cut after " + total + " of " + raw.Length + " bytes");

                return ProcessFrame(location.Index, raw, location);
            }
            catch (IOException ex)
            {
                return new CirrusFrame(location.Index, location, CirrusFrameStatus.ReadError, null, null, -1, ex.GetType().Name);
            }
            catch (UnauthorizedAccessException ex)
            {
                return new CirrusFrame(location.Index, location, CirrusFrameStatus.ReadError, null, null, -1, ex.GetType().Name);
            }
        }

        /// <summary>Validates and unscrambles raw frame bytes. No stream arithmetic, no seeks.</summary>
        public static CirrusFrame ProcessFrame(int index, byte[] raw, CirrusFrameLocation location = null)
        {
            var un = CirrusFrameUnscrambler.Unscramble(raw);
            if (!un.Success)
                return new CirrusFrame(index, location, un.Status, null, null, un.SignatureOffset, un.Detail);

            if (!CirrusJp2.TryParse(un.Jp2, out var info, out var err))
                return new CirrusFrame(index, location, CirrusFrameStatus.InvalidJp2, un.Jp2, null, un.SignatureOffset, err);

            return new CirrusFrame(index, location, un.Status, un.Jp2, info, un.SignatureOffset, null);
        }

        /// <summary>
        /// Loads every frame of a file: reads the header, then every frame, and returns
        /// them all.
        /// </summary>
        public static CirrusFrameSet ReadAllFrames(string path)
        {
            if (!TryOpen(path, out var stream, out var failure))
                return new CirrusFrameSet { Failure = failure.Failure, Detail = failure.Detail, Frames = new CirrusFrame[0] };
            using (stream)
            {
                var header = ReadHeader(stream, path);
                if (header.Object == null)
                    return new CirrusFrameSet { Failure = header.Failure, Detail = header.Detail, Frames = new CirrusFrame[0], BytesRead = header.BytesRead };
                stream.Seek(0, SeekOrigin.Begin);
                var set = ReadAllFrames(stream, header.Object);
                set.BytesRead += header.BytesRead;
                return set;
            }
        }

        /// <summary>
        /// Reads and validates every frame, in file order, one frame at a time while
        /// walking the pixel data.
        /// </summary>
        public static CirrusFrameSet ReadAllFrames(Stream stream, CirrusObject obj)
        {
            var frames = new List<CirrusFrame>();
            var set = new CirrusFrameSet { Frames = frames };

            if (obj == null || obj.PixelData == null)
            {
                set.Failure = CirrusReadFailure.MalformedElement;
                set.Detail = "object has no pixel data";
                return set;
            }
            if (stream == null || !stream.CanRead || !stream.CanSeek)
            {
                set.Failure = CirrusReadFailure.IoError;
                set.Detail = "stream must be readable and seekable";
                return set;
            }

            CirrusStreamReader reader = null;
            try
            {
                reader = new CirrusStreamReader(stream, SequentialChunkBytes, 1024);
                var result = new CirrusFrameLocations();
                Locate(reader, obj.PixelData, result, readInto: frames);
                set.Failure = result.Failure;
                set.Detail = result.Detail;
            }
            catch (IOException ex)
            {
                set.Failure = CirrusReadFailure.IoError;
                set.Detail = ex.GetType().Name;
            }
            catch (UnauthorizedAccessException ex)
            {
                set.Failure = CirrusReadFailure.IoError;
                set.Detail = ex.GetType().Name;
            }

            // Counted here, not left to the internal walk's discarded object.
            if (reader != null) set.BytesRead = reader.BytesRead;
            return set;
        }

        static void Locate(CirrusStreamReader reader, CirrusPixelDataLocation pixel, CirrusFrameLocations result,
            List<CirrusFrame> readInto = null)
        {
            var locations = new List<CirrusFrameLocation>();
            result.Locations = locations;

            if (!reader.TrySeek(pixel.ValueOffset))
            {
                result.Failure = CirrusReadFailure.Truncated;
                result.Detail = "pixel data offset past end of file";
                return;
            }

            bool encapsulated = pixel.IsEncapsulated;
            long declaredEnd = -1;

            // Pixel data without an encapsulation flag may still start with an FFFE E000 item.
            if (!encapsulated && pixel.Length >= 8 && reader.TryEnsure(4, out var sniff, out var so)
                && sniff[so] == 0xFE && sniff[so + 1] == 0xFF && sniff[so + 2] == 0x00 && sniff[so + 3] == 0xE0)
            {
                encapsulated = true;
                declaredEnd = pixel.ValueOffset + pixel.Length;
            }

            result.Encapsulated = encapsulated;

            if (!encapsulated)
            {
                // One fragment covering the declared extent.
                if (pixel.ValueOffset + pixel.Length > reader.Length || pixel.Length > int.MaxValue)
                {
                    result.Failure = CirrusReadFailure.Truncated;
                    result.Detail = "pixel data of " + pixel.Length + " bytes passes end of file (" + reader.Length + ")";
                    return;
                }
                var only = new CirrusFrameLocation(0, pixel.ValueOffset, (int)pixel.Length);
                locations.Add(only);
                if (readInto != null) readInto.Add(ReadSequential(reader, only));
                return;
            }

            // Item (FFFE,E000). The first is the Basic Offset Table.
            {
                bool first = true;
                while (true)
                {
                    if (declaredEnd >= 0 && reader.Position >= declaredEnd) break;

                    long at = reader.Position;
                    if (!reader.TryReadUInt16(out var g) || !reader.TryReadUInt16(out var e)
                        || !reader.TryReadUInt32(out var frameLength))
                    {
                        result.Failure = CirrusReadFailure.Truncated;
                        result.Detail = "pixel data item header cut at offset " + at + " after " + locations.Count + " fragments";
                        return;
                    }

                    uint tag = ((uint)g << 16) | e;
                    if (tag == 0xFFFEE0DD) break;                       // sequence delimiter
                    if (tag != 0xFFFEE000 || frameLength == uint.MaxValue || frameLength > int.MaxValue)
                    {
                        result.Failure = CirrusReadFailure.MalformedElement;
                        result.Detail = "pixel data: expected a defined-length item, found " +
                            CirrusTags.Format(tag) + " at offset " + at;
                        return;
                    }

                    // A fragment announcing more bytes than the file contains is a cut file -
                    // stop here, before reading that much.
                    if (reader.Position + frameLength > reader.Length)
                    {
                        result.Failure = CirrusReadFailure.Truncated;
                        result.Detail = "fragment " + locations.Count + " of " + frameLength + " bytes at offset " +
                            reader.Position + " passes end of file (" + reader.Length + ")";
                        return;
                    }

                    if (first)
                    {
                        first = false;          // Basic Offset Table
                        reader.TrySkip(frameLength);
                        continue;
                    }

                    var loc = new CirrusFrameLocation(locations.Count, reader.Position, (int)frameLength);
                    locations.Add(loc);
                    if (readInto != null) readInto.Add(ReadSequential(reader, loc));
                    else reader.TrySkip(frameLength);
                }
            }
        }

        /// <summary>Reads a located range through the sequential reader and processes it.</summary>
        static CirrusFrame ReadSequential(CirrusStreamReader reader, CirrusFrameLocation location)
        {
            reader.TrySeek(location.Offset);
            var raw = reader.TryReadBytes(location.Length);
            if (raw == null)
                return new CirrusFrame(location.Index, location, CirrusFrameStatus.ReadError, null, null, -1,
                    "frame bytes could not be read");
            return ProcessFrame(location.Index, raw, location);
        }

        internal static bool TryOpen(string path, out Stream stream, out CirrusReadResult failure)
        {
            stream = null;
            failure = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 1, FileOptions.None);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                failure = new CirrusReadResult { Failure = CirrusReadFailure.IoError, Detail = "open: " + ex.GetType().Name };
                return false;
            }
        }

        // Builds the structured header view from the dataset.
        static CirrusObject Build(CirrusParseResult parse, string path, CirrusReadOptions options)
        {
            var ds = parse.Dataset;
            var meta = parse.FileMeta ?? new CirrusDicomDataset();

            var o = new CirrusObject
            {
                Path = path,
                FileLength = parse.FileLength,
                TransferSyntaxUid = parse.TransferSyntaxUid ?? string.Empty,

                MediaStorageSopClassUid = meta.GetFirstValue(CirrusTags.MediaStorageSopClassUid),
                SopClassUid = ds.GetFirstValue(CirrusTags.SopClassUid),

                Rows = ds.GetInt(CirrusTags.Rows).GetValueOrDefault(),
                Columns = ds.GetInt(CirrusTags.Columns).GetValueOrDefault(),
                SamplesPerPixel = ds.GetInt(CirrusTags.SamplesPerPixel).GetValueOrDefault(),
                BitsAllocated = ds.GetInt(CirrusTags.BitsAllocated).GetValueOrDefault(),
                BitsStored = ds.GetInt(CirrusTags.BitsStored).GetValueOrDefault(),
                PhotometricInterpretation = ds.GetFirstValue(CirrusTags.PhotometricInterpretation),

                PixelSpacingRowMm = ds.GetNumber(CirrusTags.PixelSpacing, 0),
                PixelSpacingColumnMm = ds.GetNumber(CirrusTags.PixelSpacing, 1),
                SpacingBetweenSlicesMm = ds.GetNumber(CirrusTags.SpacingBetweenSlices, 0),

                PatientId = ds.GetFirstValue(CirrusTags.PatientId),
                PatientName = ds.GetFirstValue(CirrusTags.PatientName),
                PatientBirthDate = ds.GetFirstValue(CirrusTags.PatientBirthDate),
                PatientSex = ds.GetFirstValue(CirrusTags.PatientSex),

                StudyInstanceUid = ds.GetFirstValue(CirrusTags.StudyInstanceUid),
                SeriesInstanceUid = ds.GetFirstValue(CirrusTags.SeriesInstanceUid),
                SopInstanceUid = ds.GetFirstValue(CirrusTags.SopInstanceUid),
                FrameOfReferenceUid = ds.GetFirstValue(CirrusTags.FrameOfReferenceUid),
                InstanceNumber = ds.GetInt(CirrusTags.InstanceNumber),

                StudyDate = ds.GetFirstValue(CirrusTags.StudyDate),
                AcquisitionDateTime = ds.GetFirstValue(CirrusTags.AcquisitionDateTime),
                PerformedProcedureStepStartDate = ds.GetFirstValue(CirrusTags.PerformedProcedureStepStartDate),
                PerformedProcedureStepStartTime = ds.GetFirstValue(CirrusTags.PerformedProcedureStepStartTime),

                Manufacturer = ds.GetFirstValue(CirrusTags.Manufacturer),
                ManufacturerModelName = ds.GetFirstValue(CirrusTags.ManufacturerModelName),
                SoftwareVersions = ds.GetString(CirrusTags.SoftwareVersions),
                DeviceSerialNumber = ds.GetFirstValue(CirrusTags.DeviceSerialNumber),

                ScanWidthMm = ds.GetNumber(0x00631005u, 0),
                ScanDepthMm = ds.GetNumber(0x00631010u, 0),
                ScanHeightMm = ds.GetNumber(0x00631015u, 0),
                Private0073_1085 = ds.GetNumber(CirrusTags.Private0073_1085, 0),
                Private0073_1105 = ds.GetNumber(CirrusTags.Private0073_1105, 0),
                Private0073_1110 = ds.GetNumber(CirrusTags.Private0073_1110, 0),
                Private0075_1035 = ds.GetNumber(CirrusTags.Private0075_1035, 0),
                Private0075_1065 = ds.GetNumber(CirrusTags.Private0075_1065, 0),
                Private0075_1080 = ds.GetNumber(CirrusTags.Private0075_1080, 0),
                PriorAcquisitionUid = ds.GetFirstValue(0x00751045u),
                SeriesNumber = ds.GetInt(CirrusTags.SeriesNumber),
                MontageRole = ds.GetFirstValue(0x00731691u),
                MontageIndex = ds.GetInt(0x00731694u),

                Laterality = ds.GetFirstValue(0x00200060u) is string em && em.Length > 0
                    ? em : ds.GetFirstValue(CirrusTags.ImageLaterality),

                ArchivePath = ds.GetString(0x00591000u),
                IsPicTools = ds.Contains(0x04070017u),

                PixelData = parse.PixelData,
            };

            if (string.IsNullOrEmpty(o.SopClassUid)) o.SopClassUid = o.MediaStorageSopClassUid;
            o.Kind = CirrusObject.KindOf(o.SopClassUid);

            // (0028,0008) is only authoritative when present. When it is absent the frame
            // count is inferred from the pixel data, and HasNumberOfFramesTag keeps the two apart.
            var nf = ds.GetInt(CirrusTags.NumberOfFrames);
            o.HasNumberOfFramesTag = nf.HasValue;
            o.Frames = nf.HasValue && nf.Value > 0
                ? nf.Value
                : (o.PixelData != null ? 1 : 0);

            var opm = ds.FirstItem(0x00400260u);
            if (opm != null)
            {
                o.ProtocolCodeValue = opm.GetFirstValue(CirrusTags.CodeValue);
                o.ProtocolCodingScheme = opm.GetFirstValue(CirrusTags.CodingSchemeDesignator);
                o.ProtocolCodeMeaning = opm.GetFirstValue(CirrusTags.CodeMeaning);
            }
            else
            {
                o.ProtocolCodeValue = o.ProtocolCodingScheme = o.ProtocolCodeMeaning = string.Empty;
            }

            // A stub: unencapsulated pixel data of at most 256 bytes.
            o.IsStub = o.PixelData != null && !o.PixelData.IsEncapsulated
                && o.PixelData.Length >= 0 && o.PixelData.Length <= 256;

            if (options.KeepDataset) o.Dataset = ds;

            o.Role = CirrusRoleClassifier.ClassifyStandalone(o);
            return o;
        }
    }
}
