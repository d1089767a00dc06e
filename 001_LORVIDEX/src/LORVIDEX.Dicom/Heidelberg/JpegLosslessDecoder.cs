/*
 * Decodes a lossless JPEG codestream into 16-bit samples. Decode walks the markers one at a time,
 * collecting Huffman tables, the SOF3 frame header and the restart interval. On the first SOS it
 * hands all of that to DecodeScan and returns its result, so nothing after the first scan is read.
 * DecodeScan visits pixels row by row; for each one it predicts every component from decoded
 * neighbours and adds a Huffman-coded difference pulled through a BitReader. It then checks that
 * the scan ended exactly where the data did. The BitReader strips stuffed zero bytes and supplies
 * zero bytes once it meets a marker, and Restart steps over RSTn markers.
 */
using System;
using System.IO;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// One decoded frame.
    /// </summary>
    public sealed class JpegLosslessFrame
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>Samples per pixel (1 grayscale, 3 colour).</summary>
        public int Components { get; set; }
        /// <summary>
        /// Bits per sample from the frame header; frames from the decoder hold 2 to 16. Samples are
        /// already shifted back by the point transform, so they sit on this scale.
        /// </summary>
        public int Precision { get; set; }
        /// <summary>Sample values, row by row, components interleaved per pixel.</summary>
        public ushort[] Samples { get; set; }

        /// <summary>The frame as native 8-bit pixel data -- one byte per sample.</summary>
        public byte[] ToBytes()
        {
            // Samples are masked to the coded bits and then shifted by the point transform, so
            // with a precision of 8 or less every value fits the byte cast without loss.
            if (Precision > 8) throw new InvalidOperationException("Precision " + Precision + " does not fit a byte.");
            var bytes = new byte[Samples.Length];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)Samples[i];
            return bytes;
        }

        /// <summary>The frame as native 16-bit little endian pixel data.</summary>
        public byte[] ToLittleEndianWords()
        {
            // Two bytes per sample, low byte first: 0x0ABC becomes BC 0A. No precision check is
            // needed because every ushort fits.
            var bytes = new byte[Samples.Length * 2];
            for (int i = 0; i < Samples.Length; i++)
            {
                bytes[2 * i] = (byte)Samples[i];
                bytes[2 * i + 1] = (byte)(Samples[i] >> 8);
            }
            return bytes;
        }
    }

    /// <summary>
    /// Decodes lossless JPEG (ISO/IEC 10918-1, process 14, SOF3) frames: a single interleaved
    /// scan of all components per frame, without subsampling.
    /// </summary>
    public static class JpegLosslessDecoder
    {
        public static JpegLosslessFrame Decode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            return Decode(data, 0, data.Length);
        }

        /// <summary>Decodes the codestream that starts at <paramref name="offset"/>.</summary>
        public static JpegLosslessFrame Decode(byte[] data, int offset, int length)
        {
            if (data == null) throw new ArgumentNullException("data");
            // p is the read cursor and end is the exclusive bound; every segment read below is
            // checked against end, not data.Length.
            int p = offset;
            int end = offset + length;
            if (end > data.Length) throw new ArgumentOutOfRangeException("length");
            // The length test also keeps data[p + 1] inside the range before the SOI bytes are
            // compared.
            if (length < 4 || data[p] != 0xFF || data[p + 1] != 0xD8) throw new InvalidDataException("JPEG lossless: no SOI.");
            p += 2;
            // Indexed by table id 0..3. A later DHT with the same id replaces the earlier table.
            var tables = new Huffman[4];
            int width = 0, height = 0, precision = 0;
            Component[] components = null;
            // Zero means no RSTn markers are expected. DRI gives the interval in MCUs, which here
            // are single pixels because every component is 1x1.
            int restartInterval = 0;
            // Four bytes are the minimum for a marker plus its length field. With fewer left, the
            // loop ends and the stream is rejected as having no scan.
            while (p + 4 <= end)
            {
                if (data[p] != 0xFF) throw new InvalidDataException("JPEG lossless: marker expected at " + p + ".");
                int marker = data[p + 1];
                // Re-reading from the next byte lets a run of 0xFF fill bytes collapse onto the
                // real marker code.
                if (marker == 0xFF) { p++; continue; }                       // fill byte
                p += 2;
                if (marker == 0xD8) continue;                                 // stray SOI
                if (marker >= 0xD0 && marker <= 0xD7) continue;              // restart marker between segments
                if (marker == 0x01) continue;                                 // TEM
                // Breaking out reaches the "no scan found" exception below.
                if (marker == 0xD9) break;                                    // EOI before any scan
                if (p + 2 > end) throw new InvalidDataException("JPEG lossless: truncated segment.");
                // The big-endian length counts its own two bytes, so next is the first byte after
                // the segment: a length of 0x0006 at p gives next = p + 6.
                int segLen = (data[p] << 8) | data[p + 1];
                int next = p + segLen;
                if (next > end) throw new InvalidDataException("JPEG lossless: segment runs past the end.");
                switch (marker)
                {
                    case 0xC4:                                                // DHT
                    {
                        int q = p + 2;
                        while (q < next)
                        {
                            // Each table starts with a byte holding the class (high nibble) and id
                            // (low nibble), then sixteen counts of codes of lengths 1..16, then
                            // the symbols.
                            int tc = data[q] >> 4, id = data[q] & 0xF; q++;
                            if (q + 16 > next) throw new InvalidDataException("JPEG lossless: truncated Huffman table.");
                            var counts = new byte[16];
                            int n = 0;
                            for (int i = 0; i < 16; i++) { counts[i] = data[q + i]; n += counts[i]; }
                            q += 16;
                            if (q + n > next) throw new InvalidDataException("JPEG lossless: truncated Huffman table.");
                            var vals = new byte[n];
                            Buffer.BlockCopy(data, q, vals, 0, n);
                            q += n;
                            // AC-class tables and ids above 3 are parsed only so that q steps past
                            // them.
                            if (tc == 0 && id < 4) tables[id] = new Huffman(counts, vals);
                        }
                        break;
                    }
                    case 0xC3:                                                // SOF3
                    {
                        // SOF3 layout: precision, 16-bit height, 16-bit width, component count,
                        // then three bytes per component (id, H/V sampling nibbles, quantisation
                        // selector, which is not read here).
                        precision = data[p + 2];
                        height = (data[p + 3] << 8) | data[p + 4];
                        width = (data[p + 5] << 8) | data[p + 6];
                        int ns = data[p + 7];
                        if (ns < 1 || ns > 4) throw new InvalidDataException("JPEG lossless: " + ns + " components.");
                        if (p + 8 + ns * 3 > next) throw new InvalidDataException("JPEG lossless: truncated SOF3 segment.");
                        components = new Component[ns];
                        for (int i = 0; i < ns; i++)
                        {
                            components[i] = new Component
                            {
                                Id = data[p + 8 + i * 3],
                                H = data[p + 9 + i * 3] >> 4,
                                V = data[p + 9 + i * 3] & 0xF,
                            };
                            // With every factor 1x1, one MCU is one pixel carrying one sample of
                            // each component, which is the layout DecodeScan relies on.
                            if (components[i].H != 1 || components[i].V != 1)
                                throw new InvalidDataException("JPEG lossless: subsampled components are not supported.");
                        }
                        break;
                    }
                    // These other frame types are rejected outright. Markers with no case here,
                    // such as APPn or COM, are skipped through next.
                    case 0xC0:
                    case 0xC1:
                    case 0xC2:
                    case 0xC5:
                    case 0xC6:
                    case 0xC7:
                    case 0xC9:
                    case 0xCA:
                    case 0xCB:
                    case 0xCD:
                    case 0xCE:
                    case 0xCF:
                        throw new InvalidDataException("JPEG: not a lossless (SOF3) stream (SOF marker FF" + marker.ToString("X2") + ").");
                    case 0xDD:                                                // DRI
                        restartInterval = (data[p + 2] << 8) | data[p + 3];
                        break;
                    case 0xDA:                                                // SOS
                    {
                        if (components == null) throw new InvalidDataException("JPEG lossless: SOS before SOF3.");
                        // SOS layout: component count, then an id and table-selector byte per
                        // component, then Ss, Se and a byte whose low nibble is the point
                        // transform.
                        int ns = data[p + 2];
                        if (ns != components.Length)
                            throw new InvalidDataException("JPEG lossless: only a single interleaved scan of all components is supported.");
                        var scanComponents = new Component[ns];
                        for (int i = 0; i < ns; i++)
                        {
                            int id = data[p + 3 + i * 2];
                            // The high nibble selects the DC table; lossless coding has no AC
                            // tables.
                            int table = data[p + 4 + i * 2] >> 4;
                            Component match = null;
                            for (int c = 0; c < components.Length; c++)
                                if (components[c].Id == id) match = components[c];
                            if (match == null) throw new InvalidDataException("JPEG lossless: scan names an unknown component.");
                            // TableId is written onto the shared Component object from the frame
                            // header.
                            match.TableId = table;
                            // Scan order, not frame order, sets how components interleave within
                            // each pixel's samples.
                            scanComponents[i] = match;
                        }
                        // In a lossless scan the Ss field carries the predictor number and Se is
                        // not used.
                        int predictor = data[p + 3 + ns * 2];
                        int pointTransform = data[p + 5 + ns * 2] & 0x0F;
                        if (predictor < 1 || predictor > 7) throw new InvalidDataException("JPEG lossless: predictor " + predictor + ".");
                        if (precision < 2 || precision > 16) throw new InvalidDataException("JPEG lossless: precision " + precision + ".");
                        // The entropy-coded data begins right after the SOS segment.
                        int p0 = next;
                        return DecodeScan(data, p0, end, width, height, precision,
                            scanComponents, tables, predictor, pointTransform, restartInterval);
                    }
                }
                p = next;
            }
            throw new InvalidDataException("JPEG lossless: no scan found.");
        }

        private static JpegLosslessFrame DecodeScan(byte[] data, int start, int end, int width,
            int height, int precision, Component[] comps, Huffman[] tables, int predictor,
            int pt, int restartInterval)
        {
            int ncomp = comps.Length;
            // Every sample takes at least one bit of entropy-coded data (no Huffman code is
            // shorter), so the scan cannot describe more samples than it has bits.
            long sampleCount = (long)width * height * ncomp;
            // For example, 512x496x1 needs at least 253,952 bits, which is 31,744 bytes of scan
            // data.
            if (sampleCount > (long)(end - start) * 8)
                throw new InvalidDataException("JPEG lossless: " + width + "x" + height + "x" + ncomp
                    + " samples do not fit in " + (end - start) + " bytes of entropy-coded data.");
            var samples = new ushort[sampleCount];
            var reader = new BitReader(data, start, end);
            // With precision 12 and point transform 2, only 10 bits per sample are coded.
            int origBits = precision - pt;                    // sample bit depth actually coded
            if (origBits < 1) throw new InvalidDataException("JPEG lossless: point transform " + pt + " leaves no bits.");
            // The mask makes the prediction-plus-difference sum wrap modulo 2^origBits; 10 coded
            // bits give 0x3FF.
            int mask = origBits >= 16 ? 0xFFFF : (1 << origBits) - 1;
            // For 10 coded bits this is 512, the midpoint used where no neighbour applies.
            int defaultPred = 1 << (origBits - 1);            // 2^(P - Pt - 1)
            // restartRow is the row where the current restart interval began; row 0 until the
            // first restart.
            int restartRow = 0;
            // nextRst cycles 0..7, matching the RST0..RST7 sequence.
            int nextRst = 0;
            // Pixels decoded since the start or the last restart, compared with restartInterval.
            int decodedMcus = 0;
            // True only for the first pixel of the image or of a restart interval.
            bool firstOfRow = true;
            // Resolves each component's Huffman table once, up front.
            var tbl = new Huffman[ncomp];
            for (int c = 0; c < ncomp; c++)
            {
                // TableId came from the SOS header.
                tbl[c] = tables[comps[c].TableId];
                if (tbl[c] == null) throw new InvalidDataException("JPEG lossless: Huffman table " + comps[c].TableId + " missing.");
            }
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    // With an interval of 512 and a width of 512, this fires at the start of every
                    // row after the first.
                    if (restartInterval > 0 && decodedMcus == restartInterval)
                    {
                        reader.Restart(nextRst);
                        nextRst = (nextRst + 1) & 7;
                        decodedMcus = 0;
                        restartRow = r;                       // resume at the restart row,
                        firstOfRow = true;                    // treating it as the start of a row
                    }
                    int rowBase = r * width * ncomp;
                    for (int comp = 0; comp < ncomp; comp++)
                    {
                        // Pixel (r, c) and component comp live at (r*width + c)*ncomp + comp. For
                        // width 4, three components and r=1, c=2, comp=1 that is 12 + 6 + 1 = 19.
                        int idx = rowBase + c * ncomp + comp;
                        // Neighbours outside the image read as zero, but the branches below only
                        // pick them where they exist.
                        int left = c > 0 ? samples[idx - ncomp] : 0;
                        int above = r > 0 ? samples[idx - width * ncomp] : 0;
                        int aboveLeft = (c > 0 && r > 0) ? samples[idx - width * ncomp - ncomp] : 0;
                        int prediction;
                        // Order matters. The first pixel after the start or a restart uses the
                        // midpoint. The rest of that row uses the left neighbour. Column 0 of
                        // later rows uses the sample above. Only then does the SOS predictor
                        // apply.
                        if (firstOfRow) prediction = defaultPred;
                        else if (r == restartRow) prediction = left;
                        else if (c == 0) prediction = above;
                        else switch (predictor)
                        {
                            case 1: prediction = left; break;
                            case 2: prediction = above; break;
                            case 3: prediction = aboveLeft; break;
                            // Predictors 4 to 6 can leave the sample range: left 10, above 3,
                            // aboveLeft 20 gives -7. The mask on the sum brings the result back
                            // into range.
                            case 4: prediction = left + above - aboveLeft; break;
                            case 5: prediction = left + ((above - aboveLeft) >> 1); break;
                            case 6: prediction = above + ((left - aboveLeft) >> 1); break;
                            // Covers predictor 7, since 1..7 was checked before the call.
                            default: prediction = (left + above) >> 1; break;
                        }
                        int diff = DecodeDiff(reader, tbl[comp]);
                        // With 8 coded bits, a prediction of 250 plus a difference of 10 gives 260
                        // & 0xFF = 4.
                        samples[idx] = (ushort)((prediction + diff) & mask);
                    }
                    // Cleared only after all components, so every component of the first pixel
                    // gets the midpoint.
                    firstOfRow = false;
                    decodedMcus++;
                }
            }
            // A single scan's entropy-coded data must run right up to its EOI: every bit of it
            // is a sample, so any left unread means the data did not decode as the scan requires.
            EnsureScanEndedWithTheData(reader, data, end);
            // Scales samples back to full precision: with a point transform of 2, 0x3FF becomes
            // 0xFFC.
            if (pt > 0)
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (ushort)(samples[i] << pt);
            return new JpegLosslessFrame
            {
                Width = width,
                Height = height,
                Components = ncomp,
                Precision = precision,
                Samples = samples,
            };
        }

        /// <summary>
        /// The scan's last byte must be its last data byte: no bits may be left unread past the
        /// samples, against the EOI or against another segment.
        /// </summary>
        private static void EnsureScanEndedWithTheData(BitReader reader, byte[] data, int end)
        {
            // PaddedBytes counts zero bytes Fill invented after a marker or the end; these are
            // bits that were never in the stream.
            int readableBits = reader.PaddedBytes * 8;              // bits past the marker collect as zeros
            // If fewer bits are still buffered than were invented, decoding consumed invented
            // bits. For example, 2 padded bytes are 16 bits; with 10 bits buffered, 6 were
            // consumed.
            int shortfall = Math.Max(0, readableBits - reader.BufferedBits);
            if (shortfall > 0) throw new InvalidDataException(
                "JPEG lossless: the entropy-coded data ended " + shortfall + " bits before the last sample.");
            // Up to 7 unread real bits pass as padding of the last byte whatever their value; 8 to
            // 15 pass only if all are 1 bits; 16 or more always fail.
            int spare = reader.BufferedBits - readableBits;       // sub-byte leftover = codeword padding
            if (spare >= 16 || (spare >= 8 && reader.PeekBits(spare) != (1 << spare) - 1))
                throw new InvalidDataException(
                    "JPEG lossless: " + spare + " bits of entropy-coded data left after the last sample.");
            // When a marker stopped the reader, Position still points at the marker's 0xFF, so
            // skipping 0xFF bytes lands on its code.
            int pos = reader.Position;
            while (pos < end && data[pos] == 0xFF) pos++;            // fill bytes
            // If the range ran out before any marker, the scan is accepted without an EOI.
            if (pos < end)
            {
                if (data[pos] != 0xD9)
                    throw new InvalidDataException("JPEG lossless: data after the last sample is not an EOI marker.");
                pos++;
                // At most one byte may follow the EOI inside the given range.
                if (end - pos > 1) throw new InvalidDataException(
                    "JPEG lossless: " + (end - pos) + " bytes after the EOI marker.");
            }
        }

        private static int DecodeDiff(BitReader reader, Huffman h)
        {
            // Canonical Huffman decode: the code grows one bit at a time and is compared with the
            // range of codes of that length. For example, if length 2 has codes 0..2, reading bits
            // 1 then 0 gives code 2, which selects symbol ValPtr[2] + 2.
            int code = 0;
            for (int len = 1; len <= 16; len++)
            {
                code = (code << 1) | reader.ReadBit();
                if (h.MaxCode[len] >= 0 && code <= h.MaxCode[len] && code >= h.MinCode[len])
                {
                    int category = h.Values[h.ValPtr[len] + code - h.MinCode[len]];
                    // The symbol is the difference category: the count of extra bits that follow.
                    // Zero means a difference of 0.
                    if (category == 0) return 0;
                    // Category 16 has no extra bits and always means 32768.
                    if (category == 16) return 32768;
                    int bits = reader.ReadBits(category);
                    // A leading 0 bit marks a negative value, which is bits - (2^category - 1). In
                    // category 3, bits 010 = 2 gives 2 - 7 = -5, while 110 gives +6.
                    if (bits < (1 << (category - 1))) bits += (-1 << category) + 1;
                    return bits;
                }
            }
            // No code of length 1..16 matched.
            throw new InvalidDataException("JPEG lossless: bad Huffman code.");
        }

        /// <summary>
        /// Per-length lookup arrays indexed 1..16; index 0 is unused.
        /// </summary>
        private sealed class Huffman
        {
            /// <summary>
            /// Symbols in code order, as listed in the DHT segment.
            /// </summary>
            public readonly byte[] Values;
            public readonly int[] MinCode = new int[17];
            public readonly int[] MaxCode = new int[17];
            public readonly int[] ValPtr = new int[17];

            public Huffman(byte[] counts, byte[] values)
            {
                Values = values;
                // Codes of one length follow the previous length's codes, and the running code
                // doubles at each new length. With counts 0 then 3: length 1 has none, length 2
                // gets codes 0..2, and code becomes 3, then 6 for length 3.
                int code = 0, k = 0;
                for (int l = 1; l <= 16; l++)
                {
                    int n = counts[l - 1];
                    // -1 marks a length with no codes; DecodeDiff checks this before comparing
                    // ranges.
                    if (n == 0) MaxCode[l] = -1;
                    else
                    {
                        ValPtr[l] = k;
                        MinCode[l] = code;
                        code += n;
                        k += n;
                        MaxCode[l] = code - 1;
                    }
                    code <<= 1;
                }
            }
        }

        /// <summary>
        /// Reads entropy-coded data most significant bit first. mBuffer keeps bits left-aligned, so
        /// the next bit is bit 31, and mBits counts how many are valid.
        /// </summary>
        private sealed class BitReader
        {
            private readonly byte[] mData;
            private int mPos;
            private readonly int mEnd;
            private uint mBuffer;
            private int mBits;
            /// <summary>
            /// Set by Fill on 0xFF followed by a non-zero byte; mPos is left on that 0xFF.
            /// </summary>
            public bool MarkerHit;
            public int MarkerCode;
            /// <summary>Number of bytes fabricated past the marker -- data that did not exist.</summary>
            public int PaddedBytes;
            /// <summary>Bits currently held in the buffer.</summary>
            public int BufferedBits { get { return mBits; } }

            /// <summary>
            /// Returns the top n buffered bits without consuming them.
            /// </summary>
            public int PeekBits(int n) { return n > 0 ? (int)(mBuffer >> (32 - n)) : 0; }

            public BitReader(byte[] data, int start, int end)
            {
                mData = data; mPos = start; mEnd = end;
            }

            public int Position { get { return mPos; } }

            /// <summary>
            /// Tops the 32-bit buffer up. Past a marker or the end of the data, zero bytes are
            /// supplied instead and counted in PaddedBytes.
            /// </summary>
            private void Fill()
            {
                // At most 24 buffered bits leaves room for a whole byte, so the buffer ends up
                // with 25 to 32 bits. That covers the longest read of 16 bits.
                while (mBits <= 24)
                {
                    int value;
                    if (MarkerHit || mPos >= mEnd)
                    {
                        value = 0;
                        PaddedBytes++;
                    }
                    else
                    {
                        value = mData[mPos];
                        if (value == 0xFF)
                        {
                            // A 0xFF as the last byte in range is handled as if an EOI followed
                            // it.
                            int next = mPos + 1 < mEnd ? mData[mPos + 1] : 0xD9;
                            // 0xFF 00 yields a single 0xFF data byte, and both bytes are consumed.
                            if (next == 0x00) mPos += 2;            // stuffed zero, real data
                            else
                            {
                                // mPos stays on the 0xFF so that Position and Restart can find the
                                // marker.
                                MarkerHit = true;
                                MarkerCode = next;
                                value = 0;
                                PaddedBytes++;
                            }
                        }
                        else mPos++;
                    }
                    // The new byte goes just below the bits already held: with 5 bits held it is
                    // shifted by 19, filling bits 26..19.
                    mBuffer |= (uint)value << (24 - mBits);
                    mBits += 8;
                }
            }

            public int ReadBit()
            {
                if (mBits == 0) Fill();
                uint bit = mBuffer >> 31; mBuffer <<= 1; mBits--;
                return (int)bit;
            }

            public int ReadBits(int n)
            {
                if (n == 0) return 0;
                if (mBits < n) Fill();
                uint v = mBuffer >> (32 - n);
                mBuffer <<= n; mBits -= n;
                return (int)v;
            }

            // Drops the buffered bits and steps past the expected RSTn marker.
            public void Restart(int expectedRst)
            {
                // Leftover bits are the last byte's padding before the marker. Resetting
                // PaddedBytes makes the end-of-scan check count only bytes invented since this
                // restart.
                mBuffer = 0u;
                mBits = 0;
                PaddedBytes = 0;
                if (!MarkerHit)
                {
                    // The scan ended exactly on an entropy-coded byte: hunt the next marker out.
                    while (mPos + 1 < mEnd && (mData[mPos] != 0xFF || mData[mPos + 1] == 0x00 || mData[mPos + 1] == 0xFF))
                        mPos++;
                    if (mPos + 1 < mEnd) { MarkerHit = true; MarkerCode = mData[mPos + 1]; }
                }
                // RST numbers wrap modulo 8, so the ninth restart expects RST0 again.
                if (!MarkerHit || MarkerCode != 0xD0 + (expectedRst & 7))
                    throw new InvalidDataException("JPEG lossless: expected RST" + (expectedRst & 7) + " marker.");
                while (mPos < mEnd && mData[mPos] == 0xFF) mPos++;
                mPos++;                                       // past the marker bytes
                // Cleared so that Fill reads real data again.
                MarkerHit = false;
                MarkerCode = 0;
            }
        }

        /// <summary>
        /// Id and the H/V sampling factors come from the frame header; TableId comes from the scan
        /// header.
        /// </summary>
        private sealed class Component
        {
            public int Id, H, V, TableId;
        }
    }
}
