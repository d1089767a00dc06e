using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Read-only reader for the CMDb chunk container the .vol volumes use.
    ///
    /// Layout:
    ///   - optional 64-byte "E2EMultipleVolumeFile" prefix, which is skipped;
    ///   - file header "CMDb": Magic[12], Version (uint32); 9 ushort
    ///     version-ids;
    ///   - main directory "MDbMDir": Magic[12], Version (uint32 at +12),
    ///     NumberEntries (uint32 at +36, informational),
    ///     OffsetFirstDirectory (uint32 at +40);
    ///   - directory chunks "MDbDir" (52-byte header: entry count at +36,
    ///     NextDirectory at +44, 0 terminates), each followed by its 44-byte
    ///     entries.
    /// All values are little-endian. Directory and entry offsets count from
    /// the stream position the read started at.
    ///
    /// Entry encoding: position (uint32), start (uint32) = offset of the
    /// "MDbData" data chunk whose 60-byte header precedes the payload,
    /// size (uint32) = payload length. Never mutates the stream; never
    /// writes; the caller owns the lifetime of the stream.
    /// </summary>
    public static class CmDbReader
    {
        public const string Magic = "CMDb";
        public const string MainDirectoryMagic = "MDbMDir";
        public const string DirectoryMagic = "MDbDir";
        public const string DataMagic = "MDbData";

        public const string E2EPrefix = "E2EMultipleVolumeFile";
        public const int E2EPrefixSkip = 64;
        public const int FileHeaderSize = 36;
        public const int MainDirectoryHeaderSize = 52;
        public const int DirectoryChunkHeaderSize = 52;
        public const int EntrySize = 44;
        public const int DataChunkHeaderSize = 60;
        public const uint KnownVersion = 100;

        /// <summary>Reads the volume tree from an in-memory image.</summary>
        public static CmDbFile Read(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            using (MemoryStream ms = new MemoryStream(bytes, false))
            {
                return Read(ms);
            }
        }

        /// <summary>
        /// Reads the header and every entry from a seekable readable stream,
        /// leaving the payloads on disk for <see cref="ReadPayload(Stream,CmDbFile,CmDbEntry)"/>.
        /// The stream is not closed.
        /// </summary>
        public static CmDbFile Read(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!stream.CanRead)
            {
                throw new ArgumentException("The CMDb stream must be readable.", "stream");
            }
            if (!stream.CanSeek)
            {
                throw new ArgumentException(
                    "The CMDb stream must be seekable (the directory chain is walked by seeking).",
                    "stream");
            }

            CmDbFile file = new CmDbFile();
            file.Origin = stream.Position;
            // A separate BinaryReader (always little-endian) is enough: every
            // absolute target is moved to with stream.Seek on the underlying
            // stream, which the reader shares.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                ReadHeader(reader, file);
                List<CmDbEntry> entries = WalkDirectory(reader, file);
                file.Entries = entries.AsReadOnly();
            }
            return file;
        }

        /// <summary>
        /// Reads one entry's payload: validates the data-chunk magic at
        /// <c>start</c> + origin and copies <c>size</c> bytes that follow the
        /// 60-byte data-chunk header. Entirely bounds-checked; a chunk running
        /// past the end of the stream throws <see cref="HeyexFormatException"/>.
        /// </summary>
        public static byte[] ReadPayload(Stream stream, CmDbFile file, CmDbEntry entry)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (file == null) throw new ArgumentNullException("file");
            if (entry == null) throw new ArgumentNullException("entry");

            long chunkStart = file.Origin + entry.Start;
            if (entry.Size < 0L || entry.Size > int.MaxValue)
            {
                throw HeyexFormatException.ForChunk(
                    entry.Type,
                    entry.Start,
                    "payload size " + entry.Size + " is out of range");
            }
            long chunkEnd = chunkStart + DataChunkHeaderSize + entry.Size;
            if (chunkStart < 0 || chunkEnd > stream.Length)
            {
                throw HeyexFormatException.ForChunk(
                    entry.Type,
                    entry.Start,
                    "payload of " + entry.Size + " bytes runs past the end of the stream "
                    + "(length " + stream.Length + ", truncated file)");
            }

            stream.Seek(chunkStart, SeekOrigin.Begin);
            byte[] header = new byte[12];
            ReadExact(stream, header, entry.Type, entry.Start);
            string magic = NulTrimmed(header, 0, 12);
            if (magic != DataMagic)
            {
                throw HeyexFormatException.ForChunk(
                    entry.Type,
                    entry.Start,
                    "bad data-chunk magic '" + Printable(magic) + "' (expected MDbData)");
            }

            stream.Seek(chunkStart + DataChunkHeaderSize, SeekOrigin.Begin);
            byte[] payload = new byte[(int)entry.Size];
            ReadExact(stream, payload, entry.Type, entry.Start);
            return payload;
        }

        /// <summary>Reads one entry's payload from an in-memory volume image.</summary>
        public static byte[] ReadPayload(byte[] bytes, CmDbFile file, CmDbEntry entry)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            using (MemoryStream ms = new MemoryStream(bytes, false))
            {
                return ReadPayload(ms, file, entry);
            }
        }

        /// <summary>
        /// Convenience enumeration over a whole volume: reads the directory
        /// and yields each entry with its payload. The stream is not closed.
        /// </summary>
        public static IEnumerable<KeyValuePair<CmDbEntry, byte[]>> ReadAll(Stream stream)
        {
            CmDbFile file = Read(stream);
            foreach (CmDbEntry entry in file.Entries)
            {
                yield return new KeyValuePair<CmDbEntry, byte[]>(entry, ReadPayload(stream, file, entry));
            }
        }

        private static void ReadHeader(BinaryReader reader, CmDbFile file)
        {
            Stream stream = reader.BaseStream;
            long origin = file.Origin;

            // Skip the optional 64-byte E2EMultipleVolumeFile prefix in front
            // of the container.
            byte[] head = new byte[E2EPrefix.Length];
            int got = stream.Read(head, 0, head.Length);
            if (got == head.Length && Encoding.ASCII.GetString(head) == E2EPrefix)
            {
                file.HasE2EPrefix = true;
                file.HeaderOffset = E2EPrefixSkip;
            }

            long headerBase = origin + file.HeaderOffset;
            if (headerBase + FileHeaderSize + MainDirectoryHeaderSize > stream.Length)
            {
                throw new HeyexFormatException(
                    "header at offset " + file.HeaderOffset + ": only "
                    + Math.Max(0L, stream.Length - headerBase) + " of "
                    + (FileHeaderSize + MainDirectoryHeaderSize) + " bytes available (truncated file)");
            }

            stream.Seek(headerBase, SeekOrigin.Begin);
            byte[] fileHeader = reader.ReadBytes(FileHeaderSize);
            file.Magic = NulTrimmed(fileHeader, 0, 12);
            if (file.Magic != Magic)
            {
                throw new HeyexFormatException(
                    "header at offset " + file.HeaderOffset + ": bad magic '"
                    + Printable(file.Magic) + "' (expected " + Magic + ")");
            }
            file.Version = BitConverter.ToUInt32(fileHeader, 12);

            ushort[] versionIds = new ushort[9];
            for (int i = 0; i < 9; i++)
            {
                versionIds[i] = BitConverter.ToUInt16(fileHeader, 16 + i * 2);
            }
            file.HeaderIds = versionIds;

            byte[] mainHeader = reader.ReadBytes(MainDirectoryHeaderSize);
            file.MainDirectoryMagic = NulTrimmed(mainHeader, 0, 12);
            if (file.MainDirectoryMagic != MainDirectoryMagic)
            {
                throw new HeyexFormatException(
                    "main directory at offset " + (file.HeaderOffset + FileHeaderSize) + ": bad magic '"
                    + Printable(file.MainDirectoryMagic) + "' (expected " + MainDirectoryMagic + ")");
            }
            file.MainDirectoryVersion = BitConverter.ToUInt32(mainHeader, 12);
            file.DeclaredEntryCount = BitConverter.ToUInt32(mainHeader, 36);
            file.FirstDirectoryOffset = BitConverter.ToUInt32(mainHeader, 40);
        }

        private static List<CmDbEntry> WalkDirectory(BinaryReader reader, CmDbFile file)
        {
            Stream stream = reader.BaseStream;
            List<CmDbEntry> entries = new List<CmDbEntry>();
            HashSet<long> visited = new HashSet<long>();
            long next = file.FirstDirectoryOffset;
            int chunks = 0;
            while (next != 0L && visited.Add(next))
            {
                long chunkBase = file.Origin + next;
                if (chunkBase + DirectoryChunkHeaderSize > stream.Length)
                {
                    throw new HeyexFormatException(
                        "directory chunk at offset " + next + ": header runs past the end of the stream "
                        + "(length " + stream.Length + ", truncated file)");
                }
                stream.Seek(chunkBase, SeekOrigin.Begin);
                byte[] chunkHeader = reader.ReadBytes(DirectoryChunkHeaderSize);
                string chunkMagic = NulTrimmed(chunkHeader, 0, 12);
                if (chunkMagic != DirectoryMagic)
                {
                    throw new HeyexFormatException(
                        "directory chunk at offset " + next + ": bad magic '"
                        + Printable(chunkMagic) + "' (expected " + DirectoryMagic + ")");
                }
                uint count = BitConverter.ToUInt32(chunkHeader, 36);
                uint nextChunk = BitConverter.ToUInt32(chunkHeader, 44);

                long entryBytes = (long)count * EntrySize;
                if (chunkBase + DirectoryChunkHeaderSize + entryBytes > stream.Length)
                {
                    throw new HeyexFormatException(
                        "directory chunk at offset " + next + ": " + count + " entries ("
                        + entryBytes + " bytes) run past the end of the stream "
                        + "(length " + stream.Length + ", truncated file)");
                }

                byte[] data = reader.ReadBytes((int)entryBytes);
                for (int i = 0; i < count; i++)
                {
                    int off = i * EntrySize;
                    CmDbEntry entry = new CmDbEntry();
                    entry.Position = BitConverter.ToUInt32(data, off + 0);
                    entry.Start = BitConverter.ToUInt32(data, off + 4);
                    entry.Size = BitConverter.ToUInt32(data, off + 8);
                    entry.Patient = BitConverter.ToInt32(data, off + 16);
                    entry.Study = BitConverter.ToInt32(data, off + 20);
                    entry.Series = BitConverter.ToInt32(data, off + 24);
                    entry.Slice = BitConverter.ToInt32(data, off + 28);
                    entry.Ind = BitConverter.ToUInt16(data, off + 32);
                    entry.Unknown1 = BitConverter.ToUInt16(data, off + 34);
                    entry.Type = BitConverter.ToUInt32(data, off + 36);
                    entry.Unknown2 = BitConverter.ToUInt32(data, off + 40);
                    // Only entries whose data starts after their position are
                    // exposed; the others have nothing to hand out.
                    if (entry.Start > entry.Position)
                    {
                        entries.Add(entry);
                    }
                }

                chunks++;
                next = nextChunk;
            }
            file.DirectoryChunkCount = chunks;
            return entries;
        }

        /// <summary>Reads exactly <paramref name="buffer"/>.Length bytes.</summary>
        private static void ReadExact(Stream stream, byte[] buffer, uint type, long offset)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    throw HeyexFormatException.ForChunk(
                        type,
                        offset,
                        "stream ended after " + read + " of " + buffer.Length + " bytes (truncated file)");
                }
                read += n;
            }
        }

        internal static string NulTrimmed(byte[] raw, int offset, int length)
        {
            int textual = offset;
            int end = Math.Min(raw.Length, offset + length);
            while (textual < end && raw[textual] != 0x00)
            {
                textual++;
            }
            return Encoding.ASCII.GetString(raw, offset, textual - offset);
        }

        internal static string Printable(string value)
        {
            if (value == null) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c >= ' ' && c < 0x7f ? c : '?');
            }
            return sb.ToString();
        }
    }
}
