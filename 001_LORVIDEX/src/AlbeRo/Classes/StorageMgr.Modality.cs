using System;
using System.Collections.Generic;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        // The DICOM modality names (PS3.3 C.7.3.1.1.1) of the abbreviations the connectors file under.
        private static readonly Dictionary<string, string> sDicomModalityNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "OP", "Ophthalmic Photography" },
            { "OPT", "Ophthalmic Tomography" },
            { "OPM", "Ophthalmic Mapping" },
            { "OPV", "Ophthalmic Visual Field" },
            { "OAM", "Ophthalmic Axial Measurements" },
            { "OCT", "Optical Coherence Tomography" },
            { "XC", "External-camera Photography" },
            { "SC", "Secondary Capture" },
            { "DOC", "Document" },
            { "SM", "Slide Microscopy" },
            { "US", "Ultrasound" },
            { "OT", "Other" }
        };

        /// <summary>The full DICOM name of a modality abbreviation; null for one not known here.</summary>
        public string GetFullDicomModalityName(string abbreviation)
        {
            if (string.IsNullOrWhiteSpace(abbreviation))
                return null;
            string name;
            return sDicomModalityNames.TryGetValue(abbreviation.Trim(), out name) ? name : null;
        }
    }
}
