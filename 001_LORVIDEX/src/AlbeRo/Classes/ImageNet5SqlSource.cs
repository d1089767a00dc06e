/*
 * Holds the outcome of probing an ImageNet5 SQL source as plain data. Per-root status records can
 * be built only by code in this assembly, and their values are fixed once constructed. The probe
 * result is filled one property at a time by code in this assembly, while code elsewhere can only
 * read it.
 */
using System.Collections.Generic;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed class ImageNet5RootStatus
    {
        /// <summary>
        /// Each argument is copied to its same-named property without any checks, so null strings
        /// or a negative child count are stored unchanged.
        /// </summary>
        internal ImageNet5RootStatus(int? usage, string usageName, string location, ImageNet5RootState state, string grantedPath, int childCount, bool isParent, string sampleChild)
        {
            Usage = usage;
            UsageName = usageName;
            Location = location;
            State = state;
            GrantedPath = grantedPath;
            ChildCount = childCount;
            IsParent = isParent;
            SampleChild = sampleChild;
        }
        public int? Usage { get; private set; }
        public string UsageName { get; private set; }
        public string Location { get; private set; }
        public ImageNet5RootState State { get; private set; }
        public string GrantedPath { get; private set; }
        public int ChildCount { get; private set; }
        public bool IsParent { get; private set; }
        public string SampleChild { get; private set; }
    }

    public sealed partial class ImageNet5ProbeResult
    {
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public string Notice { get; internal set; }
        public string ServerVersion { get; internal set; }
        public string DatabaseName { get; internal set; }
        public int Patients { get; internal set; }
        public OptosLocalPreviewCounts Photos { get; internal set; }
        public OptosLocalPreviewCounts OctDatasets { get; internal set; }
        /// <summary>
        /// Roots, Photos, OctDatasets and Diagnostics stay null until they are assigned, so readers
        /// cannot assume they are present.
        /// </summary>
        public IReadOnlyList<ImageNet5RootStatus> Roots { get; internal set; }
        public ImageNet5DatabaseDiagnostics Diagnostics { get; internal set; }
        public long OctArchived { get; internal set; }
        public string OctArchiveFolder { get; internal set; }
        public bool OctArchiveFolderReadable { get; internal set; }
    }
}
