/*
 * Holds tunable settings for the Cirrus discovery scheduler as mutable auto-properties, each
 * preset so a new instance is usable unchanged. The class neither validates values nor ties one
 * setting to another, so any property may be overwritten independently after construction. Most
 * entries are integer limits or TimeSpan intervals; a few are flags, a text value, a factory
 * delegate and nested read options.
 */
using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Configuration for the Cirrus discovery scheduler.
    /// </summary>
    public sealed class CirrusDiscoveryOptions
    {
        /// <summary>Per-tick wall budget for listing and header work.</summary>
        public TimeSpan TickTimeBudget { get; set; } = TimeSpan.FromSeconds(1);
        public int MaxHeaderReadsPerTick { get; set; } = 200;
        /// <summary>Per-tick wall budget for header work.</summary>
        public TimeSpan HeaderTimeBudget { get; set; } = TimeSpan.FromMilliseconds(500);
        public int MaxFirstListingsPerTick { get; set; } = 4;
        public int MaxCheapListingsPerTick { get; set; } = 2000;

        public TimeSpan FullRelistPeriod { get; set; } = TimeSpan.FromMinutes(10);
        public int MaxSafetyRelistsPerTick { get; set; } = 2;

        public TimeSpan NewestBucketRelistPeriod { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Unlike TrustCountOnlyCloudMatch, this flag starts true.
        /// </summary>
        public bool RelistAllOnNewFile { get; set; } = true;
        public int MaxBurstRelistsPerTick { get; set; } = 2;

        public TimeSpan BurstRelistGap { get; set; } = TimeSpan.FromSeconds(30);

        public int MaxBucketStampsPerTick { get; set; } = 4;

        public TimeSpan LookupTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan ListingTimeout { get; set; } = TimeSpan.FromSeconds(120);

        public int ListingFilesPerTimeout { get; set; } = 2000;
        /// <summary>
        /// The 30-minute default is fifteen times ListingTimeout's 120-second default.
        /// </summary>
        public TimeSpan MaxListingTimeout { get; set; } = TimeSpan.FromMinutes(30);

        public TimeSpan BucketRetryBase { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// With the defaults, this maximum is twenty times BucketRetryBase (10 min against 30 s).
        /// </summary>
        public TimeSpan BucketRetryMax { get; set; } = TimeSpan.FromMinutes(10);

        public TimeSpan InlineListingWaitPerTick { get; set; } = TimeSpan.FromSeconds(10);

        public TimeSpan HistoryIgnoresFailingBucketAfter { get; set; } = TimeSpan.FromMinutes(30);

        public TimeSpan ParkedRetryInterval { get; set; } = TimeSpan.FromHours(24);

        public TimeSpan MaxLiveCatchUp { get; set; } = TimeSpan.FromDays(14);
        public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(120);
        public TimeSpan CloudTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public int MaxLivePerTick { get; set; } = 8;

        /// <summary>
        /// Held as free text rather than a TimeSpan or enum, so this class accepts any string,
        /// including the default "today".
        /// </summary>
        public string LiveWindow { get; set; } = "today";
        public int MaxHistoryPerTick { get; set; } = 1;
        public int MaxWaitingInSaveLane { get; set; } = 3;

        public TimeSpan LiveQuiet { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan HistoryMaxStarvation { get; set; } = TimeSpan.FromMinutes(5);
        public int MaxStatsPerTick { get; set; } = 64;
        public int MaxWalkSkipsPerTick { get; set; } = 20000;
        public int MaxHistoryCloudChecksPerTick { get; set; } = 4;
        public int MaxFollowUpsPerTick { get; set; } = 4;
        public int MaxHistoryPreparesPerTick { get; set; } = 8;
        public TimeSpan HistoryHeadWait { get; set; } = TimeSpan.FromMinutes(1);
        /// <summary>
        /// The initializer reads CirrusSettlePolicy.DefaultAnalysisWait when each instance is
        /// constructed, so an instance keeps the value it saw at that moment.
        /// </summary>
        public TimeSpan AnalysisWait { get; set; } = CirrusSettlePolicy.DefaultAnalysisWait;
        public TimeSpan OrphanAnalysisWait { get; set; } = TimeSpan.FromMinutes(30);
        public TimeSpan InFlightTimeout { get; set; } = TimeSpan.FromMinutes(30);

        public TimeSpan HoldLookAgain { get; set; } = TimeSpan.FromSeconds(10);

        public TimeSpan MissingFileRecheckAfter { get; set; } = TimeSpan.FromMinutes(2);

        public TimeSpan CloudUnknownLookAgain { get; set; } = TimeSpan.FromMinutes(1);

        public TimeSpan LiveBusyHoldLimit { get; set; } = TimeSpan.FromMinutes(2);
        public int MaxProbesPerTick { get; set; } = 4;
        /// <summary>
        /// Shares the 20000 default with LedgerCompactFloor below.
        /// </summary>
        public int CatalogCompactFloor { get; set; } = 20000;
        public int LedgerCompactFloor { get; set; } = 20000;
        public TimeSpan RecountInterval { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan ClockJumpTolerance { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>Optional output SeriesInstanceUID factory; when null
        /// the default is used.</summary>
        public Func<CirrusOutputSeed, string> OutputSeriesUid { get; set; }

        /// <summary>
        /// Has no initializer, so it starts false.
        /// </summary>
        public bool TrustCountOnlyCloudMatch { get; set; }

        /// <summary>
        /// Has no initializer, so it holds its type's default value until a caller assigns it.
        /// </summary>
        public CirrusReadOptions ReadOptions { get; set; }
    }
}
