using System;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// What the last folder-size count found: bytes, files, when it finished, how long it took, and the scope it
    /// counted. Stored as one setting so the panel can replay the last sum instead of re-walking the folder.
    /// </summary>
    public sealed class StoreSizeCount
    {
        const string Version = "v1";

        public StoreSizeCount(string scopeKey, long bytes, long files, long completedUtcTicks, long durationMs, string mode)
        {
            ScopeKey = scopeKey ?? string.Empty;
            Bytes = bytes;
            Files = files;
            CompletedUtcTicks = completedUtcTicks;
            DurationMs = durationMs;
            Mode = string.IsNullOrEmpty(mode) ? "unknown" : mode;
        }

        /// <summary>Root paths, pattern, and depth. A different key invalidates the count, however fresh it is.</summary>
        public string ScopeKey { get; }
        public long Bytes { get; }
        public long Files { get; }
        public long CompletedUtcTicks { get; }
        /// <summary>Walk duration in milliseconds, so the panel can say what the count cost.</summary>
        public long DurationMs { get; }
        /// <summary>How the count was made; "unknown" when not given.</summary>
        public string Mode { get; }

        public string ToSetting()
        {
            return string.Join("|", new[]
            {
                Version,
                Bytes.ToString(CultureInfo.InvariantCulture),
                Files.ToString(CultureInfo.InvariantCulture),
                CompletedUtcTicks.ToString(CultureInfo.InvariantCulture),
                DurationMs.ToString(CultureInfo.InvariantCulture),
                Mode.Replace("|", "/"),
                ScopeKey // last, so any stray delimiter in a path lands here
            });
        }

        public static bool TryParse(string setting, out StoreSizeCount count)
        {
            count = null;
            if (string.IsNullOrEmpty(setting)) return false;
            var fields = setting.Split(new[] { '|' }, 7);
            if (fields.Length != 7 || !string.Equals(fields[0], Version, StringComparison.Ordinal)) return false;
            long bytes, files, ticks, ms;
            if (!Long(fields[1], out bytes) || !Long(fields[2], out files) || !Long(fields[3], out ticks) || !Long(fields[4], out ms)) return false;
            if (bytes < 0 || files < 0 || ticks <= 0 || ms < 0) return false;
            count = new StoreSizeCount(fields[6], bytes, files, ticks, ms, fields[5]);
            return true;
        }

        static bool Long(string s, out long value)
        {
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>The pure rules that decide when the tally is counted and whether a stored count may be shown.</summary>
    public static class StoreSizeRules
    {
        /// <summary>How often the tally walks the folder again, with the scope unchanged.</summary>
        public static readonly TimeSpan CountEvery = TimeSpan.FromHours(24);

        /// <summary>After that much time a stored count stops being shown even with settings unchanged.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(3);

        /// <summary>After a failed or cancelled scan, do not retry for this long.</summary>
        public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);

        /// <summary>
        /// Scope identity from effective settings: the sorted distinct resolved roots, the pattern trimmed and lower
        /// cased, and the depth.
        /// </summary>
        public static string ScopeKeyOf(System.Collections.Generic.IEnumerable<string> rootPaths, string pattern, bool deep)
        {
            var roots = (rootPaths ?? System.Linq.Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().TrimEnd('\\', '/').ToLowerInvariant())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.Ordinal) // lower casing makes spellings that differ only in case one
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToArray();
            return (deep ? "deep" : "shallow") + "|" + (pattern ?? string.Empty).Trim().ToLowerInvariant() + "|" + string.Join(";", roots);
        }

        /// <summary>
        /// Count when no failure backoff is running and either there is no count for this scope or a day has passed
        /// since the last one.
        /// </summary>
        public static bool IsDue(StoreSizeCount last, string scopeKey, long lastFailureUtcTicks, long nowUtcTicks)
        {
            // Failure backoff comes first: a changed scope cannot reopen the walk inside the backoff window.
            if (lastFailureUtcTicks > 0 && nowUtcTicks - lastFailureUtcTicks < RetryAfterFailure.Ticks) return false;
            if (last == null || !string.Equals(last.ScopeKey, scopeKey ?? string.Empty, StringComparison.Ordinal)) return true;
            return nowUtcTicks - last.CompletedUtcTicks >= CountEvery.Ticks;
        }

        /// <summary>
        /// The stored byte count when it is for this exact scope, fresh, and no smaller than the bytes already in the
        /// store. Otherwise -1, and the panel keeps whatever it is already showing rather than showing a stale or
        /// impossible number.
        /// </summary>
        public static long HereBytes(StoreSizeCount last, string scopeKey, long nowUtcTicks, long inUnifiedBytes)
        {
            if (last == null || !string.Equals(last.ScopeKey, scopeKey ?? string.Empty, StringComparison.Ordinal)) return -1;
            if (nowUtcTicks - last.CompletedUtcTicks > (long)MaxAge.TotalMilliseconds * TimeSpan.TicksPerMillisecond) return -1;
            if (inUnifiedBytes > last.Bytes) return -1;
            return last.Bytes;
        }

        /// <summary>
        /// File-name filter. An empty pattern keeps every file; otherwise the name must match one of the
        /// semicolon-delimited patterns — `?` one character, `*` any run — case-insensitively and with the whole
        /// name matched, so `*.j2k` never also matches `.j2kx`. An empty file name never matches.
        /// </summary>
        public static bool NameMatches(string pattern, string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            if (string.IsNullOrWhiteSpace(pattern)) return true;
            var patterns = (pattern ?? string.Empty).Split(new[] { ';' });
            foreach (var pat in patterns)
            {
                var p = pat.Trim();
                if (p.Length == 0) continue;
                if (Wildcard(p, 0, fileName, 0)) return true;
            }
            return false;
        }

        /// <summary>`*` runs, `?` single characters, whole name must match, case-insensitive per character.</summary>
        static bool Wildcard(string p, int pi, string s, int si)
        {
            while (pi < p.Length)
            {
                var pc = p[pi];
                if (pc == '*')
                {
                    while (pi < p.Length && p[pi] == '*') pi++;
                    if (pi == p.Length) return true;
                    for (int k = si; k <= s.Length; k++) if (Wildcard(p, pi, s, k)) return true;
                    return false;
                }
                if (si >= s.Length) return false;
                if (pc != '?' && char.ToUpperInvariant(pc) != char.ToUpperInvariant(s[si])) return false;
                pi++;
                si++;
            }
            return si == s.Length;
        }
    }
}
