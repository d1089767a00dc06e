using System;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One entry of a pool folder listing (TB-ING.11): the entry's name and its own last-write
    /// stamp (UTC ticks). LORVIDEX.Core, no Windows dependency.
    /// </summary>
    public struct HeyexDirectListEntry
    {
        public HeyexDirectListEntry(string name, long stamp)
        {
            Name = name;
            Stamp = stamp;
        }

        /// <summary>The entry's name (one path segment, no separators).</summary>
        public string Name { get; }

        /// <summary>The entry's last-write stamp as .NET UTC ticks; 0 when the listing named none.</summary>
        public long Stamp { get; }
    }

    /// <summary>
    /// The facts of one native enumeration step (TB-ING.11), LORVIDEX.Core so the rules that turn them
    /// into conclusions are testable without the kernel: decoding of a raw <c>WIN32_FIND_DATAW</c>
    /// entry (attributes, last write, name), ordering of id folder names, and the rest to spend after
    /// a failed lookup.
    /// </summary>
    public static partial class HeyexPoolDirectListPolicy
    {
        /// <summary>sizeof(WIN32_FIND_DATAW): 44 header bytes + 260 UTF-16 name + 14 UTF-16 short name = 592.</summary>
        public const int FindDataSize = 592;

        /// <summary>dwFileAttributes, at offset 0.</summary>
        private const int AttributesOffset = 0;

        /// <summary>ftLastWriteTime (the third FILETIME), at offset 20.</summary>
        private const int LastWriteOffset = 20;

        /// <summary>cFileName, at offset 44.</summary>
        private const int NameOffset = 44;

        /// <summary>cFileName is MAX_PATH wide characters, NUL-terminated; 260 of them after offset 44.</summary>
        private const int NameMaxChars = 260;

        /// <summary>FILE_ATTRIBUTE_DIRECTORY.</summary>
        public const uint AttributeDirectory = 0x10;

        /// <summary>FILE_ATTRIBUTE_HIDDEN.</summary>
        public const uint AttributeHidden = 0x2;

        /// <summary>ERROR_NO_MORE_FILES: the listing ended.</summary>
        public const int ErrorNoMoreFiles = 18;

        /// <summary>
        /// A folder torn down under the walk. Transient, so it is retried on the refusal timer.
        /// </summary>
        public const int ErrorAbandoned = -5;

        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Decode one <c>WIN32_FIND_DATAW</c> as the listing delivers it.
        /// </summary>
        /// <returns>
        /// False on a buffer that is too small to hold a file name, or on a name that is empty; those are
        /// not refusals and are skipped by the caller.
        /// </returns>
        public static bool TryDecode(byte[] findData, out string name, out bool directory, out long stampUtcTicks)
        {
            name = null;
            directory = false;
            stampUtcTicks = 0;
            if (findData == null || findData.Length < FindDataSize) return false;

            uint attributes = BitConverter.ToUInt32(findData, AttributesOffset);
            long fileTime = BitConverter.ToInt64(findData, LastWriteOffset);

            int units = 0;
            while (units < NameMaxChars)
            {
                int at = NameOffset + units * 2;
                if (findData[at] == 0 && findData[at + 1] == 0) break;
                units++;
            }
            if (units == 0) return false;

            name = Encoding.Unicode.GetString(findData, NameOffset, units * 2);
            directory = (attributes & AttributeDirectory) != 0;
            stampUtcTicks = StampOf(fileTime);
            return true;
        }

        /// <summary>
        /// A raw FILETIME as a UTC .NET DateTime tick count; zero on the zero FILETIME that marks an
        /// entry that carried none. Tick-compatible with File.GetLastWriteTimeUtc.
        /// </summary>
        /// <remarks>
        /// A value outside the representable range costs this one entry its stamp instead of
        /// unwinding the whole listing.
        /// </remarks>
        public static long StampOf(long fileTime)
        {
            if (fileTime <= 0) return 0;
            try
            {
                var utc = DateTime.FromFileTimeUtc(fileTime);
                return utc.Ticks;
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0;
            }
        }

        /// <summary>True when the buffer says the entry is hidden.</summary>
        public static bool IsHidden(byte[] findData)
        {
            if (findData == null || findData.Length < FindDataSize) return false;
            return (BitConverter.ToUInt32(findData, AttributesOffset) & AttributeHidden) != 0;
        }

        /// <summary>
        /// Numeric ordering for our structural id folders (TB-ING.12): 2 before 10 where ordinal
        /// string sorts put 10 first. Only decimal folders compare numerically; anything else runs
        /// ordinal after the numbers, and of two spellings of the same value the longer comes first.
        /// </summary>
        public static int CompareIdNames(string a, string b)
        {
            bool aNumeric = IsAllDigits(a);
            bool bNumeric = IsAllDigits(b);
            if (aNumeric != bNumeric) return aNumeric ? -1 : 1;
            if (!aNumeric) return string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);

            // Strip leading zeros for value comparison; fewer significant digits is smaller.
            int zeroesA = 0;
            while (zeroesA < a.Length - 1 && a[zeroesA] == '0') zeroesA++;
            int zeroesB = 0;
            while (zeroesB < b.Length - 1 && b[zeroesB] == '0') zeroesB++;
            int lenA = a.Length - zeroesA;
            int lenB = b.Length - zeroesB;
            if (lenA != lenB) return lenA < lenB ? -1 : 1;
            int cmp = string.CompareOrdinal(a, zeroesA, b, zeroesB, lenA);
            if (cmp != 0) return cmp < 0 ? -1 : 1;

            // Equal values (007 vs 7): longer spelling first.
            if (a.Length != b.Length) return a.Length < b.Length ? 1 : -1;
            return 0;
        }

        private static bool IsAllDigits(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (char c in name)
            {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// True for a directory entry that is a real child folder (not "." or "..").
        /// </summary>
        public static bool IsChildFolder(string name, bool directory)
        {
            return directory && !string.IsNullOrEmpty(name) && name != "." && name != "..";
        }

        /// <summary>
        /// True when an error is real absence: the file or path was not found.
        /// </summary>
        public static bool IsGone(int error)
        {
            return error == HeyexPoolDirectStatPolicy.ErrorFileNotFound || error == HeyexPoolDirectStatPolicy.ErrorPathNotFound;
        }

        /// <summary>
        /// True for ERROR_ACCESS_DENIED on one of the service's own session listings, a relative path
        /// with a backslash in it: a self-collision with the writer rather than a foreign refusal.
        /// </summary>
        public static bool IsOwnRefusal(int error, string relativeFolder)
        {
            if (error != HeyexPoolDirectStatPolicy.ErrorAccessDenied) return false;
            return !string.IsNullOrEmpty(relativeFolder) && relativeFolder.IndexOf('\\') >= 0;
        }

        /// <summary>
        /// How a lookup's failure is spent (TB-ING.15): success or absence costs nothing; access
        /// denied, an unavailable route and <see cref="ErrorAbandoned"/> (TB-ING.18) wait
        /// <see cref="HeyexPoolDirectStatPolicy.RetryAfterRefusal"/>; everything else the standard rest.
        /// </summary>
        public static TimeSpan RestAfter(int error)
        {
            if (error == 0 || IsGone(error)) return TimeSpan.Zero;
            if (error == HeyexPoolDirectStatPolicy.ErrorAccessDenied || error == HeyexPoolDirectStatPolicy.ErrorRouteUnavailable || error == ErrorAbandoned)
                return HeyexPoolDirectStatPolicy.RetryAfterRefusal;
            return HeyexPoolDirectStatPolicy.AbortRest;
        }
    }
}
