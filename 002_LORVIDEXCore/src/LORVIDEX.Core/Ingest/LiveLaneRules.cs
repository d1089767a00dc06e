using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Rules for the plugin's own historical work: eligibility, claim identity, and pauses.
    /// </summary>
    public static class LiveLaneRules
    {
        /// <summary>A live study must hold the lane or watch for this long before historical work
        /// may resume.</summary>
        public static readonly TimeSpan MaxHistoryPause=TimeSpan.FromMinutes(10);

        /// <summary>A pending same-day work folder must hold still this long before it may hold
        /// the lane.</summary>
        public static readonly TimeSpan TodayWorkFreshFor=TimeSpan.FromMinutes(10);
        static readonly HashSet<string> LaneFileTypes=new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            ".dcm",".jpg",".jpeg",".png",".bmp",".pdf",".tif",".tiff"
        };

        /// <summary>Device tags of captures that already arrive as a pair, so rendering them for
        /// the historical lane is never the copy that should be displayed.</summary>
        static readonly string[] PairMarkers=new[]{ "_-ISERIES-_", "_-OPTOPOL-_", "_-CANON-_" };

        public static bool IsLaneFileType(string fileTypeWithDot)
        {
            return !string.IsNullOrWhiteSpace(fileTypeWithDot) && LaneFileTypes.Contains(fileTypeWithDot.Trim());
        }

        /// <summary>
        /// True when a pair was already written for this capture, so rendering the image file
        /// again would only duplicate what is on the drive.
        /// </summary>
        public static bool IsPairedName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return false;
            foreach (string marker in PairMarkers)
                if (displayName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return SolosLensmeterExport.IsSolosExportName(displayName);
        }
        public static bool IsEligible(string displayName,string fileTypeWithDot)
        {
            return IsLaneFileType(fileTypeWithDot)
                && !string.IsNullOrWhiteSpace(displayName)
                && !IsPairedName(displayName);
        }

        /// <summary>
        /// Trimmed uppercase identity for patient/study/series claims.
        /// </summary>
        public static string ClaimKey(string displayName)
        {
            return string.IsNullOrEmpty(displayName) ? string.Empty : displayName.Trim().ToUpperInvariant();
        }
    }
}
