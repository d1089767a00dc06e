using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>Closed result for the Vantage patient database resolver.
    /// An unresolved result parks the photo rather than sorting it by a
    /// guess.</summary>
    public abstract class VantageIdentityResult
    {
        public abstract bool IsResolved { get; }

        /// <summary>The extracted data for the pipeline, or null when there is none.</summary>
        public abstract Dictionary<string, string> ToExtractedData();

        /// <summary>Copy the extracted data with the reserved "emrid" source
        /// identifier blanked. The caller's dictionary is left unchanged.</summary>
        public static Dictionary<string, string> PrepareHandoffData(Dictionary<string, string> extractedData)
        {
            if (extractedData == null) return null;

            var result = new Dictionary<string, string>(extractedData, StringComparer.Ordinal);
            if (result.ContainsKey("emrid")) result["emrid"] = string.Empty;
            return result;
        }

        /// <summary>Minimal unsorted stub. Best effort recovers the session
        /// date from the filename, so unsorted/ sorts by capture date.</summary>
        public static Dictionary<string, string> BuildParkedExtractedData(string sourceFileName)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            result["device"] = "Optos";
            VantageParsedName parsed;
            if (VantageFileNames.TryParseSecondary(sourceFileName, out parsed))
            {
                result["capturedate"] = IngestDateParsing.ConvertDateTimeToMillis(parsed.SessionDateTime)
                    .ToString(CultureInfo.InvariantCulture);
            }
            return result;
        }
    }

    /// <summary>Unresolved identity result carrying the reason it was parked.</summary>
    public sealed class VantageParkedIdentity : VantageIdentityResult
    {
        internal VantageParkedIdentity(VantageParkReason reason, int matchCount, string inconsistencyDetail)
        {
            Reason = reason;
            MatchCount = matchCount;
            InconsistencyDetail = inconsistencyDetail;
        }

        public override bool IsResolved { get { return false; } }

        public VantageParkReason Reason { get; }

        /// <summary>The candidate count for MultipleMatches.</summary>
        public int MatchCount { get; }

        /// <summary>The unverifiable link for InconsistentDatabase.</summary>
        public string InconsistencyDetail { get; }

        /// <summary>The reason, with the candidate count or the unverifiable
        /// link appended.</summary>
        public string ReasonDetail
        {
            get
            {
                if (Reason == VantageParkReason.MultipleMatches)
                {
                    return "MultipleMatches(" + MatchCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                }
                if (Reason == VantageParkReason.InconsistentDatabase)
                {
                    return "InconsistentDatabase(" + InconsistencyDetail + ")";
                }
                return Reason.ToString();
            }
        }

        public override Dictionary<string, string> ToExtractedData()
        {
            return null;
        }
    }
}
