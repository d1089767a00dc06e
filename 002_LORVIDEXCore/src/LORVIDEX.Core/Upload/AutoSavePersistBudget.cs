using System.Collections.Generic;

namespace LORVIDEX.Core.Upload
{
    /// <summary>Stage keys of the auto-save persist timing budget.</summary>
    public static class AutoSavePersistBudget
    {
        public const string TotalKey = "asPersistMs";

        /// <summary>
        /// Portion of <see cref="TotalKey"/> not covered by the named steps.
        /// </summary>
        public const string UnnamedKey = "asPersistUnnamedMs";

        public const string UpPreflightMs = "upPreflightMs";
        public const string UpUrlsMs = "upUrlsMs";
        public const string UpPrepMs = "upPrepMs";
        public const string UpWaitMediaMs = "upWaitMediaMs";
        public const string UpBuildMs = "upBuildMs";
        public const string UpAllMs = "upAllMs";
        public const string PreInsertMs = "preInsertMs";
        public const string InsertApiMs = "insertApiMs";
        public const string InsertRetryMs = "insertRetryMs";
        public const string DicomMapMs = "dicomMapMs";
        public const string CommitReportMs = "commitReportMs";
        public const string ThumbApiMs = "thumbApiMs";
        public const string CleanupMs = "cleanupMs";
        public const string PersistConfirmMs = "persistConfirmMs";
        public const string UpHdMs = "upHdMs";
        public const string UpPngMs = "upPngMs";
        public const string UpThumbMs = "upThumbMs";
        public const string HdBytes = "hdBytes";
        public const string PngBytes = "pngBytes";
        public const string ThumbBytes = "thumbBytes";
        public const string InsertRetries = "insertRetries";

        /// <summary>
        /// The named steps whose sum is subtracted from <see cref="TotalKey"/>.
        /// </summary>
        public static readonly string[] NamedStepKeys = new[]
        {
            UpPreflightMs,
            UpUrlsMs,
            UpPrepMs,
            UpWaitMediaMs,
            UpBuildMs,
            UpAllMs,
            PreInsertMs,
            InsertApiMs,
            InsertRetryMs,
            DicomMapMs,
            CommitReportMs,
            ThumbApiMs,
            CleanupMs,
            PersistConfirmMs,
        };

        /// <summary>
        /// Total minus the named steps, never below zero. Returns false when the total is
        /// missing, so a missing total never turns into zero.
        /// </summary>
        public static bool TryComputeUnnamedMs(
            IDictionary<string, double> stages,
            out double unnamedMs)
        {
            unnamedMs = 0;
            double total;
            if (stages == null || !stages.TryGetValue(TotalKey, out total))
            {
                return false;
            }

            double named = 0;
            foreach (string key in NamedStepKeys)
            {
                double value;
                if (stages.TryGetValue(key, out value))
                {
                    named += value;
                }
            }

            unnamedMs = System.Math.Max(0, total - named);
            return true;
        }
    }
}
