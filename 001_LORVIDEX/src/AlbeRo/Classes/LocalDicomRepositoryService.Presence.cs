using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>The patients an incoming object may already sit under in DradeZa (the candidates of the presence check).</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>The patient the roster matches on name, EMR id and birth date (StorageMgr.MatchExistingPatient); null when none.</summary>
        private static async Task<Patient> TryMatchExistingPatientForPresenceAsync(LocalDicomPatientIdentity patientIdentity, string sourceKind, string sopInstanceUid)
        {
            if (patientIdentity == null)
            {
                return null;
            }

            try
            {
                return await StorageMgr.Instance.MatchExistingPatient(
                    patientIdentity.LastName,
                    patientIdentity.FirstName,
                    patientIdentity.PatientId,
                    patientIdentity.DateOfBirthMillis).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await AppendPresenceCandidateDiagnosticAsync("roster-match", sourceKind, sopInstanceUid, ex).ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>Adds a visible patient once.</summary>
        private static void AddCandidatePatient(List<Patient> candidatePatients, Patient patient)
        {
            if (candidatePatients == null || patient == null || patient.Id == Guid.Empty || patient.IsHidden)
            {
                return;
            }

            if (!candidatePatients.Any(existing => existing.Id == patient.Id))
            {
                candidatePatients.Add(patient);
            }
        }

        /// <summary>Adds the patients a field search finds (all locations); nothing when no field is given or the search fails.</summary>
        private static async Task AddCandidatePatientsFromQueryAsync(
            List<Patient> candidatePatients, string firstName, string lastName, string emrId, string sourceKind, string sopInstanceUid, string stage)
        {
            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(emrId))
            {
                return;
            }

            try
            {
                ObservableCollection<Patient> found = await ApiService.Instance
                    .LoadPatientsFromQueryAsync(NormalizeText(firstName), NormalizeText(lastName), NormalizeText(emrId), null)
                    .ConfigureAwait(false);
                foreach (Patient patient in found ?? new ObservableCollection<Patient>())
                {
                    AddCandidatePatient(candidatePatients, patient);
                }
            }
            catch (Exception ex)
            {
                await AppendPresenceCandidateDiagnosticAsync(stage, sourceKind, sopInstanceUid, ex).ConfigureAwait(false);
            }
        }

        /// <summary>Adds the patients the quick (one-line) search finds for the name.</summary>
        private static async Task AddCandidatePatientsFromFuzzyQueryAsync(List<Patient> candidatePatients, string query, string sourceKind, string sopInstanceUid)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            try
            {
                ObservableCollection<Patient> found = await ApiService.Instance.LoadPatientsFromFuzzyQueryAsync(query, null).ConfigureAwait(false);
                foreach (Patient patient in found ?? new ObservableCollection<Patient>())
                {
                    AddCandidatePatient(candidatePatients, patient);
                }
            }
            catch (Exception ex)
            {
                await AppendPresenceCandidateDiagnosticAsync("fuzzy-search", sourceKind, sopInstanceUid, ex).ConfigureAwait(false);
            }
        }

        private static Task AppendPresenceCandidateDiagnosticAsync(string stage, string sourceKind, string sopInstanceUid, Exception ex)
        {
            return App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                string.Format(
                    "stage=receive-preflight-presence-check outcome=candidate-search-failed search={0} sourceKind={1} sopInstanceUid={2}",
                    stage ?? "(unknown)",
                    NormalizeText(sourceKind) ?? "(unknown)",
                    NormalizeText(sopInstanceUid) ?? "(unknown)"),
                ex);
        }
    }
}
