using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Classes;

namespace AlbeRo.Entities
{
    /// <summary>A patient as the cloud API sends and takes it (Patient, Patient/search, Patient/today, Patient/match).</summary>
    public class PatientDTO
    {
        public string Id { get; set; }
        public int TenantId { get; set; }
        public string LocationId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleInitial { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string EmrId { get; set; }
        public bool? Gender { get; set; }
        public bool IsHidden { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }

        public PatientDTO()
        {
        }

        public PatientDTO(Patient patient)
        {
            Id = patient.Id.ToString();
            TenantId = patient.TenantId;
            LocationId = patient.LocationId?.ToString();
            FirstName = patient.Firstname;
            LastName = patient.Lastname;
            MiddleInitial = patient.MiddleInitial;
            DateOfBirth = patient.DOB == 0 ? null : DateTimeUtils.ConvertMillisToDateTime(patient.DOB);
            EmrId = patient.EMRId;
            Gender = patient.Gender;
            IsHidden = patient.IsHidden;
        }

        public Patient MapToPatient()
        {
            var patient = new Patient
            {
                Id = Guid.TryParse(Id, out Guid id) ? id : Guid.Empty,
                TenantId = TenantId,
                LocationId = Guid.TryParse(LocationId, out Guid locationId) ? locationId : null,
                Firstname = FirstName,
                Lastname = LastName,
                MiddleInitial = MiddleInitial,
                DOB = DateOfBirth.HasValue ? DateTimeUtils.ConvertDOBToMillis(DateOfBirth.Value) : 0L,
                EMRId = EmrId,
                Gender = Gender,
                IsHidden = IsHidden,
            };
            if (CreatedAt.HasValue)
            {
                patient.CreatedAt = CreatedAt.Value;
            }
            return patient;
        }
    }

    public class PatientCheckInDTO
    {
        public string PatientId { get; set; }
        public string LocationId { get; set; }
        public long Timestamp { get; set; }
        public string TimezonePharmacy { get; set; }
    }

    public class PatientCheckOutDTO
    {
        public string PatientId { get; set; }
        public string LocationId { get; set; }
        public long Timestamp { get; set; }
        public string TimezonePharmacy { get; set; }
    }

    /// <summary>A row of the recent-activity feed (Patient/v2/recent, Patient/fullrecent): the patient and what was captured for them.</summary>
    public class PatientActivityDTO : PatientDTO
    {
        public string PatientId { get; set; }
        public int? ModalityCount { get; set; }
        public int? StudyCount { get; set; }
        public string ModalityName { get; set; }
        public long? LastCaptureDate { get; set; }
        public ObservableCollection<Img> Image { get; set; }
        public PatientCheckInDTO CheckIn { get; set; }
        public PatientCheckOutDTO CheckOut { get; set; }

        public new Patient MapToPatient()
        {
            if (string.IsNullOrWhiteSpace(Id))
            {
                Id = PatientId;
            }
            Patient patient = base.MapToPatient();
            patient.ModalityCount = ModalityCount ?? 0;
            patient.ModalityName = ModalityName;
            long newest = LastCaptureDate ?? (Image != null && Image.Count > 0 ? Image.Max(i => i.CaptureDate) : 0L);
            patient.LastCaptureDate = newest;
            patient.ActivityNewestCaptureMillis = newest;
            return patient;
        }
    }
}
