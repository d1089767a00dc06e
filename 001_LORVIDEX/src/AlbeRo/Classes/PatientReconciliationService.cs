using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Reconciliation;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The study-level patient reconciliation verdicts (dicom_patient_reconciliation in the local index): what a retained
    /// study's device patient was matched to, the studies held for review, and the operator's decisions on them.
    /// </summary>
    internal sealed class PatientReconciliationService
    {
        public const string VerdictMatched = "matched";
        public const string VerdictCreateNew = "create-new";
        public const string VerdictDismissed = "dismissed";

        private static readonly Lazy<PatientReconciliationService> sInstance =
            new Lazy<PatientReconciliationService>(() => new PatientReconciliationService());

        public static PatientReconciliationService Instance => sInstance.Value;

        private PatientReconciliationService()
        {
        }

        /// <summary>
        /// Scores a retained instance's device patient against the app patient it was linked to (PatientIdentityRules)
        /// and keeps the verdict for its study. A study that already holds a verdict keeps it; an instance linked to no
        /// patient is left for the accept step.
        /// </summary>
        public async Task EvaluateRetainedInstanceAsync(LocalDicomIndexRecord record)
        {
            try
            {
                string studyInstanceUid = Normalize(record?.StudyInstanceUid);
                if (studyInstanceUid == null || !Guid.TryParse(record.AuthoritativePatientId, out Guid patientId) || patientId == Guid.Empty)
                {
                    return;
                }

                if (await LocalDicomIndexStore.Instance.TryGetPatientReconciliationAsync(studyInstanceUid).ConfigureAwait(false) != null)
                {
                    return;
                }

                Patient patient = await StorageMgr.Instance.GetPatientAsync(patientId, false).ConfigureAwait(false);
                if (patient == null)
                {
                    return;
                }

                SplitPersonName(record.PatientName, out string deviceLast, out string deviceFirst);
                // The DICOM tab's two reconciliation settings (ConfigPage).
                bool ignoreLeadingZeros = App.aDicomReconciliationEmrIgnoreLeadingZeros;
                string deviceEmr = PatientIdentityRules.NormalizeEmrId(record.PatientId, ignoreLeadingZeros);
                string patientEmr = PatientIdentityRules.NormalizeEmrId(patient.EMRId, ignoreLeadingZeros);
                bool emrAgrees = deviceEmr != null && string.Equals(deviceEmr, patientEmr, StringComparison.Ordinal);
                bool emrConflict = deviceEmr != null && patientEmr != null && !emrAgrees;
                bool nameAgrees = PatientIdentityRules.NamesAgree(deviceLast, deviceFirst, patient.Lastname, patient.Firstname);

                // The index row carries no birth date: the DOB is missing on the device side.
                TierClassification classification = PatientIdentityRules.Classify(
                    emrAgrees, emrConflict, dobAgrees: false, dobConflict: false, dobMissing: true, nameAgrees, autoMatchEnabled: App.aDicomReconciliationAutoMatch);

                await LocalDicomIndexStore.Instance.UpsertPatientReconciliationAsync(new LocalDicomPatientReconciliationRecord
                {
                    StudyInstanceUid = studyInstanceUid,
                    SourceKind = record.SourceKind,
                    DevicePatientId = Normalize(record.PatientId),
                    DevicePatientName = Normalize(record.PatientName),
                    Verdict = classification.Verdict,
                    MatchedUnifiedPatientId = patientId.ToString("D"),
                    MatchTier = classification.Tier,
                    EvidenceJson = JsonConvert.SerializeObject(new { emrAgrees, emrConflict, nameAgrees, dobMissing = true }),
                    CreatedUtc = DateTimeOffset.UtcNow.ToString("O")
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("PatientReconciliation", "stage=evaluate-retained-failed study=" + (record?.StudyInstanceUid ?? "(none)"), ex);
            }
        }

        public Task<bool> ResolveAsCreateNewAsync(string studyInstanceUid, string decidedBy)
        {
            return DecideAsync(studyInstanceUid, VerdictCreateNew, null, decidedBy);
        }

        public Task<bool> ResolveAsDismissedAsync(string studyInstanceUid, string decidedBy)
        {
            return DecideAsync(studyInstanceUid, VerdictDismissed, null, decidedBy);
        }

        public Task<bool> ResolveAsMatchedAsync(string studyInstanceUid, string candidatePatientId, string decidedBy)
        {
            if (!Guid.TryParse(candidatePatientId, out Guid patientId) || patientId == Guid.Empty)
            {
                return Task.FromResult(false);
            }

            return DecideAsync(studyInstanceUid, VerdictMatched, patientId.ToString("D"), decidedBy);
        }

        /// <summary>Records the operator's decision on a held study; false when the study holds no verdict.</summary>
        private static async Task<bool> DecideAsync(string studyInstanceUid, string verdict, string matchedPatientId, string decidedBy)
        {
            try
            {
                string study = Normalize(studyInstanceUid);
                LocalDicomPatientReconciliationRecord record = study == null
                    ? null
                    : await LocalDicomIndexStore.Instance.TryGetPatientReconciliationAsync(study).ConfigureAwait(false);
                if (record == null)
                {
                    return false;
                }

                record.Verdict = verdict;
                if (matchedPatientId != null)
                {
                    record.MatchedUnifiedPatientId = matchedPatientId;
                }

                record.DecidedBy = Normalize(decidedBy);
                record.DecidedUtc = DateTimeOffset.UtcNow.ToString("O");
                await LocalDicomIndexStore.Instance.UpsertPatientReconciliationAsync(record).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("PatientReconciliation", "stage=decision-failed verdict=" + verdict + " study=" + (studyInstanceUid ?? "(none)"), ex);
                return false;
            }
        }

        private static void SplitPersonName(string dicomName, out string family, out string given)
        {
            string[] parts = (dicomName ?? string.Empty).Split('^');
            family = Normalize(parts.Length > 0 ? parts[0] : null);
            given = Normalize(parts.Length > 1 ? parts[1] : null);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
