using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// Epoch and scope memory for a listed-record import. It persists under the importing PC's own setting
    /// keys. A started scope sets an epoch; when the same scope later settles, it records exactly one completion
    /// for that scope. A different scope replaces epoch and completion.
    ///
    /// IO belongs to the caller through the read and write delegates; this class owns the five related keys.
    /// </summary>
    public sealed class HistoryTransferTracker
    {
        public enum Step
        {
            None,
            Started,
            Completed
        }

        const string OffScope = "(off)";

        readonly string mPrefix;
        readonly Func<string, string> mRead;
        readonly Action<string, string> mWrite;

        bool mLoaded;
        string mScope;
        long mStartedUtcTicks;
        long mCompletedUtcTicks;
        long mCameAtStart;
        string mAdopted; // "midway", or null when the scope started with no earlier result

        public HistoryTransferTracker(string settingPrefix, Func<string, string> read, Action<string, string> write)
        {
            if (string.IsNullOrWhiteSpace(settingPrefix)) throw new ArgumentException("A setting prefix is required.", nameof(settingPrefix));
            mPrefix = settingPrefix.Trim();
            mRead = read ?? throw new ArgumentNullException(nameof(read));
            mWrite = write ?? throw new ArgumentNullException(nameof(write));
        }

        /// <summary>A stable key for one listed-record import identity. The window text leads it.</summary>
        public static string ScopeOf(string window, params string[] identity)
        {
            var joined = new StringBuilder();
            foreach (var item in identity ?? new string[0]) joined.Append((item ?? string.Empty).ToUpperInvariant()).Append('|');
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined.ToString()));
                return (window ?? string.Empty) + "|" + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>UTC ticks a tracked scope began, or 0 before one has.</summary>
        public long StartedUtcTicks { get { Load(); return mStartedUtcTicks; } }

        /// <summary>UTC ticks a tracked scope finished, or 0 while one is still running.</summary>
        public long CompletedUtcTicks { get { Load(); return mCompletedUtcTicks; } }

        /// <summary>What had already come when the scope started.</summary>
        public int CameAtStart { get { Load(); return (int)Math.Min(int.MaxValue, Math.Max(0L, mCameAtStart)); } }

        /// <summary>"midway" when the scope was adopted after prior work, otherwise empty.</summary>
        public string Adopted { get { Load(); return mAdopted ?? string.Empty; } }

        public bool IsRunning
        {
            get
            {
                Load();
                return mStartedUtcTicks != 0 && mCompletedUtcTicks == 0;
            }
        }

        /// <summary>True when a tick with these values would start a fresh scope rather than continuing this one.</summary>
        public bool WouldStart(string scope)
        {
            Load();
            return mStartedUtcTicks == 0 || !string.Equals(mScope, scope ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records one observation. A new scope starts an epoch; a first observation after prior work adopts the
        /// earliest known result as its epoch, otherwise the epoch is the current clock. A running scope completes
        /// once when <paramref name="settled"/> is true.
        /// </summary>
        public Step Observe(string scope, int came, long earliestLedgerUtcTicks, bool settled, long nowUtcTicks)
        {
            Load();
            scope = scope ?? string.Empty;
            if (mStartedUtcTicks == 0 || !string.Equals(mScope, scope, StringComparison.Ordinal))
            {
                var adopted = mStartedUtcTicks == 0 && (earliestLedgerUtcTicks > 0 || came > 0);
                var usePastEpoch = adopted && earliestLedgerUtcTicks > 0;
                var started = usePastEpoch ? earliestLedgerUtcTicks : nowUtcTicks;
                var cameAtStart = usePastEpoch ? 0 : Math.Max(0, came);
                var adoptedText = adopted ? "midway" : null;
                mWrite(mPrefix + "-scope", scope);
                mWrite(mPrefix + "-completed", null);
                mWrite(mPrefix + "-came-at-start", cameAtStart.ToString(CultureInfo.InvariantCulture));
                mWrite(mPrefix + "-adopted", adoptedText);
                mWrite(mPrefix + "-started", started.ToString(CultureInfo.InvariantCulture));
                mScope = scope;
                mStartedUtcTicks = started;
                mCompletedUtcTicks = 0;
                mCameAtStart = cameAtStart;
                mAdopted = adoptedText;
                return Step.Started;
            }
            if (mCompletedUtcTicks == 0 && settled)
            {
                mWrite(mPrefix + "-completed", nowUtcTicks.ToString(CultureInfo.InvariantCulture));
                mCompletedUtcTicks = nowUtcTicks;
                return Step.Completed;
            }
            return Step.None;
        }

        /// <summary>Marks an off scope only when none was ever started; an earlier scope is kept.</summary>
        public void NoteOff(long nowUtcTicks)
        {
            Load();
            if (mStartedUtcTicks != 0) return; // an earlier scope stays available
            mWrite(mPrefix + "-scope", OffScope);
            mWrite(mPrefix + "-completed", nowUtcTicks.ToString(CultureInfo.InvariantCulture));
            mWrite(mPrefix + "-started", nowUtcTicks.ToString(CultureInfo.InvariantCulture));
            mScope = OffScope;
            mStartedUtcTicks = nowUtcTicks;
            mCompletedUtcTicks = nowUtcTicks;
        }

        void Load()
        {
            if (mLoaded) return;
            mScope = mRead(mPrefix + "-scope");
            mStartedUtcTicks = ReadTicks(mPrefix + "-started");
            mCompletedUtcTicks = ReadTicks(mPrefix + "-completed");
            mCameAtStart = ReadTicks(mPrefix + "-came-at-start");
            mAdopted = mRead(mPrefix + "-adopted");
            mLoaded = true;
        }

        long ReadTicks(string key)
        {
            long value;
            return long.TryParse(mRead(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
