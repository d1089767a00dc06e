using System;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Reconciliation;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The verdict of the patient guard on a cloud-received DICOM file.</summary>
    internal sealed class LocalDicomPatientScopeResult
    {
        public bool Allowed { get; set; }

        /// <summary>"allowed", "invalid-dicom", "patient-mismatch" or "device-cross-patient-blocked".</summary>
        public string Outcome { get; set; }
        public string QuarantinePath { get; set; }
        public string Summary { get; set; }
        public string DevicePatientId { get; set; }
        public string DevicePatientName { get; set; }
    }

    /// <summary>The patient guard of the cloud-received path: the file must be the object and the patient the app image stands for.</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>The identity the index already holds for the object (the stored row first, then the incoming one).</summary>
        private static CachedDicomIdentity PreserveIdentity(LocalDicomIndexRecord row, LocalDicomIndexRecord incoming)
        {
            return new CachedDicomIdentity(
                NormalizeText(row?.StudyInstanceUid) ?? NormalizeText(incoming?.StudyInstanceUid),
                NormalizeText(row?.SeriesInstanceUid) ?? NormalizeText(incoming?.SeriesInstanceUid),
                NormalizeText(row?.SopInstanceUid) ?? NormalizeText(incoming?.SopInstanceUid),
                NormalizeText(row?.SopClassUid) ?? NormalizeText(incoming?.SopClassUid),
                null,
                null);
        }

        /// <summary>
        /// Reads the file: unreadable or without a SOP Instance UID is "invalid-dicom"; another study or object than the
        /// index knows for the app image is "patient-mismatch"; a Patient ID that disagrees with the EMR id of the app
        /// image's patient is "device-cross-patient-blocked". A held file is copied to quarantine.
        /// </summary>
        private async Task<LocalDicomPatientScopeResult> EvaluatePatientScopeForCachedDicomAsync(
            StorageFile workingFile, Guid appImageId, string branch, CachedDicomIdentity knownIdentity)
        {
            var result = new LocalDicomPatientScopeResult { Allowed = true, Outcome = "allowed" };
            string sop = null, study = null;
            try
            {
                DicomDataset dataset = (await DicomFile.OpenAsync(workingFile.Path).ConfigureAwait(false)).Dataset;
                sop = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null));
                study = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null));
                result.DevicePatientId = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, null));
                result.DevicePatientName = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, null));
                if (sop == null)
                {
                    result.Outcome = "invalid-dicom";
                }
            }
            catch (Exception)
            {
                result.Outcome = "invalid-dicom";
            }

            if (result.Outcome == "allowed"
                && ((knownIdentity?.SopInstanceUid != null && !string.Equals(knownIdentity.SopInstanceUid, sop, StringComparison.Ordinal))
                    || (knownIdentity?.StudyInstanceUid != null && study != null && !string.Equals(knownIdentity.StudyInstanceUid, study, StringComparison.Ordinal))))
            {
                result.Outcome = "patient-mismatch";
            }

            if (result.Outcome == "allowed" && result.DevicePatientId != null)
            {
                LocalDicomIndexRecord known = knownIdentity?.SopInstanceUid == null
                    ? null
                    : await LocalDicomIndexStore.Instance.TryGetInstanceAsync(knownIdentity.SopInstanceUid).ConfigureAwait(false);
                if (Guid.TryParse(known?.AuthoritativePatientId, out Guid patientId) && patientId != Guid.Empty)
                {
                    Patient patient = await StorageMgr.Instance.GetPatientAsync(patientId, false).ConfigureAwait(false);
                    string patientEmr = PatientIdentityRules.NormalizeEmrId(patient?.EMRId, true);
                    string deviceEmr = PatientIdentityRules.NormalizeEmrId(result.DevicePatientId, true);
                    if (patientEmr != null && deviceEmr != null && !string.Equals(patientEmr, deviceEmr, StringComparison.Ordinal))
                    {
                        result.Outcome = "device-cross-patient-blocked";
                    }
                }
            }

            result.Allowed = result.Outcome == "allowed";
            if (!result.Allowed && workingFile != null)
            {
                try
                {
                    result.QuarantinePath = await SaveToSuspectQuarantineAsync(workingFile, result.Outcome).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=patient-guard-quarantine-failed outcome=" + result.Outcome, ex).ConfigureAwait(false);
                }
            }

            result.Summary = "outcome=" + result.Outcome + " branch=" + (NormalizeText(branch) ?? "(none)")
                + " appImageId=" + appImageId.ToString("D") + " sopInstanceUid=" + (sop ?? "(none)");
            return result;
        }

        /// <summary>An allowed file's device patient fills the record's patient fields that are still empty.</summary>
        private static void ApplyPatientScopeToRecord(LocalDicomIndexRecord record, LocalDicomPatientScopeResult guard, string sourceKind, StorageFile workingFile)
        {
            if (record == null || guard == null || !guard.Allowed)
            {
                return;
            }

            record.PatientId = NormalizeText(record.PatientId) ?? guard.DevicePatientId;
            record.PatientName = NormalizeText(record.PatientName) ?? guard.DevicePatientName;
        }
    }
}
