/*
 * Holds plain result records for browsing, per-study imports and import totals, plus a catch-up
 * progress record whose computed properties turn its counters into a completion fraction, a
 * throughput rate and an estimated time left. The rate counts only rows checked since
 * CheckedAtStart, so it covers the current run alone.
 */
using BitMiracle.LibTiff.Classic;
using CSJ2K.j2k.decoder;
using CSJ2K.j2k.image;
using CSJ2K.j2k.image.input;
using CSJ2K.j2k.util;
using LORVIDEX.Core.OptosAdvance;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        private struct MissingRowMark
        {
            public long FirstMissingUtcTicks;
            public long LastProbeUtcTicks;
        }
    }

    public sealed class OptosAdvanceBrowseResult
    {
        public bool Ok;
        public string FailureSentence;
        public OptosAdvanceBrowsePage Page;
        public string IndexTarget;
    }

    public sealed partial class OptosAdvanceImportOutcome
    {
        public int StudyDbId;
        public string VisitKey;
        public OptosAdvanceImportResult Result;
        public int Copied;
        public int Photos;
        public string Detail;
    }

    public sealed partial class OptosAdvanceImportSummary
    {
        public bool Ok;
        public string FailureSentence;
        public int Imported;
        public int AlreadyImported;
        public int Skipped;
        public int Failed;
        public int NotOnThisPc;
    }

    public sealed class OptosAdvanceCatchUpProgress
    {
        public string WindowKey;
        public long Total;
        public long Checked;
        public long Copied;
        public long AlreadyIn;
        public long NotOnThisPc;
        public bool Done;
        public long StartedUtcTicks;
        public long LastProgressUtcTicks;
        /// <summary>
        /// Baseline subtracted from Checked so rows counted before this run don't inflate
        /// RatePerSecond.
        /// </summary>
        public long CheckedAtStart;

        public double Fraction
        {
            // Clamped to 1 if Checked overshoots Total; e.g. 30 of 120 gives 0.25. With no Total
            // it reports 1 only once Done.
            get { return Total > 0 ? Math.Min(1.0, (double)Checked / Total) : (Done ? 1.0 : 0.0); }
        }

        public double RatePerSecond
        {
            get
            {
                // Ticks are 100 ns each, so dividing by 10,000,000 yields seconds.
                double elapsed = (LastProgressUtcTicks - StartedUtcTicks) / 10000000.0;
                long done = Checked - CheckedAtStart;
                // Stays 0 until at least 60 seconds have elapsed and new rows were checked; e.g.
                // 600 rows over 120 s gives 5 per second.
                return elapsed >= 60 && done > 0 ? done / elapsed : 0.0;
            }
        }

        public TimeSpan? Remaining
        {
            get
            {
                double rate = RatePerSecond;
                // Null while Done, while the rate is still 0, or when nothing is left; e.g. 300
                // rows left at 5 per second gives 60 seconds.
                return Done || rate <= 0 || Total <= Checked ? null : TimeSpan.FromSeconds((Total - Checked) / rate);
            }
        }
    }
}
