using System;
using AlbeRo.Classes;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo
{
    public sealed partial class App
    {
        /// <summary>When the Optos Advance browse writes its rows' folder-scan answer into the day's cache.</summary>
        public static OptosAdvanceFolderScanCopySearch aOptosAdvanceLastFolderScanCopySearch
        {
            get
            {
                OptosAdvanceFolderScanCopySearch value;
                return Enum.TryParse(GetString("optosadvancefolderscancopysearch", string.Empty), true, out value)
                    ? value
                    : OptosAdvanceFolderScanCopySearch.PerItemFreeze;
            }
            set { SetSetting("optosadvancefolderscancopysearch", value.ToString()); }
        }

        /// <summary>Whether the Optos Advance catch-up counts a photo Optos Advance rejected as settled.</summary>
        public static bool aOptosAdvanceCountRejectedAsSettled { get { return GetBool("optosadvancecountredactionmahpy", false); } set { SetSetting("optosadvancecountredactionmahpy", value); } }

        /// <summary>The extension of the DICOM files the Optos Advance connector hands to the working folder.</summary>
        public static string aPingExtension { get { return ".dcm"; } }

        /// <summary>Sets whether the display copies a connector prepares are lossless (read by <see cref="LosslessDisplayCopyFor"/>).</summary>
        public static void SetLosslessDisplayCopyFor(string connector, bool lossless)
        {
            SetSetting("losslessdisplaycopy_" + (connector ?? string.Empty).ToLowerInvariant(), lossless);
        }

        /// <summary>The cloud side the Optos Advance catch-up asks about a study.</summary>
        public static OptosAdvanceCloudHost MainPageInstance { get; } = new OptosAdvanceCloudHost();
    }
}
