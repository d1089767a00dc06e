using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Patients;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Which queued images a patient merge keeps with the surviving patient: those whose sender (the image's patient) is one
    /// of the two merged patients, and EyeSuite photos carried by EMR id (their photo key) when it is one of the two patients' ids.
    /// </summary>
    public static class CarrierSenderFk
    {
        public static IEnumerable<Guid> RetentionPatientIdsForMerge(Guid patientIdA, Guid patientIdB)
        {
            return new[] { patientIdA, patientIdB }.Where(id => id != Guid.Empty).Distinct();
        }

        /// <summary>The photo keys of the two patients: their EMR ids as compared (DuplicatePatientRules.NormalizeText).</summary>
        public static IEnumerable<string> RetentionPhotoKeysForMerge(string emrIdA, string emrIdB)
        {
            return new[] { emrIdA, emrIdB }.Select(DuplicatePatientRules.NormalizeText).Where(key => key != null).Distinct(StringComparer.Ordinal);
        }

        public static bool RetainsEyeSuitePhotoKey(string photoKey, ICollection<string> retainedKeys)
        {
            string key = DuplicatePatientRules.NormalizeText(photoKey);
            return key != null && retainedKeys != null && retainedKeys.Contains(key);
        }
    }
}
