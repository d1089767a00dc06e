using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Patients;
using Windows.System;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Keeps the patient pairs of the location that look like one patient twice (<see cref="DuplicatePatientRules"/>): a manual
    /// check reads all the location's patients from the cloud; a patient picked or created is checked against the patients held.
    /// The review (<see cref="DuplicatePatientReviewDialog"/>) shows the pairs; merging is done in the web app.
    /// </summary>
    public sealed class DuplicatePatientAlertService
    {
        private static readonly Lazy<DuplicatePatientAlertService> sInstance =
            new Lazy<DuplicatePatientAlertService>(() => new DuplicatePatientAlertService());

        public static DuplicatePatientAlertService Instance => sInstance.Value;

        private readonly object mLock = new object();
        private readonly Dictionary<Guid, Patient> mRoster = new Dictionary<Guid, Patient>();
        private List<DuplicatePatientCandidate> mCandidates = new List<DuplicatePatientCandidate>();
        private ContentDialog mOpenReview;

        private DuplicatePatientAlertService()
        {
        }

        /// <summary>Raised when the pairs held changed.</summary>
        public event EventHandler CandidatesChanged;

        /// <summary>When the user last acted on the open review (key or pointer).</summary>
        public DateTimeOffset LastReviewInteractionUtc { get; private set; }

        public IReadOnlyList<DuplicatePatientCandidate> GetCachedCandidates()
        {
            lock (mLock)
            {
                return mCandidates.ToList();
            }
        }

        public bool HasDuplicateForPatient(Guid patientId)
        {
            lock (mLock)
            {
                return mCandidates.Any(c => c.Involves(patientId));
            }
        }

        /// <summary>The patient held under this id (from the last check or the lists), or null.</summary>
        public Patient FindPatient(Guid patientId)
        {
            lock (mLock)
            {
                if (mRoster.TryGetValue(patientId, out Patient held))
                    return held;
            }
            return (StorageMgr.Instance.Patients ?? Enumerable.Empty<Patient>()).FirstOrDefault(p => p != null && p.Id == patientId);
        }

        public void NotifyPatientSelected(Patient patient)
        {
            CheckAgainstHeld(patient);
        }

        public void NotifyPatientCreated(Patient patient)
        {
            CheckAgainstHeld(patient);
        }

        /// <summary>Reads all patients of the location from the cloud and finds the pairs among them.</summary>
        public async Task RunManualCheckAsync()
        {
            IEnumerable<Patient> patients = await ApiService.Instance.LoadAllPatientsAsync(App.aLocationId).ConfigureAwait(false);
            lock (mLock)
            {
                mRoster.Clear();
                foreach (Patient p in patients.Where(p => p != null && p.Id != Guid.Empty))
                    mRoster[p.Id] = p;
            }
            Recompute();
        }

        /// <summary>Shows the pairs the patient is in; with <paramref name="manageCameraLifecycle"/> the camera session is closed meanwhile.</summary>
        public async Task CompareAndReconcilePatientAsync(Patient patient, bool manageCameraLifecycle)
        {
            if (patient == null)
                return;

            string cameraToReopen = null;
            if (manageCameraLifecycle && CameraMgr.Instance.CameraSessionIsOpen)
            {
                cameraToReopen = CameraMgr.Instance.WorkingCamera.Description;
                await CameraMgr.Instance.CloseSession();
            }
            try
            {
                await DuplicatePatientReviewDialog.ShowAsync(GetCachedCandidates().Where(c => c.Involves(patient.Id)).ToList());
            }
            finally
            {
                if (cameraToReopen != null)
                    await CameraMgr.Instance.OpenSession(cameraToReopen);
            }
        }

        /// <summary>A key pressed while the review is open: Escape closes it; any key counts as an interaction.</summary>
        public void HandleOverlayPageKeyDown(VirtualKey? key)
        {
            NoteUserInteraction();
            if (key == VirtualKey.Escape)
                mOpenReview?.Hide();
        }

        public void NoteUserInteraction()
        {
            LastReviewInteractionUtc = DateTimeOffset.UtcNow;
        }

        internal void NoteReviewOpen(ContentDialog dialog)
        {
            mOpenReview = dialog;
        }

        private void CheckAgainstHeld(Patient patient)
        {
            if (patient == null || patient.Id == Guid.Empty)
                return;
            lock (mLock)
            {
                foreach (Patient p in (StorageMgr.Instance.Patients ?? Enumerable.Empty<Patient>()).ToList())
                {
                    if (p != null && p.Id != Guid.Empty && !mRoster.ContainsKey(p.Id))
                        mRoster[p.Id] = p;
                }
                mRoster[patient.Id] = patient;
            }
            Recompute();
        }

        private void Recompute()
        {
            bool changed;
            lock (mLock)
            {
                List<DuplicatePatientCandidate> found = DuplicatePatientRules.FindCandidates(mRoster.Values.Select(p => new DuplicatePatientRow
                {
                    Id = p.Id, FirstName = p.Firstname, LastName = p.Lastname, EmrId = p.EMRId, DobMillis = p.DOB, IsHidden = p.IsHidden,
                }));
                changed = !found.Select(c => c.Key).OrderBy(k => k, StringComparer.Ordinal)
                    .SequenceEqual(mCandidates.Select(c => c.Key).OrderBy(k => k, StringComparer.Ordinal));
                mCandidates = found;
            }
            if (changed)
                CandidatesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
