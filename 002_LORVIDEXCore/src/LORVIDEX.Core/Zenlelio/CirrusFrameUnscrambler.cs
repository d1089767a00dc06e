using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One unscrambled frame, or the reason it could not be.
    /// </summary>
    public sealed class CirrusUnscrambleResult
    {
        internal CirrusUnscrambleResult(CirrusFrameStatus status, byte[] jp2, int signatureOffset, string detail)
        {
            Status = status;
            Jp2 = jp2;
            SignatureOffset = signatureOffset;
            Detail = detail;
        }

        /// <summary>What the frame was.</summary>
        public CirrusFrameStatus Status { get; }

        /// <summary>The JP2 bytes for Status Unscrambled; a copy of the
        /// frame as stored for Plain; null otherwise.</summary>
        public byte[] Jp2 { get; }

        /// <summary>Where the signature block began, for an unscrambled
        /// frame; 0 for a plain one and -1 when none was found.</summary>
        public int SignatureOffset { get; }

        /// <summary>A short reason, for the report; null for the recipe's
        /// own unscrambling and for Plain.</summary>
        public string Detail { get; }

        /// <summary>Whether <see cref="Jp2"/> holds descrambled bytes.</summary>
        public bool Success { get { return Status == CirrusFrameStatus.Unscrambled || Status == CirrusFrameStatus.Plain; } }
    }

    /// <summary>
    /// Recovers the JPEG2000 bytes of a frame stored in a .img file.
    ///
    /// A frame that already starts with the JP2 signature is plain. Otherwise
    /// the signature is searched for with every byte at a multiple of 7 XORed
    /// with 0x5A. When it lies at or past 1016 and its 253-byte block fits, the
    /// output is these source ranges in order, XORed the same way:
    ///
    ///       [sig, sig+253) [993, 1016) [276, 763) [23, 276)
    ///       [1016, sig) [0, 23) [763, 993) [sig+253, end)
    ///
    /// Any other frame is tried against the small-frame layouts, and reported
    /// as a stub, as lacking a signature, or as too short when none parses.
    /// </summary>
    public static class CirrusFrameUnscrambler
    {
        // A frame without a signature up to this size is reported as a stub.
        public const int StubMaxBytes = 256;

        public const byte XorKey = 0x5A;
        public const int XorStride = 7;
        public const int HeaderSwapEnd = 1016;
        public const int SignatureBlockLength = 253;

        // Small frames of at least this size are tried with the XOR first.
        public const int SmallFrameXorMinBytes = 1000;

        private const int SecondSwapFrom = 23;
        private const int SecondSwapTo = 763;

        public static CirrusUnscrambleResult Unscramble(byte[] frame)
        {
            if (frame == null || frame.Length == 0)
            {
                return new CirrusUnscrambleResult(CirrusFrameStatus.Empty, null, -1, "empty frame");
            }
            return Unscramble(frame, 0, frame.Length);
        }

        // Decodes a frame lying inside the caller's own byte array.
        public static CirrusUnscrambleResult Unscramble(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0 || offset < 0 || offset > buffer.Length - count) return new CirrusUnscrambleResult(CirrusFrameStatus.Empty, null, -1, "empty frame");
            if (StartsWithSignature(buffer, offset, count, false))
            {
                // A copy, not the caller's buffer, so the caller may reuse it.
                var plain = new byte[count];
                Buffer.BlockCopy(buffer, offset, plain, 0, count);
                return new CirrusUnscrambleResult(CirrusFrameStatus.Plain, plain, 0, null);
            }

            int signatureOffset = FindXoredSignature(buffer, offset, count);
            // No signature, or one the fixed ranges cannot hold: try the
            // small-frame layouts before reporting.
            if (signatureOffset < 0 || signatureOffset < HeaderSwapEnd || signatureOffset + SignatureBlockLength > count)
            {
                var small = TrySmallFrame(buffer, offset, count);
                if (small != null) return small;
                if (signatureOffset < 0)
                {
                    if (count <= StubMaxBytes)
                    {
                        return new CirrusUnscrambleResult(CirrusFrameStatus.Stub, null, -1, "stub payload of " + count + " bytes");
                    }
                    return new CirrusUnscrambleResult(CirrusFrameStatus.NoSignature, null, -1, "no JP2 signature after XOR in " + count + " bytes");
                }
                return new CirrusUnscrambleResult(CirrusFrameStatus.ShortFrame, null, signatureOffset,
                    "signature at " + signatureOffset + " in a " + count + "-byte frame: recipe ranges overlap");
            }

            // The ranges jointly cover the whole frame, so each is copied in
            // turn to the next free place in the output.
            byte[] result = new byte[count];
            int write = 0;
            write = CopyXored(buffer, offset, signatureOffset, signatureOffset + SignatureBlockLength, result, write);
            write = CopyXored(buffer, offset, 993, HeaderSwapEnd, result, write);
            write = CopyXored(buffer, offset, 276, SecondSwapTo, result, write);
            write = CopyXored(buffer, offset, SecondSwapFrom, 276, result, write);
            write = CopyXored(buffer, offset, HeaderSwapEnd, signatureOffset, result, write);
            write = CopyXored(buffer, offset, 0, SecondSwapFrom, result, write);
            write = CopyXored(buffer, offset, SecondSwapTo, 993, result, write);
            write = CopyXored(buffer, offset, signatureOffset + SignatureBlockLength, count, result, write);

            return new CirrusUnscrambleResult(CirrusFrameStatus.Unscrambled, result, signatureOffset, null);
        }

        public static readonly byte[] Jp2Signature = new byte[] { 0, 0, 0, 12, (byte)'j', (byte)'P', (byte)' ', (byte)' ' };

        public static bool StartsWithSignature(byte[] buffer, int offset, int count, bool xored)
        {
            if (buffer == null || count < Jp2Signature.Length) return false;
            for (int i = 0; i < Jp2Signature.Length; i++)
            {
                byte b = buffer[offset + i];
                if (xored && i % XorStride == 0) b = (byte)(b ^ XorKey);
                if (b != Jp2Signature[i]) return false;
            }
            return true;
        }

        /// <summary>The first offset at which the signature appears once the
        /// bytes at multiples of 7 are XORed, or -1.</summary>
        public static int FindXoredSignature(byte[] buffer, int offset, int count)
        {
            int last = count - Jp2Signature.Length;
            for (int i = 0; i <= last; i++)
            {
                bool match = true;
                for (int j = 0; j < Jp2Signature.Length; j++)
                {
                    int at = i + j;
                    byte b = buffer[offset + at];
                    if (at % XorStride == 0) b = (byte)(b ^ XorKey);
                    if (b != Jp2Signature[j]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>The small-frame layouts, tried on a frame without a usable
        /// signature block: a block of min(253, count / 5) bytes exchanged with
        /// the frame's start from three fifths of the way in, with and without
        /// the XOR and the exchange of [23, 276) with [763, 1016). The first
        /// layout whose output starts with the signature and parses wins; null
        /// when none does.</summary>
        private static CirrusUnscrambleResult TrySmallFrame(byte[] buffer, int offset, int count)
        {
            int span = Math.Min(SignatureBlockLength, count / 5);
            if (span < Jp2Signature.Length) return null;
            int at = (int)(3L * count / 5);
            bool xors = count >= SmallFrameXorMinBytes;
            bool swaps = count >= HeaderSwapEnd;
            bool swappedOnly = swaps && span == SignatureBlockLength;
            for (int leg = 0; leg < 4; leg++)
            {
                // The likelier setting of each option first, then the other.
                bool xor = (leg & 1) == 0 ? xors : !xors;
                bool swap = (leg & 2) == 0 ? swappedOnly : !swappedOnly;
                if (swap && !swaps) continue;

                bool signed = true;
                for (int i = 0; i < Jp2Signature.Length && signed; i++)
                {
                    signed = SmallFrameByte(buffer, offset, at, span, xor, swap, i) == Jp2Signature[i];
                }
                if (!signed) continue;

                var jp2 = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    jp2[i] = SmallFrameByte(buffer, offset, at, span, xor, swap, i);
                }
                // And the result only counts as a scan if it really is one:
                // the signature bytes say nothing about the codes in
                // between, and TryParse walks them the way the decoder will.
                CirrusJp2Info parsed;
                string why;
                if (CirrusJp2.TryParse(jp2, out parsed, out why))
                {
                    string note = "small-frame layout: " + span + " bytes at " + at
                        + (xor ? ", XOR" : ", no XOR")
                        + (swap ? ", second swap" : string.Empty);
                    return new CirrusUnscrambleResult(CirrusFrameStatus.Unscrambled, jp2, at, note);
                }
            }
            return null;
        }

        /// <summary>One byte of a small-frame layout:
        ///   index = (i < block ? i + at : (i >= at && i < at + block ? i - at : i))
        ///   optionally index = (index in [23,276) ? index + 740 : index in [763,1016) ? index - 740 : index)
        ///   byte = frame[index], XORed where index % 7 == 0 when the XOR applies</summary>
        private static byte SmallFrameByte(byte[] buffer, int offset, int at, int block, bool xor, bool swap, int index)
        {
            int i = index;
            if (i < block) i += at; else if (i >= at && i < at + block) i -= at;
            if (swap)
            {
                if (i >= SecondSwapFrom && i < 276) i += 740;
                else if (i >= SecondSwapTo && i < HeaderSwapEnd) i -= 740;
            }
            byte b = buffer[offset + i];
            return xor && i % XorStride == 0 ? (byte)(b ^ XorKey) : b;
        }

        /// <summary>Writes source[from..to) into destination starting at write, XORing the bytes whose source index is a multiple of 7; returns the new write offset.</summary>
        private static int CopyXored(byte[] source, int sourceOffset, int from, int to, byte[] destination, int write)
        {
            int n = to - from;
            if (n <= 0) return write;
            Buffer.BlockCopy(source, sourceOffset + from, destination, write, n);
            for (int i = (from + XorStride - 1) / XorStride * XorStride; i < to; i += XorStride)
            {
                destination[write + i - from] = (byte)(destination[write + i - from] ^ XorKey);
            }
            return write + n;
        }
    }
}
