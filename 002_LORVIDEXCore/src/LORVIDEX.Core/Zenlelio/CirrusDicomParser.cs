/*
 * Parses a DICOM stream into a file-meta dataset and a main dataset held on a CirrusParseResult,
 * recording where pixel data sits without decoding it. Parse checks the stream, builds a
 * CirrusStreamReader and a Context, and Run detects a preamble or a raw dataset, reads the meta
 * group in explicit VR, picks the dataset's VR mode from the transfer syntax, then reads the
 * dataset. ParseElements and ParseSequence call each other for nested items, while HandlePixelData
 * and WalkFragments take over at top-level pixel data. All of them share one Context, whose
 * element count, pixel-data flag and first-failure-wins reporting span the whole walk.
 */
namespace LORVIDEX.Core.Zenlelio
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Walks the DICOM byte stream: preamble, 'DICM', meta group, dataset, nested sequences,
    /// and the encapsulated pixel-data fragment items. Chunked reads go through
    /// CirrusStreamReader; pixel fragments are recorded as offset+length and never
    /// decoded here. Nothing fatal is thrown: failures land on the result with a stated
    /// reason.
    /// </summary>
    public static class CirrusDicomParser
    {
        /// <summary>
        /// Run compares these with the first value of the meta group's transfer syntax. Implicit
        /// little endian switches the dataset to implicit VR, big endian and deflated are refused,
        /// and any other value, including an unknown one, keeps explicit VR.
        /// </summary>
        public const string ImplicitVrLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitVrLittleEndian = "1.2.840.10008.1.2.1";
        public const string ExplicitVrBigEndian = "1.2.840.10008.1.2.2";
        public const string DeflatedExplicitVrLittleEndian = "1.2.840.10008.1.2.1.99";

        /// <summary>
        /// The 128-byte preamble is followed by the 4-byte 'DICM' marker, so a file with a preamble
        /// needs at least 132 bytes before the meta group.
        /// </summary>
        private const int PreambleLength = 128;

        // ------------------------------------------------------------------ API

        public static CirrusParseResult Parse(System.IO.Stream stream, CirrusReadOptions options = null)
        {
            // A null options argument falls back to the shared defaults, which then supply the
            // chunk, probe, element, depth and inline limits used throughout the walk.
            options = options ?? CirrusReadOptions.Default;
            var result = new CirrusParseResult();
            // Seeking is required because the reader reports Length and Position and skips values
            // it does not keep. An unusable stream is reported as IoError without building a
            // reader.
            if (stream == null || !stream.CanRead || !stream.CanSeek)
            {
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = "stream must be readable and seekable";
                return result;
            }

            CirrusStreamReader reader = null;
            try
            {
                reader = new CirrusStreamReader(stream, options.ReadChunkBytes, options.ProbeBytesAfterSkip);
                // FileLength is recorded before the walk, so it is available even when the walk
                // later fails.
                result.FileLength = reader.Length;
                Run(new Context(reader, options, result));
            }
            catch (System.IO.IOException ex)
            {
                // I/O and access errors are reported by exception type name only. Whatever the
                // walk already stored on the result stays in place.
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = ex.GetType().Name;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Failure = CirrusReadFailure.IoError;
                result.Detail = ex.GetType().Name;
            }
            catch (Exception ex)
            {
                // A bug in the walk is a loud internal error, never a silent truncation.
                result.Failure = CirrusReadFailure.InternalError;
                // The reader is null only when its constructor threw, so -1 marks a failure before
                // any position existed.
                result.Detail = ex.GetType().Name + " at offset " + (reader != null ? reader.Position : -1);
            }

            // Read statistics are copied for every outcome, success or failure, once a reader
            // exists.
            if (reader != null)
            {
                result.BytesRead = reader.BytesRead;
                result.ReadCalls = reader.ReadCalls;
            }
            return result;
        }

        // ------------------------------------------------------------------ core walk

        private sealed class Context
        {
            /// <summary>
            /// Bundles the reader, options and result with the state that must persist across
            /// recursive calls. One instance lives for a single Parse.
            /// </summary>
            public Context(CirrusStreamReader reader, CirrusReadOptions options, CirrusParseResult result)
            {
                Reader = reader;
                Options = options;
                Result = result;
            }

            public CirrusStreamReader Reader { get; private set; }
            public CirrusReadOptions Options { get; private set; }
            public CirrusParseResult Result { get; private set; }
            /// <summary>
            /// Counts elements and sequence items over the whole file, not per dataset, so
            /// MaxElements bounds the total work however deeply the data nests.
            /// </summary>
            public int ElementCount;
            /// <summary>
            /// Set once top-level pixel data has been consumed. From then on each top-level element
            /// is tallied in ElementsAfterPixelData.
            /// </summary>
            public bool AfterPixelData;

            /// <summary>
            /// Keeps only the first failure and its detail, so the earliest error survives as outer
            /// calls unwind. It always returns false, so callers can write return c.Fail(...).
            /// </summary>
            public bool Fail(CirrusReadFailure failure, string detail)
            {
                if (Result.Failure == CirrusReadFailure.None)
                {
                    Result.Failure = failure;
                    Result.Detail = detail;
                }
                return false;
            }
        }

        private static void Run(Context c)
        {
            CirrusStreamReader r = c.Reader;

            // Preamble + 'DICM' when present; otherwise the stream must start directly
            // with a plausible dataset tag (raw dataset rather than a Part-10 file).
            byte[] head;
            int hoff;
            // Example: a file with 'D','I','C','M' at offsets 128 to 131 is skipped to offset 132.
            // Otherwise at least 8 bytes must exist, and the first two bytes, read as a
            // little-endian group, must be 0x0002 or 0x0008, else the stream is rejected as
            // NotDicom.
            if (r.Length >= PreambleLength + 4 &&
                r.TryEnsure(PreambleLength + 4, out head, out hoff) &&
                head[hoff + PreambleLength] == 'D' &&
                head[hoff + PreambleLength + 1] == 'I' &&
                head[hoff + PreambleLength + 2] == 'C' &&
                head[hoff + PreambleLength + 3] == 'M')
            {
                r.TrySkip(PreambleLength + 4);
            }
            else if (r.Length < 8L || !r.TryEnsure(8, out head, out hoff) ||
                     (head[hoff] != 0x02 && head[hoff] != 0x08) || head[hoff + 1] != 0x00)
            {
                c.Fail(CirrusReadFailure.NotDicom, "no DICM marker and no dataset start (length " +
                    r.Length + ")");
                return;
            }

            // ---------------- meta group (file meta): always explicit VR little endian
            var meta = new CirrusDicomDataset();
            // The meta dataset is attached before parsing, so elements read before a failure
            // remain visible on the result.
            c.Result.FileMeta = meta;
            // Read with explicit VR and metaOnly, so the loop ends at the first group other than
            // 0x0002. For a raw dataset starting with group 0x0008 this returns at once with an
            // empty meta dataset.
            if (!ParseElements(c, meta, end: -1, explicitVr: true, depth: 0, topLevel: true, metaOnly: true))
            {
                return;
            }
            string ts = CirrusText.FirstValue(meta.GetString(CirrusTags.TransferSyntaxUid));
            c.Result.TransferSyntaxUid = ts;
            // A null transfer syntax selects implicit VR. A value not matched below, including an
            // unknown UID, keeps explicit VR.
            bool dsExplicit = ts != null;
            if (ts == ImplicitVrLittleEndian)
            {
                dsExplicit = false;
            }
            else if (ts == ExplicitVrBigEndian || ts == DeflatedExplicitVrLittleEndian)
            {
                c.Fail(CirrusReadFailure.UnsupportedTransferSyntax, "transfer syntax " + ts);
                return;
            }

            // ---------------- dataset: to end of file, or to end of pixel data
            var dataset = new CirrusDicomDataset();
            // Attached before parsing, like the meta dataset, so partial content survives a
            // failure.
            c.Result.Dataset = dataset;
            // The main dataset starts where the meta loop stopped. The return value is not needed
            // because any failure is already recorded on the result.
            ParseElements(c, dataset, end: -1, explicitVr: dsExplicit, depth: 0,
                topLevel: true, metaOnly: false);
        }

        /// <summary>
        /// Reads elements. end &lt; 0 means "until the stream / parent ends"; otherwise
        /// the loop stops exactly at end. metaOnly stops at the first non-meta group.
        /// </summary>
        private static bool ParseElements(Context c, CirrusDicomDataset ds, long end,
            bool explicitVr, int depth, bool topLevel, bool metaOnly)
        {
            CirrusStreamReader r = c.Reader;
            for (;;)
            {
                // With a defined end, the loop returns true only when Position lands exactly on
                // end, and an overrun is malformed. Without an end, only top-level calls stop at
                // the end of the stream. A nested undefined-length item must meet its item
                // delimiter, so running out of data there fails as Truncated on the next header
                // read.
                if (end >= 0)
                {
                    if (r.Position == end)
                    {
                        return true;
                    }
                    if (r.Position > end)
                    {
                        return c.Fail(CirrusReadFailure.MalformedElement,
                            "element overruns its item at offset " + r.Position);
                    }
                }
                else if (topLevel && r.Remaining == 0L)
                {
                    return true;
                }

                if (metaOnly)
                {
                    // The meta group is the file's own prologue: group 0002. The first
                    // element of any other group (or trailing junk) ends it.
                    byte[] peek;
                    int poff;
                    // Fewer than two bytes left also ends the meta group rather than failing. The
                    // dataset pass then handles or reports the remainder.
                    if (r.Remaining < 2 || !r.TryEnsure(2, out peek, out poff))
                    {
                        return true;
                    }
                    // The two bytes form the group little-endian. For example, 02 00 gives 0x0002
                    // and the meta group continues, while 08 00 gives 0x0008 and ends it without
                    // consuming anything.
                    if ((peek[poff] | ((uint)peek[poff + 1] << 8)) != 0x0002)
                    {
                        return true;
                    }
                }

                long elementStart = r.Position;
                ushort group;
                ushort elem;
                if (!r.TryReadUInt16(out group) || !r.TryReadUInt16(out elem))
                {
                    return c.Fail(CirrusReadFailure.Truncated, "element header cut at offset " + elementStart);
                }
                // The group goes in the high half. Example: group 0x0002 and element 0x0010 give
                // 0x00020010.
                uint tag = ((uint)group << 16) | elem;

                // Group 0xFFFE tags are item and delimiter markers. Their 4-byte length is read
                // even though it is not used.
                if (group == 0xFFFE)
                {
                    // Delimiter outside item bookkeeping: consume its length.
                    uint stray;
                    if (!r.TryReadUInt32(out stray))
                    {
                        return c.Fail(CirrusReadFailure.Truncated, "delimiter cut at offset " + elementStart);
                    }
                    // An item delimiter is accepted only inside a nested, undefined-length item
                    // (not topLevel, end < 0). Anywhere else, and for any other 0xFFFE tag here,
                    // the walk ends as MalformedElement.
                    if (tag == 0xFFFEE00D && !topLevel && end < 0)
                    {
                        // Item delimiter closing an undefined-length item.
                        return true;
                    }
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "unexpected " + CirrusTags.Format(tag) + " at offset " + elementStart);
                }

                // Counted before the value is read, so the limit trips on the element that exceeds
                // it.
                if (++c.ElementCount > c.Options.MaxElements)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "more than " + c.Options.MaxElements + " elements");
                }

                string vr;
                long length;
                if (explicitVr)
                {
                    byte v0, v1;
                    if (!r.TryReadTwoBytes(out v0, out v1))
                    {
                        return c.Fail(CirrusReadFailure.Truncated, "VR cut at offset " + elementStart);
                    }
                    // Any byte outside 'A'..'Z' stops the walk instead of guessing a length layout
                    // for it.
                    if (v0 < 'A' || v0 > 'Z' || v1 < 'A' || v1 > 'Z')
                    {
                        return c.Fail(CirrusReadFailure.MalformedElement,
                            "invalid VR bytes 0x" + v0.ToString("X2") + v1.ToString("X2") +
                            " for " + CirrusTags.Format(tag) + " at offset " + elementStart);
                    }
                    // Unknown letter pairs still yield a VR string. Because IsLongVr does not list
                    // them, they are read with a 16-bit length.
                    vr = VrString(v0, v1);
                    if (IsLongVr(vr))
                    {
                        // 2 reserved bytes, then a 32-bit length (0xFFFFFFFF = undefined).
                        uint l4;
                        if (!r.TrySkip(2) || !r.TryReadUInt32(out l4))
                        {
                            return c.Fail(CirrusReadFailure.Truncated, "length cut at offset " + elementStart);
                        }
                        // Example: length bytes FF FF FF FF become -1, the undefined-length
                        // marker. Later code turns that into sequence parsing, or a failure for
                        // non-sequence VRs.
                        length = l4 == 0xFFFFFFFFU ? -1L : l4;
                    }
                    else
                    {
                        ushort l2;
                        if (!r.TryReadUInt16(out l2))
                        {
                            return c.Fail(CirrusReadFailure.Truncated, "length cut at offset " + elementStart);
                        }
                        length = l2;
                    }
                }
                else
                {
                    uint l4;
                    if (!r.TryReadUInt32(out l4))
                    {
                        return c.Fail(CirrusReadFailure.Truncated, "length cut at offset " + elementStart);
                    }
                    length = l4 == 0xFFFFFFFFU ? -1L : l4;
                    // Implicit VR carries no VR bytes, so the VR is inferred from the tag and, for
                    // unlisted tags, from whether the length is undefined.
                    vr = ImplicitVr(tag, length);
                }

                // The absolute stream position of the value, stored on each element so that
                // skipped values can still be located.
                long valueOffset = r.Position;

                // Only top-level elements are counted, so items inside a sequence that follows
                // pixel data do not inflate the tally.
                if (c.AfterPixelData && depth == 0)
                {
                    c.Result.ElementsAfterPixelData++;
                }

                // ---- pixel data root
                if (tag == CirrusTags.PixelData && depth == 0)
                {
                    // Top-level pixel data is handed to HandlePixelData. Pixel data inside
                    // sequence items falls through to ordinary element handling.
                    if (!HandlePixelData(c, ds, vr, valueOffset, length))
                    {
                        return false;
                    }
                    // When the encapsulated walk is switched off, the whole top-level parse ends
                    // here with success, leaving the bytes after the pixel data header unread.
                    if (c.Result.StoppedAtPixelData)
                    {
                        return true;
                    }
                    continue;
                }

                // ---- sequences (SQ, and UN carrying undefined length)
                if (vr == "SQ" || (length < 0 && vr == "UN"))
                {
                    // Sequences and undefined-length UN elements both recurse. Items of an SQ
                    // inherit the current VR mode, while items of a UN are always read as implicit
                    // VR. Depth grows by one per sequence level, and ParseSequence checks it
                    // against MaxDepth.
                    bool seqExplicit = vr == "SQ" && explicitVr;
                    var items = new List<CirrusDicomDataset>();
                    bool ok = ParseSequence(c, items, length, seqExplicit, depth + 1);
                    // The element is added before the failure check, so items read before a
                    // failure remain on the dataset. Its VR is recorded as SQ even when it arrived
                    // as UN.
                    ds.Add(new CirrusDicomElement(tag, "SQ", valueOffset, length, null, items));
                    if (!ok)
                    {
                        return false;
                    }
                    continue;
                }

                // Undefined length is allowed only for sequences and top-level pixel data, both
                // handled above.
                if (length < 0)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "undefined length on " + vr + " " + CirrusTags.Format(tag) + " at offset " + elementStart);
                }
                // Both bounds are checked before reading: the file end first (Truncated), then the
                // enclosing item end (MalformedElement). Example: a 10-byte value at offset 95 in
                // a 100-byte file fails as Truncated.
                if (valueOffset + length > r.Length)
                {
                    return c.Fail(CirrusReadFailure.Truncated,
                        CirrusTags.Format(tag) + " value of " + length + " bytes at offset " +
                        valueOffset + " passes end of file (" + r.Length + ")");
                }
                if (end >= 0 && valueOffset + length > end)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        CirrusTags.Format(tag) + " value passes its item end at offset " + valueOffset);
                }

                // Binary VRs and other VRs have separate inline caps. A value within its cap is
                // read into memory. A larger one is skipped and kept as offset and length only,
                // with null bytes.
                int cap = IsBinaryVr(vr)
                    ? c.Options.MaxInlineBinaryBytes
                    : c.Options.MaxInlineValueBytes;
                if (length <= cap)
                {
                    // The int cast holds because length does not exceed cap, which is an int.
                    byte[] value = r.TryReadBytes((int)length);
                    if (value == null)
                    {
                        return c.Fail(CirrusReadFailure.Truncated, CirrusTags.Format(tag) + " value cut at offset " + valueOffset);
                    }
                    ds.Add(new CirrusDicomElement(tag, vr, valueOffset, length, value, null));
                }
                else
                {
                    r.TrySkip(length);
                    ds.Add(new CirrusDicomElement(tag, vr, valueOffset, length, null, null));
                }

                // Only odd lengths in explicit VR are checked. Example: a 5-byte value followed by
                // 00 and then a valid header counts as padded, so one byte is skipped and counted.
                // If the bytes at the value's end already read as a header, nothing is skipped.
                if ((length & 1L) == 1L && explicitVr && IsZenlelioOddLengthPad(r, end))
                {
                    // An odd-length value followed by one padding byte: consume it only
                    // when the bytes prove it is padding (see IsZenlelioOddLengthPad).
                    r.TrySkip(1);
                    c.Result.OddLengthPadsSkipped++;
                }
            }
        }

        /// <summary>
        /// Recognizes one padding byte after an odd-length explicit-VR value. The byte
        /// must be 0x00, and either it is the last byte before the end of the stream or
        /// item, or the bytes at it do not read as an element header while the bytes
        /// after it do.
        /// </summary>
        private static bool IsZenlelioOddLengthPad(CirrusStreamReader r, long end)
        {
            byte[] b;
            int o;
            // Remaining is measured to the item end when there is one, so a pad is never taken
            // from beyond the enclosing item.
            long remaining = end >= 0 ? end - r.Position : r.Remaining;
            if (remaining < 1L || !r.TryEnsure(1, out b, out o) || b[o] != 0x00)
            {
                return false;
            }
            // A lone 0x00 as the very last byte of the stream or item can only be padding.
            if (remaining == 1L)
            {
                return true;
            }
            // Seven bytes are needed because the header test at the following offset reads six
            // bytes, from one to six past the candidate. With fewer bytes, the byte is not treated
            // as padding.
            if (remaining < 7L || !r.TryEnsure(7, out b, out o))
            {
                return false;
            }
            // Both tests must agree: the candidate byte must not start a header and the byte after
            // it must. A 0x00 that itself begins a plausible header is left alone.
            return !LooksLikeElementHeader(b, o) && LooksLikeElementHeader(b, o + 1);
        }

        private static bool LooksLikeElementHeader(byte[] b, int o)
        {
            // Reads a little-endian tag from the first four bytes. An item or delimiter tag
            // qualifies without a VR. Any other tag needs two uppercase letters in the next two
            // bytes, as in explicit VR.
            int group = b[o] | (b[o + 1] << 8);
            int elem = b[o + 2] | (b[o + 3] << 8);
            if (group == 0xFFFE)
            {
                // Item (E000) / item-delimiter (E00D) / sequence-delimiter (E0DD).
                return elem == 0xE000 || elem == 0xE00D || elem == 0xE0DD;
            }
            byte vr0 = b[o + 4];
            byte vr1 = b[o + 5];
            return vr0 >= 'A' && vr0 <= 'Z' && vr1 >= 'A' && vr1 <= 'Z';
        }

        private static bool ParseSequence(Context c, List<CirrusDicomDataset> items, long length,
            bool explicitVr, int depth)
        {
            CirrusStreamReader r = c.Reader;
            // Depth is checked on entry, so MaxDepth is the deepest sequence level allowed.
            // Top-level sequences arrive with depth 1.
            if (depth > c.Options.MaxDepth)
            {
                return c.Fail(CirrusReadFailure.MalformedElement,
                    "sequence nesting deeper than " + c.Options.MaxDepth);
            }
            // A defined sequence length gives an absolute end, while -1 means the sequence runs
            // until its delimiter. -1 never exceeds Length, so only defined ends are checked
            // against the file.
            long end = length >= 0 ? r.Position + length : -1L;
            if (end > r.Length)
            {
                return c.Fail(CirrusReadFailure.Truncated, "sequence at offset " + r.Position + " passes end of file");
            }

            for (;;)
            {
                if (end >= 0)
                {
                    if (r.Position == end)
                    {
                        return true;
                    }
                    if (r.Position > end)
                    {
                        return c.Fail(CirrusReadFailure.MalformedElement,
                            "item overruns its sequence at offset " + r.Position);
                    }
                }

                long itemPos = r.Position;
                ushort group;
                ushort elem;
                uint itemLength;
                // Every item header is exactly 8 bytes, a tag then a 32-bit length, with no VR
                // even in explicit-VR data.
                if (!r.TryReadUInt16(out group) || !r.TryReadUInt16(out elem) || !r.TryReadUInt32(out itemLength))
                {
                    return c.Fail(CirrusReadFailure.Truncated, "item header cut at offset " + itemPos);
                }
                uint tag = ((uint)group << 16) | elem;
                // A sequence delimiter ends only an undefined-length sequence. Inside a
                // defined-length sequence it is malformed.
                if (tag == CirrusTags.SequenceDelimitation)
                {
                    if (end < 0)
                    {
                        return true;
                    }
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "sequence delimiter inside a defined-length sequence at offset " + itemPos);
                }
                if (tag != CirrusTags.Item)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "expected item, found " + CirrusTags.Format(tag) + " at offset " + itemPos);
                }
                // Items share the element budget with ordinary elements.
                if (++c.ElementCount > c.Options.MaxElements)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "more than " + c.Options.MaxElements + " elements");
                }

                // The item is added before its contents are parsed, so a partly read item stays
                // visible after a failure.
                var item = new CirrusDicomDataset();
                items.Add(item);

                // Undefined-length items are read until their item delimiter. ParseElements
                // returns true on that delimiter because it is called non-top-level with no end.
                // Items stay at the sequence's depth.
                if (itemLength == 0xFFFFFFFFU)
                {
                    // Undefined-length item: parse until its delimiter.
                    if (!ParseElements(c, item, end: -1, explicitVr: explicitVr,
                            depth: depth, topLevel: false, metaOnly: false))
                    {
                        return false;
                    }
                    continue;
                }

                // Example: an item header ending at offset 200 with length 40 gives itemEnd 240.
                // That end must lie within both the file and the sequence end, and ParseElements
                // must then stop exactly at 240.
                long itemEnd = r.Position + itemLength;
                if (itemEnd > r.Length)
                {
                    return c.Fail(CirrusReadFailure.Truncated, "item at offset " + itemPos + " passes end of file");
                }
                if (end >= 0 && itemEnd > end)
                {
                    return c.Fail(CirrusReadFailure.MalformedElement,
                        "item at offset " + itemPos + " passes its sequence end");
                }
                if (!ParseElements(c, item, itemEnd, explicitVr, depth, false, false))
                {
                    return false;
                }
            }
        }

        private static bool HandlePixelData(Context c, CirrusDicomDataset ds, string vr,
            long valueOffset, long length)
        {
            CirrusStreamReader r = c.Reader;
            // A defined length means native pixel data, and an undefined length means encapsulated
            // fragments.
            if (length >= 0)
            {
                // Native pixel data: a single block, skipped without reading.
                var native = new CirrusPixelDataLocation(valueOffset, length, false);
                // The location and element are recorded before the bounds check, so a truncated
                // file still reports where pixel data begins.
                c.Result.PixelData = native;
                ds.Add(new CirrusDicomElement(CirrusTags.PixelData, vr, valueOffset, length, null, null));
                if (valueOffset + length > r.Length)
                {
                    return c.Fail(CirrusReadFailure.Truncated,
                        "pixel data of " + length + " bytes at offset " + valueOffset + " passes end of file (" + r.Length + ")");
                }
                r.TrySkip(length);
                c.AfterPixelData = true;
                return true;
            }

            // Encapsulated pixel data is recorded with length -1. Fragments is filled only when
            // the walk below runs.
            var location = new CirrusPixelDataLocation(valueOffset, -1L, true);
            c.Result.PixelData = location;
            ds.Add(new CirrusDicomElement(CirrusTags.PixelData, vr, valueOffset, -1L, null, null));

            // With the walk disabled, nothing past the pixel data header is read.
            // StoppedAtPixelData then makes ParseElements end the dataset.
            if (!c.Options.WalkEncapsulatedPixelData)
            {
                c.Result.StoppedAtPixelData = true;
                return true;
            }

            var fragments = new List<CirrusFrameLocation>();
            // Fragments is attached before walking, so fragments found before a failure remain on
            // the location.
            location.Fragments = fragments;
            CirrusReadFailure failure;
            string detail;
            // WalkFragments takes no Context, so its failure comes back through out parameters and
            // is recorded here through Fail.
            if (!WalkFragments(r, fragments, out failure, out detail))
            {
                return c.Fail(failure, detail);
            }
            c.AfterPixelData = true;
            return true;
        }

        /// <summary>
        /// Steps the encapsulated pixel-data item chain: 8-byte headers + value skips,
        /// never value reads. The first fragment is the basic offset table and is not
        /// recorded. Stops at the sequence delimiter.
        /// </summary>
        internal static bool WalkFragments(CirrusStreamReader r, List<CirrusFrameLocation> fragments,
            out CirrusReadFailure failure, out string detail)
        {
            failure = CirrusReadFailure.None;
            detail = null;
            // The first item is skipped rather than recorded, so indices start at 0. Example:
            // items of 0, 1000 and 2000 bytes followed by the delimiter yield two fragments, index
            // 0 and index 1, with lengths 1000 and 2000.
            bool firstFragment = true;
            for (;;)
            {
                long itemPos = r.Position;
                ushort group;
                ushort elem;
                uint fragLength;
                if (!r.TryReadUInt16(out group) || !r.TryReadUInt16(out elem) || !r.TryReadUInt32(out fragLength))
                {
                    failure = CirrusReadFailure.Truncated;
                    detail = "pixel data item header cut at offset " + itemPos + " after " + fragments.Count + " fragments";
                    return false;
                }
                uint tag = ((uint)group << 16) | elem;
                // The delimiter's own length is read but unused. The walk returns with the reader
                // just past it.
                if (tag == CirrusTags.SequenceDelimitation)
                {
                    return true;
                }
                // Each fragment must be an item with a defined length, since an undefined length
                // cannot be skipped.
                if (tag != CirrusTags.Item || fragLength == 0xFFFFFFFFU)
                {
                    failure = CirrusReadFailure.MalformedElement;
                    detail = "pixel data: expected a defined-length item, found " + CirrusTags.Format(tag) +
                             " at offset " + itemPos;
                    return false;
                }
                // Checked before anything is recorded, including the offset table, so a truncated
                // item never appears in the list.
                if (r.Position + fragLength > r.Length)
                {
                    failure = CirrusReadFailure.Truncated;
                    detail = "pixel data fragment " + fragments.Count + " of " + fragLength +
                             " bytes at offset " + r.Position + " passes end of file (" + r.Length + ")";
                    return false;
                }
                if (firstFragment)
                {
                    firstFragment = false; // basic offset table - never a codestream
                }
                else
                {
                    // The recorded length is an int, so fragments above int.MaxValue are refused
                    // rather than wrapped by the cast.
                    if (fragLength > int.MaxValue)
                    {
                        failure = CirrusReadFailure.MalformedElement;
                        detail = "pixel data fragment larger than 2 GB at offset " + itemPos;
                        return false;
                    }
                    // Position here is the start of the fragment value, just past its 8-byte
                    // header.
                    fragments.Add(new CirrusFrameLocation(fragments.Count, r.Position, (int)fragLength));
                }
                // The value is skipped, never read, so even large fragments cost only their header
                // read.
                r.TrySkip(fragLength);
            }
        }

        // ------------------------------------------------------------------ VR rules

        private static bool IsBinaryVr(string vr)
        {
            // For these VRs, ParseElements uses MaxInlineBinaryBytes instead of
            // MaxInlineValueBytes.
            switch (vr)
            {
                case "OB":
                case "OD":
                case "OF":
                case "OL":
                case "OV":
                case "OW":
                case "UN":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsLongVr(string vr)
        {
            // In explicit VR these VRs carry two reserved bytes and a 32-bit length. All others,
            // including unrecognised letter pairs, use a 16-bit length, so an undefined length can
            // occur only for these.
            switch (vr)
            {
                case "OB":
                case "OD":
                case "OF":
                case "OL":
                case "OV":
                case "SV":
                case "UV":
                case "OW":
                case "SQ":
                case "UC":
                case "UN":
                case "UR":
                case "UT":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// VrString searches this list so that known VRs reuse these string instances. The list
        /// does not reject unknown VRs.
        /// </summary>
        private static readonly string[] KnownVrs = {
            "AE","AS","AT","CS","DA","DS","DT","FD","FL","IS","LO","LT",
            "OB","OD","OF","OL","OV","OW","PN","SH","SL","SQ","SS","ST",
            "SV","TM","UC","UI","UL","UN","UR","US","UT","UV"
        };

        private static string VrString(byte a, byte b)
        {
            for (int i = 0; i < KnownVrs.Length; i++)
            {
                string v = KnownVrs[i];
                if (v[0] == a && v[1] == b)
                {
                    return v;
                }
            }
            // An unlisted pair is returned as its two characters, so the walk continues with it as
            // a short-length VR.
            return new string(new[] { (char)a, (char)b });
        }

        private static string ImplicitVr(uint tag, long length)
        {
            // Only the listed tags get a fixed VR. For the SQ entries this means a defined-length
            // sequence in implicit VR is parsed into items instead of being kept as an opaque UN
            // value.
            switch (tag)
            {
                case 0x00280002:
                case 0x00280010:
                case 0x00280011:
                case 0x00280100:
                case 0x00280101:
                case 0x00280102:
                case 0x00280103:
                    return "US";
                case 0x00081072:
                case 0x00400008:
                case 0x00400260:
                    return "SQ";
                case 0x7FE00010:
                    return "OB";
                default:
                    // Any other tag becomes SQ when its length is undefined, so it is parsed as a
                    // sequence, and UN otherwise.
                    return length < 0 ? "SQ" : "UN";
            }
        }
    }
}
