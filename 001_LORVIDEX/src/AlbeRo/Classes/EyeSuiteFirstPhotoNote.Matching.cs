using System;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteFirstPhotoNote
    {
        /// <summary>True for the line of this very photo.</summary>
        public bool Matches(EyeSuiteImageLine line)
        {
            return line != null && (string.Equals(line.Key, Key, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(line.Key, CurrentKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True for the table's row of this photo's person.</summary>
        public bool Matches(EyeSuiteBrowsePatient patient)
        {
            return patient != null && PersonKey != null && string.Equals(patient.Key, PersonKey, StringComparison.Ordinal);
        }
    }

    public sealed partial class EyeSuitePreviewProgress
    {
        /// <summary>The previews finished, made or not.</summary>
        public int Done => Made + NotMade;

        public string Sentence => "Made " + Made.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            + " of " + Total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " previews"
            + (NotMade > 0 ? " (" + NotMade.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " could not be made)" : string.Empty)
            + "; nothing is sent.";
    }
}
