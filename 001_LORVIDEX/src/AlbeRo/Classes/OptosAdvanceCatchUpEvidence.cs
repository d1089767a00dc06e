using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>The cloud the Optos Advance catch-up asks about one study.</summary>
    public sealed class OptosAdvanceCloudHost
    {
        /// <summary>The signed-in API client.</summary>
        public ApiService CloudClient
        {
            get { return ApiService.Instance; }
        }
    }

    /// <summary>Asks the cloud whether it holds a study the catch-up could not count locally.</summary>
    internal static class OptosAdvanceCatchUpEvidence
    {
        /// <summary>
        /// Confirmed when a cloud patient with the Optos code holds a picture of the study; NoAnswer when there is no
        /// code to look the patient up by, when it does not, or when the cloud could not be asked.
        /// </summary>
        internal static async Task<OptosAdvanceCatchUpItemAnswer> CheckDeleteConfirmedAsync(ApiService client, string studyInstanceUid,
            string advanceCode, object stateLock)
        {
            if (client == null || string.IsNullOrWhiteSpace(studyInstanceUid) || string.IsNullOrWhiteSpace(advanceCode)
                || !StorageMgr.CheckIfAuthenticated())
                return OptosAdvanceCatchUpItemAnswer.NoAnswer;
            try
            {
                ObservableCollection<Patient> patients = await client.FindPatientByEMRIAsync(advanceCode.Trim()).ConfigureAwait(false);
                foreach (Patient patient in patients ?? new ObservableCollection<Patient>())
                {
                    if (patient == null || patient.Id == Guid.Empty)
                        continue;
                    ObservableCollection<Img> imgs = await client.LoadImgsAsync(patient.Id).ConfigureAwait(false);
                    foreach (Img img in imgs ?? new ObservableCollection<Img>())
                        if (img != null && string.Equals(img.DicomStudyInstanceUid, studyInstanceUid.Trim(), StringComparison.Ordinal))
                            return OptosAdvanceCatchUpItemAnswer.Confirmed;
                }
            }
            catch
            {
            }
            return OptosAdvanceCatchUpItemAnswer.NoAnswer;
        }
    }
}
