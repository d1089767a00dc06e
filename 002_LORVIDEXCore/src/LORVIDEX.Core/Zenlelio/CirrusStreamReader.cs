namespace LORVIDEX.Core.Zenlelio
{
    using System;
    using System.IO;

    /// <summary>
    /// Buffered reader over a seekable stream, in absolute file offsets, for the DICOM walk.
    /// Reads arrive in chunks of the chunk size; the first read after a skip or seek past the
    /// buffer is cut to the probe size, so stepping over a large value does not pull in a whole
    /// chunk of what is likely skipped next. Every byte and every read call is counted.
    /// Nothing here throws for a short file: the Try methods answer false (or null) instead.
    /// </summary>
    public sealed class CirrusStreamReader
    {
        private readonly Stream mStream;
        private readonly int mChunkBytes;
        private readonly int mProbeBytes;
        private byte[] mBuffer;
        private long mBufferStart;
        private int mBufferCount;
        private long mPosition;
        private bool mAfterSkip;

        public CirrusStreamReader(Stream stream, int readChunkBytes, int probeBytesAfterSkip)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            mStream = stream;
            mChunkBytes = Math.Max(16, readChunkBytes);
            mProbeBytes = Math.Max(16, probeBytesAfterSkip);
            mBuffer = new byte[mChunkBytes];
            Length = stream.Length;
        }

        public long Length { get; private set; }

        public long Position
        {
            get { return mPosition; }
        }

        public long Remaining
        {
            get { return Length - mPosition; }
        }

        public long BytesRead { get; private set; }

        public int ReadCalls { get; private set; }

        /// <summary>
        /// Makes <paramref name="count"/> bytes at the position available without moving it:
        /// they are <paramref name="buffer"/>[<paramref name="offset"/>...].
        /// </summary>
        public bool TryEnsure(int count, out byte[] buffer, out int offset)
        {
            buffer = null;
            offset = 0;
            if (count < 0 || mPosition + count > Length)
            {
                return false;
            }
            if (mPosition < mBufferStart || mPosition + count > mBufferStart + mBufferCount)
            {
                if (!Fill(count))
                {
                    return false;
                }
            }
            buffer = mBuffer;
            offset = (int)(mPosition - mBufferStart);
            return true;
        }

        public bool TryReadTwoBytes(out byte first, out byte second)
        {
            first = 0;
            second = 0;
            byte[] b;
            int o;
            if (!TryEnsure(2, out b, out o))
            {
                return false;
            }
            first = b[o];
            second = b[o + 1];
            mPosition += 2;
            return true;
        }

        /// <summary>Little endian.</summary>
        public bool TryReadUInt16(out ushort value)
        {
            value = 0;
            byte[] b;
            int o;
            if (!TryEnsure(2, out b, out o))
            {
                return false;
            }
            value = (ushort)(b[o] | (b[o + 1] << 8));
            mPosition += 2;
            return true;
        }

        /// <summary>Little endian.</summary>
        public bool TryReadUInt32(out uint value)
        {
            value = 0;
            byte[] b;
            int o;
            if (!TryEnsure(4, out b, out o))
            {
                return false;
            }
            value = (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16) | (b[o + 3] << 24));
            mPosition += 4;
            return true;
        }

        /// <summary>
        /// A copy of the next <paramref name="count"/> bytes, or null when the stream holds fewer.
        /// A value larger than one chunk is read straight into its own array.
        /// </summary>
        public byte[] TryReadBytes(int count)
        {
            if (count < 0 || mPosition + count > Length)
            {
                return null;
            }
            byte[] result = new byte[count];
            if (count <= mChunkBytes)
            {
                byte[] b;
                int o;
                if (!TryEnsure(count, out b, out o))
                {
                    return null;
                }
                Buffer.BlockCopy(b, o, result, 0, count);
                mPosition += count;
                return result;
            }

            int done = 0;
            if (mPosition >= mBufferStart && mPosition < mBufferStart + mBufferCount)
            {
                done = (int)Math.Min(count, mBufferStart + mBufferCount - mPosition);
                Buffer.BlockCopy(mBuffer, (int)(mPosition - mBufferStart), result, 0, done);
            }
            while (done < count)
            {
                long at = mPosition + done;
                if (mStream.Position != at)
                {
                    mStream.Seek(at, SeekOrigin.Begin);
                }
                int n = mStream.Read(result, done, count - done);
                ReadCalls++;
                if (n <= 0)
                {
                    return null;
                }
                BytesRead += n;
                done += n;
            }
            mPosition += count;
            return result;
        }

        /// <summary>Moves forward without reading; false (and no move) when that passes the end.</summary>
        public bool TrySkip(long count)
        {
            if (count < 0 || mPosition + count > Length)
            {
                return false;
            }
            mPosition += count;
            if (mPosition >= mBufferStart + mBufferCount)
            {
                mAfterSkip = true;
            }
            return true;
        }

        public bool TrySeek(long position)
        {
            if (position < 0 || position > Length)
            {
                return false;
            }
            mPosition = position;
            if (mPosition < mBufferStart || mPosition >= mBufferStart + mBufferCount)
            {
                mAfterSkip = true;
            }
            return true;
        }

        // Refills the buffer from the position, keeping the buffered bytes at and after it.
        private bool Fill(int count)
        {
            int want = Math.Max(count, mAfterSkip ? Math.Min(mChunkBytes, mProbeBytes) : mChunkBytes);
            long left = Length - mPosition;
            if (want > left)
            {
                want = (int)left;
            }
            int keep = 0;
            if (mPosition >= mBufferStart && mPosition < mBufferStart + mBufferCount)
            {
                keep = (int)(mBufferStart + mBufferCount - mPosition);
            }
            byte[] target = want > mBuffer.Length ? new byte[want] : mBuffer;
            if (keep > 0)
            {
                Buffer.BlockCopy(mBuffer, (int)(mPosition - mBufferStart), target, 0, keep);
            }
            mBuffer = target;
            mBufferStart = mPosition;
            mBufferCount = keep;
            mAfterSkip = false;
            while (mBufferCount < want)
            {
                long at = mBufferStart + mBufferCount;
                if (mStream.Position != at)
                {
                    mStream.Seek(at, SeekOrigin.Begin);
                }
                int n = mStream.Read(mBuffer, mBufferCount, want - mBufferCount);
                ReadCalls++;
                if (n <= 0)
                {
                    break;
                }
                BytesRead += n;
                mBufferCount += n;
            }
            return mBufferCount >= count;
        }
    }
}
