/*
 * Extracts a required issuer of patient ID and an optional study instance UID from a DICOM
 * dataset, with success decided by the issuer alone.
 */
using System;
using FellowOakDicom;

namespace LORVIDEX.Dicom.Worklist
{
    /// <summary>
    /// Reads IssuerOfPatientID and StudyInstanceUID from a dataset. Fails when the dataset
    /// carries no non-empty IssuerOfPatientID.
    /// </summary>
    public static class DevicePatientIssuerReader
    {
        public static bool TryRead(DicomDataset dataset, out string issuer, out string studyInstanceUid)
        {
            issuer = null;
            studyInstanceUid = null;

            try
            {
                if (dataset == null || !dataset.Contains(DicomTag.IssuerOfPatientID)) return false;
                string value = dataset.GetSingleValueOrDefault(DicomTag.IssuerOfPatientID, (string)null);
                // A value made only of whitespace counts as absent, so the method returns false.
                if (string.IsNullOrWhiteSpace(value)) return false;
                issuer = value;
            }
            catch (Exception)
            {
                // Keeps the out value null when reading fails.
                issuer = null;
                return false;
            }

            // Errors here are swallowed, so a true result can still come with a null
            // studyInstanceUid.
            try { studyInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, (string)null); }
            catch (Exception) { studyInstanceUid = null; }
            return true;
        }
    }
}
