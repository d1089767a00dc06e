/*
 * Computes the reflected CRC-32 of a byte array or a stream and compares it, as a signed 32-bit
 * value, with a stored expected checksum. Compute starts the register at all ones, folds the bytes
 * in through Update using the 256-entry table built once when the type initialises, and inverts
 * the result. Check and CheckFile convert that result to int and pass it to Verdict. CheckFile
 * turns read failures into an Unreadable result instead of throwing.
 */
using System;
using System.IO;
using System.Security;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Result of one check: Actual is null only when CheckFile could not read the file, and Detail
    /// is null otherwise.
    /// </summary>
    public struct EyeSuiteCrcCheck
    {
        public EyeSuiteCrcCheck(EyeSuiteCrcVerdict verdict, int expected, int? actual, string detail)
        {
            Verdict = verdict;
            Expected = expected;
            Actual = actual;
            Detail = detail;
        }

        public EyeSuiteCrcVerdict Verdict { get; }

        public int Expected { get; }

        public int? Actual { get; }

        /// <summary>Der Typname der Ausnahme, wenn die Datei nicht zu lesen war.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// Das Gegenlesen der gesendeten Datei gegen die hinterlegte CRC:
    /// CRC-32 (IEEE 802.3) in reflektierter Form, Polynom 0xEDB88320,
    /// Init 0xFFFFFFFF, Abschluss-XOR 0xFFFFFFFF.
    /// </summary>
    public static class EyeSuiteImageCrc
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// Table[i] is the register after pushing byte value i through eight polynomial steps;
        /// Table[0] is 0 because no bit is ever set.
        /// </summary>
        private static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            var crc = 0xFFFFFFFFu;
            crc = Update(crc, data, 0, data.Length);
            // Inverting the register applies the final XOR, so an empty input yields ~0xFFFFFFFF =
            // 0.
            return ~crc;
        }

        public static uint Compute(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            var crc = 0xFFFFFFFFu;
            var buffer = new byte[BufferSize];
            int read;
            // Reads from the stream's current position until Read returns 0, and folds in only the
            // bytes actually read, so stale bytes from a short final read are never included.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                crc = Update(crc, buffer, 0, read);

            return ~crc;
        }

        public static int AsJavaInt(uint crc)
        {
            // Keeps the bits and changes only the sign, so 0xFFFFFFFF becomes -1 and 0x80000000
            // becomes int.MinValue.
            return unchecked((int)crc);
        }

        public static EyeSuiteCrcCheck Check(int expected, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            var actual = AsJavaInt(Compute(data));
            return Verdict(expected, actual);
        }

        /// <summary>
        /// Die Datei am Stück mit Puffer gelesen — dasselbe Ergebnis wie
        /// <see cref="Compute(byte[])"/> über die vollständig geladene Datei.
        /// </summary>
        public static EyeSuiteCrcCheck CheckFile(int expected, string path)
        {
            try
            {
                // The shared modes let the file open while other handles write to or delete it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan))
                    return Verdict(expected, AsJavaInt(Compute(stream)));
            }
            catch (Exception failure) when (failure is IOException
                || failure is UnauthorizedAccessException
                || failure is SecurityException
                || failure is ArgumentException
                || failure is NotSupportedException)
            {
                return new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unreadable, expected, null, failure.GetType().Name);
            }
        }

        private static EyeSuiteCrcCheck Verdict(int expected, int actual)
        {
            // An expected value of 0 means no stored checksum, so the result is Unknown even when
            // the actual CRC is also 0, as it is for an empty file.
            if (expected == 0)
                return new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unknown, expected, actual, null);

            return new EyeSuiteCrcCheck(
                actual == expected ? EyeSuiteCrcVerdict.Match : EyeSuiteCrcVerdict.Mismatch,
                expected, actual, null);
        }

        private static uint Update(uint crc, byte[] data, int offset, int count)
        {
            for (var index = offset; index < offset + count; index++)
                crc = Table[(crc ^ data[index]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (var index = 0u; index < 256; index++)
            {
                var value = index;
                for (var bit = 0; bit < 8; bit++)
                    value = (value & 1u) != 0u ? 0xEDB88320u ^ (value >> 1) : value >> 1;

                table[index] = value;
            }

            return table;
        }
    }
}
