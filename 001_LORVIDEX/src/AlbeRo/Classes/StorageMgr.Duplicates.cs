using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Patients;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private readonly HashSet<string> mAlertedDuplicatePairs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// New duplicate pairs that involve the patient in view are announced once each in the activity messages; a pair is
        /// announced again only after it has left the list.
        /// </summary>
        public async Task ProcessDuplicatePatientAlertAsync(IReadOnlyList<DuplicatePatientCandidate> candidates)
        {
            Patient current = CurrentPatient;
            var keys = new HashSet<string>((candidates ?? new List<DuplicatePatientCandidate>()).Select(c => c.Key), StringComparer.Ordinal);
            List<DuplicatePatientCandidate> fresh;
            lock (mAlertedDuplicatePairs)
            {
                mAlertedDuplicatePairs.IntersectWith(keys);
                fresh = (candidates ?? new List<DuplicatePatientCandidate>())
                    .Where(c => current != null && c.Involves(current.Id) && mAlertedDuplicatePairs.Add(c.Key)).ToList();
            }

            foreach (DuplicatePatientCandidate candidate in fresh)
            {
                Guid otherId = candidate.PatientIdA == current.Id ? candidate.PatientIdB : candidate.PatientIdA;
                Patient other = DuplicatePatientAlertService.Instance.FindPatient(otherId);
                string otherName = other == null ? otherId.ToString("D") : other.LastFirstToString;
                App.PostActivityMessage(false, "Possible duplicate patient", current.LastFirstToString + " and " + otherName, current.Id);
                await App.AppendSupportDiagnosticAsync("DuplicatePatient",
                    $"patientId={current.Id} otherPatientId={otherId} reason={candidate.Reason}").ConfigureAwait(false);
            }
        }
    }
}
