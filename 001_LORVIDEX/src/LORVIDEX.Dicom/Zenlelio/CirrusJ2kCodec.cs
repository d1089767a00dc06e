/*
 * Checks, decodes, reorients and re-encodes single-component unsigned 8-bit JPEG 2000 frames, one
 * frame at a time. CheckGray8 parses only the main header through CirrusJp2. DecodeGray8 uses
 * Jp2FrameDecoder to produce row-major grey pixels. Transpose and RotateClockwise reorder those
 * buffers. EncodeLossless wraps the pixels in a PGM stream, encodes them with CSJ2K, and re-reads
 * the output header before returning it. The only shared state is the once-per-process quiet
 * logger, installed before each library call. Failures surface as CirrusConvertException carrying
 * a reason and the frame index.
 */
using System;
using System.IO;
using System.Text;
using LORVIDEX.Core.Topcon;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Checks, decodes, transforms and re-encodes single-component 8-bit
    /// JPEG 2000 frames. Encoding is fed a PGM image and must use the
    /// reversible 5/3 wavelet so frames round-trip exactly.
    /// </summary>
    public static class CirrusJ2kCodec
    {
        /// <summary>
        /// Guards the logger installation so concurrent callers install it only once.
        /// </summary>
        static readonly object LoggerGate = new object();
        /// <summary>
        /// Set only inside the lock. It is read before and after taking the lock, so calls after
        /// the first skip locking.
        /// </summary>
        static bool _loggerInstalled;

        /// <summary>Header-only structure check of one frame.</summary>
        public static CirrusJp2Info CheckGray8(byte[] codestream,
            int width, int height, int frameIndex)
        {
            // A null buffer or one under 4 bytes is reported as unreadable, which is separate from
            // a header that fails to parse.
            if (codestream == null || codestream.Length < 4)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.FrameUnreadable,
                    "frame " + frameIndex + ": empty codestream");
            }
            var info = new CirrusJp2Info();
            string reason;
            if (!CirrusJp2.TryReadMainHeader(codestream, 0, codestream.Length,
                    info, out reason))
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.FrameDecodeFailed,
                    "frame " + frameIndex + ": " + reason);
            }
            // Rejects anything but one unsigned 8-bit component, including a header whose
            // per-component entries do not agree.
            if (info.Components != 1 || info.BitDepth != 8 || info.IsSigned
                || !info.ComponentsAgree)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.NotGray8,
                    "frame " + frameIndex + ": codestream has "
                    + info.Components + " component(s) of " + info.BitDepth
                    + " bits" + (info.IsSigned ? " signed" : string.Empty)
                    + "; only 1 unsigned 8-bit component is accepted");
            }
            // The size check runs only when both expected dimensions are positive, so passing 0,0
            // checks the format alone.
            if (width > 0 && height > 0
                && (info.Width != width || info.Height != height))
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.FrameGeometryMismatch,
                    "frame " + frameIndex + ": codestream is "
                    + info.Width + "x" + info.Height + ", header promises "
                    + width + "x" + height);
            }
            return info;
        }

        /// <summary>
        /// Decode one frame to 8-bit grey pixels, checking channel count, bit
        /// depth and size against the expected frame.
        /// </summary>
        public static byte[] DecodeGray8(byte[] codestream, int width, int height,
            int frameIndex)
        {
            LORVIDEX.Core.Topcon.DecodedFrame frame;
            try
            {
                // Installed before decoding so the codec library's messages are suppressed.
                InstallQuietLogger();
                frame = new LORVIDEX.Core.Topcon.Jp2FrameDecoder()
                    .Decode(codestream);
            }
            catch (Exception ex)
            {
                // The message keeps only the exception type name, not its text.
                throw new CirrusConvertException(
                    CirrusConvertReason.FrameDecodeFailed, "frame "
                    + frameIndex + ": " + ex.GetType().Name);
            }
            if (frame.Channels != 1 || frame.BitsPerSample != 8)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.NotGray8, "frame " + frameIndex
                    + ": decoded to " + frame.Channels + " channel(s) of "
                    + frame.BitsPerSample + " bits");
            }
            // Unlike CheckGray8, this check always applies, so non-positive expected dimensions
            // fail here.
            if (frame.Width != width || frame.Height != height)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.FrameGeometryMismatch, "frame "
                    + frameIndex + ": decoded " + frame.Width + "x"
                    + frame.Height + ", expected " + width + "x" + height);
            }
            return frame.Pixels;
        }

        /// <summary>Transposes a frame: stored (r,c) goes to (c,r).</summary>
        public static byte[] Transpose(byte[] pixels, int width, int height)
        {
            // The output has the same length and is laid out height wide and width tall. For
            // example, with width 3 and height 2, stored (0,2) at index 2 moves to index 2*2+0 =
            // 4.
            var outPx = new byte[pixels.Length];
            for (int r = 0; r < height; r++)
            {
                int ro = r * width;
                for (int c = 0; c < width; c++)
                {
                    outPx[c * height + r] = pixels[ro + c];
                }
            }
            return outPx;
        }

        /// <summary>Clockwise quarter-turn of a stored frame:
        /// new[row][col] = old[height-1-col][row]; the dimensions become
        /// (height, width).</summary>
        public static byte[] RotateClockwise(byte[] pixels, int width, int height)
        {
            var outPx = new byte[pixels.Length];
            // The rotated frame's width is the old height, so each new row holds height pixels.
            int nw = height;
            // The outer loop runs over new rows, which are old columns. For a 3x2 frame, new (0,0)
            // reads old index (2-1-0)*3+0 = 3, so the old bottom-left becomes the top-left.
            for (int r = 0; r < width; r++)
            {
                int row = r * nw;
                for (int c = 0; c < height; c++)
                {
                    outPx[row + c] = pixels[(height - 1 - c) * width + r];
                }
            }
            return outPx;
        }

        /// <summary>
        /// Reversible 5/3 encode of one frame, checked afterwards to be one
        /// unsigned 8-bit component of the right size using the reversible
        /// wavelet.
        /// </summary>
        public static byte[] EncodeLossless(byte[] pixels, int width, int height,
            int frameIndex)
        {
            // The long cast keeps width*height from overflowing int. A mismatched buffer is
            // rejected before any encoding work.
            if (pixels == null || pixels.Length != (long)width * height)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.EncodeFailed, "frame " + frameIndex
                    + ": pixel buffer does not match " + width + "x" + height);
            }
            byte[] outCodestream;
            try
            {
                InstallQuietLogger();
                // The binary greyscale PGM header with maxval 255 makes the reader take one byte
                // per sample, followed by the raw row-major pixels.
                var pgm = Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
                var src = new MemoryStream(pgm.Length + pixels.Length);
                src.Write(pgm, 0, pgm.Length);
                src.Write(pixels, 0, pixels.Length);
                // Rewinds the stream so the encodable source reads from the header onward.
                src.Position = 0;
                var parameters = CSJ2K.J2kImage.GetDefaultEncoderParameterList(null);
                // With file_format off the encoder emits a bare codestream, which
                // TryReadMainHeader can then parse from offset 0, just as CheckGray8 does.
                parameters["file_format"] = "off";
                parameters["lossless"] = "on";
                parameters["verbose"] = "off";
                outCodestream = CSJ2K.J2kImage.ToBytes(
                    CSJ2K.J2kImage.CreateEncodableSource(src), parameters);
            }
            catch (Exception ex)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.EncodeFailed, "frame " + frameIndex
                    + ": " + ex.GetType().Name);
            }
            // Prove the candidate is one 8-bit unsigned component before it can
            // be stored, and that the wavelet on the wire is the reversible one.
            var check = new CirrusJp2Info();
            string reason;
            // The output is re-parsed with the same header reader used for incoming frames, so
            // stored frames pass CheckGray8.
            if (outCodestream == null
                || !CirrusJp2.TryReadMainHeader(outCodestream, 0,
                        outCodestream.Length, check, out reason))
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.EncodeFailed, "frame " + frameIndex
                    + ": encoder output unreadable");
            }
            // A wrong component count, depth, sign or size gets its own reason, distinct from a
            // general encode failure.
            if (check.Components != 1 || check.BitDepth != 8
                || check.IsSigned || check.Width != width
                || check.Height != height)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.EncodedNotSingleComponent, "frame "
                    + frameIndex + ": encoder wrote "
                    + check.Components + " component(s) "
                    + check.BitDepth + " bits "
                    + check.Width + "x"
                    + check.Height);
            }
            // Anything other than true fails, including a wavelet the header reader did not
            // report.
            if (check.Reversible != true)
            {
                throw new CirrusConvertException(
                    CirrusConvertReason.EncodeFailed, "frame " + frameIndex
                    + ": encoder did not select the reversible 5/3 wavelet");
            }
            return outCodestream;
        }

        /// <summary>
        /// Installs, once, a logger that silences the codec library's messages.
        /// </summary>
        static void InstallQuietLogger()
        {
            // Fast path that avoids the lock once installation has happened.
            if (_loggerInstalled)
            {
                return;
            }
            lock (LoggerGate)
            {
                // Rechecked under the lock so a thread that waited does not install a second
                // logger.
                if (_loggerInstalled)
                {
                    return;
                }
                // This replaces the library's process-wide default logger, so it also silences any
                // other CSJ2K use in the process.
                CSJ2K.j2k.util.FacilityManager.DefaultMsgLogger =
                    new QuietLogger();
                _loggerInstalled = true;
            }
        }

        /// <summary>
        /// Discards every message, line and flush request the codec library sends.
        /// </summary>
        sealed class QuietLogger : CSJ2K.j2k.util.IMsgLogger
        {
            public void printmsg(int sev, string msg) { }
            public void println(string str, int flind, int ind) { }
            public void flush() { }
        }
    }
}
