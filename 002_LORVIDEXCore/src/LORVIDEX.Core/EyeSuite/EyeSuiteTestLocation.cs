using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// One of a static exam's tested locations.
    /// </summary>
    public sealed class EyeSuiteTestLocation
    {
        /// <summary>The value a reading holds where it was not measured.</summary>
        public const int NotMeasured = -1;

        internal EyeSuiteTestLocation()
        {
        }

        /// <summary>posX: grid position, horizontal.</summary>
        public int XTenthDegrees { get; private set; }

        /// <summary>posY: grid position, vertical.</summary>
        public int YTenthDegrees { get; private set; }

        /// <summary>nrStim: stimuli presented at this location.</summary>
        public int StimulusCount { get; private set; }

        /// <summary>stageNr: the stage at which the reading was taken.</summary>
        public int StageNumber { get; private set; }

        /// <summary>valMean: the reported measurement in tenths of dB.</summary>
        public int MeanTenthDb { get; private set; }

        /// <summary>valNormal: the normal value in tenths of dB.</summary>
        public int NormalTenthDb { get; private set; }

        /// <summary>valPhase1: first-pass reading in tenths of dB.</summary>
        public int Phase1TenthDb { get; private set; }

        /// <summary>valPhase2: second-pass reading in tenths of dB.</summary>
        public int Phase2TenthDb { get; private set; }

        /// <summary>patientReaction: the patient's reactions at this location,
        /// up to 256 entries.</summary>
        public IReadOnlyList<short> PatientReactions { get; private set; }

        internal static EyeSuiteTestLocation From(JavaObject o) => new EyeSuiteTestLocation
        {
            StimulusCount = EyeSuiteFields.Int(o, "nrStim"),
            XTenthDegrees = EyeSuiteFields.Int(o, "posX"),
            YTenthDegrees = EyeSuiteFields.Int(o, "posY"),
            StageNumber = EyeSuiteFields.Int(o, "stageNr"),
            MeanTenthDb = EyeSuiteFields.Int(o, "valMean"),
            NormalTenthDb = EyeSuiteFields.Int(o, "valNormal"),
            Phase1TenthDb = EyeSuiteFields.Int(o, "valPhase1"),
            Phase2TenthDb = EyeSuiteFields.Int(o, "valPhase2"),
            PatientReactions = EyeSuiteFields.Shorts(o, "patientReaction", 256),
        };
    }
}
