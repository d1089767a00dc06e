using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>The photos to send in order, with the evaluation they came from.</summary>
    public sealed class EyeSuiteImagePlan
    {
        public EyeSuiteImagePlan(IReadOnlyList<EyeSuiteImageItem> pending, EyeSuiteImagePlanCounts counts,
                                 IReadOnlyList<EyeSuiteImageEvaluation> evaluated, bool ledgerMissing,
                                 EyeSuitePauseReason pauseReason)
        {
            Pending = pending;
            Counts = counts;
            Evaluated = evaluated;
            LedgerMissing = ledgerMissing;
            PauseReason = pauseReason;
        }

        public IReadOnlyList<EyeSuiteImageItem> Pending { get; }
        public EyeSuiteImagePlanCounts Counts { get; }
        public IReadOnlyList<EyeSuiteImageEvaluation> Evaluated { get; }
        public bool LedgerMissing { get; }
        public EyeSuitePauseReason PauseReason { get; }

        /// <summary>The photos of today still to go, in order.</summary>
        public IEnumerable<EyeSuiteImageItem> Today => Pending.Where(item => item.IsToday);

        /// <summary>The history photos still to go, in order.</summary>
        public IEnumerable<EyeSuiteImageItem> History => Pending.Where(item => !item.IsToday);

        /// <summary>No history photo is still to go or paused, and no file is missing for hours.</summary>
        public bool IsCaughtUp
        {
            get
            {
                return !LedgerMissing && Counts.HistoryPending == 0 && Counts.Paused == 0
                       && Counts.WaitingForPrintoutHistory == 0
                       && Counts.HeldFor(EyeSuiteImageHold.FileUnavailable) == 0;
            }
        }
    }

    /// <summary>One photo to send, under its ledger key.</summary>
    public sealed class EyeSuiteImageItem
    {
        public EyeSuiteImageItem(string key, EyeSuiteImageIdentity identity, bool isToday)
        {
            Key = key;
            Identity = identity;
            IsToday = isToday;
        }

        public string Key { get; }
        public EyeSuiteImageIdentity Identity { get; }
        public bool IsToday { get; }
        public EyeSuiteImageRecord Image => Identity.Image;

        /// <summary>
        /// The file name the photo is handed over under: its capture time, image key and eye, then
        /// <paramref name="marker"/> and, for a second copy, the first eight digits of <paramref name="sha256"/>;
        /// it keeps the photo's own extension.
        /// </summary>
        public string WorkingName(string databaseId, string marker, string sha256)
        {
            EyeSuiteImageRecord image = Image;
            string extension = (image.Extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
            string captured = (image.ImageTimestamp ?? image.ExamTimestamp ?? DateTime.MinValue)
                .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            string database = (databaseId ?? string.Empty).Length > 8 ? databaseId.Substring(0, 8) : databaseId ?? string.Empty;
            return "eyesuite-photo_" + captured + "_" + database + "_" + image.ImageKey.ToString(CultureInfo.InvariantCulture)
                + "_" + EyeSuiteImageKeys.EyeToken(image.Eye)
                + (string.IsNullOrEmpty(sha256) ? string.Empty : "_" + sha256.Substring(0, Math.Min(8, sha256.Length)).ToLowerInvariant())
                + (marker ?? string.Empty) + "." + (extension.Length == 0 ? "jpg" : extension);
        }
    }

    /// <summary>How the photos were decided, counted.</summary>
    public sealed class EyeSuiteImagePlanCounts
    {
        public static readonly EyeSuiteImagePlanCounts Empty = new EyeSuiteImagePlanCounts();

        public int Images { get; internal set; }
        public int Stills { get; internal set; }
        public int Videos { get; internal set; }
        public int Edited { get; internal set; }
        public int AlreadySent { get; internal set; }
        public int SentFromThisPc { get; internal set; }
        public int ChangedSinceSent { get; internal set; }
        public int Settling { get; internal set; }
        public int OutsideWindow { get; internal set; }
        public int TodayPending { get; internal set; }
        public int HistoryPending { get; internal set; }
        public int Paused { get; internal set; }
        public int WaitingForPrintoutHistory { get; internal set; }

        /// <summary>Pending photos whose file has a known problem right now.</summary>
        public int FileWaiting { get; internal set; }
        public int FileUnavailableNoChecksum { get; internal set; }
        public int SaveFailed { get; internal set; }
        public IReadOnlyDictionary<EyeSuiteImageHold, int> Held { get; internal set; } = new Dictionary<EyeSuiteImageHold, int>();
        public IReadOnlyDictionary<EyeSuiteImageFileProblem, int> FileProblems { get; internal set; } = new Dictionary<EyeSuiteImageFileProblem, int>();

        public int HeldBack => Held.Values.Sum();

        /// <summary>Not sent and not held: what goes by itself, now or later.</summary>
        public int Waiting => TodayPending + HistoryPending + Settling + Paused + WaitingForPrintoutHistory;

        public int HeldFor(EyeSuiteImageHold hold)
        {
            int count;
            return Held.TryGetValue(hold, out count) ? count : 0;
        }
    }
}
