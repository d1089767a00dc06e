using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>Send outcome for one rendered image file.</summary>
    public sealed class EyeSuiteImageNote
    {
        /// <summary>Build an immutable status note.</summary>
        public EyeSuiteImageNote(EyeSuiteImageNoteKind kind, long retryAtUtcTicks,
                                 EyeSuiteImageFileProblem fileProblem,
                                 EyeSuiteChartHold chartHold)
        {
            Kind = kind;
            RetryAtUtc = new DateTime(Math.Max(0, retryAtUtcTicks), DateTimeKind.Utc);
            FileProblem = fileProblem;
            ChartHold = chartHold;
        }
        /// <summary>Status represented by this note.</summary>
        public EyeSuiteImageNoteKind Kind { get; }
        /// <summary>Earliest eligible attempt time.</summary>
        public DateTime RetryAtUtc { get; }
        /// <summary>Held file detail, or none.</summary>
        public EyeSuiteImageFileProblem FileProblem { get; }
        /// <summary>Held browse-chart detail, or none.</summary>
        public EyeSuiteChartHold ChartHold { get; }
    }

    /// <summary>Raw browse inputs grouped to keep the loader call typed and small.</summary>
    public sealed class EyeSuiteImageBrowseInput
    {
        /// <summary>Optional plan.</summary>
        public EyeSuiteImagePlanInput Plan { get; set; }
        /// <summary>Snapshot keyed by HashKey, or null when no notes were supplied.</summary>
        public IReadOnlyDictionary<string, EyeSuiteImageNote> Notes { get; set; }
        /// <summary>Snapshot keyed by HashKey, or null when no manual sends were supplied.</summary>
        public IReadOnlyDictionary<string, EyeSuiteManualSend> ManualSends { get; set; }
    }
}
