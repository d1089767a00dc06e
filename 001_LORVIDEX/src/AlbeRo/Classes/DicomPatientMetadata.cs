/*
 * Turns a Patient and an Img into DICOM patient attribute strings: ID, person name, birth date,
 * sex and age. Each value prefers the patient's field and falls back to the image's copy, and a
 * null patient or image is tolerated. TryHydratePatientAsync can run first: it fills gaps in an
 * incomplete patient by fetching its detail through ApiService and merging it into the same
 * instance. Dates are held as millisecond values converted by DateTimeUtils, with 0 meaning
 * absent.
 */
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    internal static class DicomPatientMetadata
    {
        public static async Task<Patient> TryHydratePatientAsync(
            Patient patient,
            string diagnosticSource,
            string diagnosticStage)
        {
            // Skips the remote call when there is no Id to look up, or when the record already has
            // an EMR id, last name, DOB and gender. A null patient comes back as null.
            if (patient == null || patient.Id == Guid.Empty || !NeedsHydration(patient))
            {
                return patient;
            }

            try
            {
                IEnumerable<Patient> patients = await ApiService.Instance.GetPatientAsync(patient.Id).ConfigureAwait(false);
                // Keeps only the entry whose Id matches. An empty or null result leaves detail
                // null, and Merge then returns patient unchanged.
                Patient detail = patients?.FirstOrDefault(candidate => candidate != null && candidate.Id == patient.Id);

                return Merge(patient, detail);
            }
            catch (Exception ex)
            {
                // Any failure from the lookup or merge is recorded with the source defaulting to
                // "DicomQuery" and a default stage label, then the unmodified input is returned
                // instead of the exception being rethrown.
                await App.AppendSupportDiagnosticAsync(
                    string.IsNullOrWhiteSpace(diagnosticSource) ? "DicomQuery" : diagnosticSource,
                    "stage=" + (NormalizeText(diagnosticStage) ?? "patient-metadata-load-error")
                        + " patientId=" + patient.Id
                        + " detail=patient-detail-exception",
                    ex).ConfigureAwait(false);
                return patient;
            }
        }

        /// <summary>
        /// Priority is the trimmed EMR id from the patient, then from the image, then the image's
        /// PatientId, then the patient's Id, then fallbackValue. Guids use the "N" format: 32 hex
        /// digits with no hyphens.
        /// </summary>
        public static string BuildPatientId(Patient patient, Img image, string fallbackValue)
        {
            string emrId = NormalizeText(patient?.EMRId) ?? NormalizeText(image?.PatientEmrId);
            if (!string.IsNullOrWhiteSpace(emrId))
            {
                return emrId;
            }

            if (image != null && image.PatientId != Guid.Empty)
            {
                return image.PatientId.ToString("N");
            }

            if (patient != null && patient.Id != Guid.Empty)
            {
                return patient.Id.ToString("N");
            }

            return fallbackValue;
        }

        /// <summary>
        /// Builds a DICOM PN value "Last^First^Middle", and the middle initial comes only from the
        /// patient. When every part is blank, the result is "UNKNOWN" if useUnknownFallback is set,
        /// otherwise null.
        /// </summary>
        public static string BuildPersonName(Patient patient, Img image, bool useUnknownFallback)
        {
            string lastName = NormalizeText(patient?.Lastname) ?? NormalizeText(image?.PatientLastName) ?? string.Empty;
            string firstName = NormalizeText(patient?.Firstname) ?? NormalizeText(image?.PatientFirstName) ?? string.Empty;
            string middle = NormalizeText(patient?.MiddleInitial) ?? string.Empty;

            if (string.IsNullOrWhiteSpace(lastName)
                && string.IsNullOrWhiteSpace(firstName)
                && string.IsNullOrWhiteSpace(middle)
                && useUnknownFallback)
            {
                lastName = "UNKNOWN";
            }

            List<string> nameParts = new List<string>
            {
                lastName,
                firstName,
                middle
            };

            // Only trailing empty components are dropped, so inner gaps keep their separator. Last
            // "Doe", first blank and middle "Q" give "Doe^^Q", while only "Doe" gives "Doe".
            while (nameParts.Count > 0 && string.IsNullOrWhiteSpace(nameParts[nameParts.Count - 1]))
            {
                nameParts.RemoveAt(nameParts.Count - 1);
            }

            return nameParts.Count > 0 ? string.Join("^", nameParts) : null;
        }

        public static string BuildPatientBirthDate(Patient patient, Img image)
        {
            return BuildDate(ResolvePatientDob(patient, image));
        }

        public static string BuildPatientSex(Patient patient, Img image)
        {
            // true maps to "M" and false to "F". A set patient gender wins even when the image
            // disagrees.
            if (patient?.Gender.HasValue == true)
            {
                return patient.Gender.Value ? "M" : "F";
            }

            if (image?.PatientGender.HasValue == true)
            {
                return image.PatientGender.Value ? "M" : "F";
            }

            return null;
        }

        public static string BuildPatientAge(Patient patient, Img image)
        {
            // The reference date is the image capture date, else the image's CreatedAt, else the
            // current time.
            return BuildPatientAge(patient, image, ResolvePatientAgeDate(image));
        }

        public static string BuildPatientAge(Patient patient, Img image, DateTimeOffset studyDateTime)
        {
            long patientDob = ResolvePatientDob(patient, image);
            // A DOB of 0 means unknown, and conversion errors are swallowed, so either case yields
            // null rather than an age.
            if (patientDob == 0)
            {
                return null;
            }

            try
            {
                DateTime birthDate = DateTimeUtils.ConvertMillisToDateTime(patientDob).Date;
                DateTime studyDate = studyDateTime.Date;
                return BuildDicomAgeString(birthDate, studyDate);
            }
            catch
            {
                return null;
            }
        }

        private static bool NeedsHydration(Patient patient)
        {
            if (patient == null || patient.Id == Guid.Empty)
            {
                return false;
            }

            // A field counts as missing when it is blank, when DOB is 0 or when Gender is null.
            // First name and middle initial are not checked, so their absence alone triggers no
            // load.
            return string.IsNullOrWhiteSpace(patient.EMRId)
                || string.IsNullOrWhiteSpace(patient.Lastname)
                || patient.DOB == 0
                || !patient.Gender.HasValue;
        }

        /// <summary>
        /// Non-blank EMR id and name fields, a nonzero DOB and a set gender in detail overwrite the
        /// patient's values. LocationId, LastCaptureDate, CreatedAt and LastCreated only fill slots
        /// the patient leaves unset. The patient instance is mutated and returned.
        /// </summary>
        private static Patient Merge(Patient patient, Patient detail)
        {
            if (patient == null)
            {
                return detail;
            }

            if (detail == null)
            {
                return patient;
            }

            if (patient.Id == Guid.Empty && detail.Id != Guid.Empty)
            {
                patient.Id = detail.Id;
            }

            if (!string.IsNullOrWhiteSpace(detail.EMRId))
            {
                patient.EMRId = detail.EMRId;
            }

            if (!string.IsNullOrWhiteSpace(detail.Lastname))
            {
                patient.Lastname = detail.Lastname;
            }

            if (!string.IsNullOrWhiteSpace(detail.Firstname))
            {
                patient.Firstname = detail.Firstname;
            }

            if (!string.IsNullOrWhiteSpace(detail.MiddleInitial))
            {
                patient.MiddleInitial = detail.MiddleInitial;
            }

            if (detail.DOB != 0)
            {
                patient.DOB = detail.DOB;
            }

            if (detail.Gender.HasValue)
            {
                patient.Gender = detail.Gender;
            }

            if (!patient.LocationId.HasValue && detail.LocationId.HasValue)
            {
                patient.LocationId = detail.LocationId;
            }

            if (patient.LastCaptureDate <= 0 && detail.LastCaptureDate > 0)
            {
                patient.LastCaptureDate = detail.LastCaptureDate;
            }

            if (patient.CreatedAt == DateTimeOffset.MinValue && detail.CreatedAt != DateTimeOffset.MinValue)
            {
                patient.CreatedAt = detail.CreatedAt;
            }

            if (patient.LastCreated == DateTimeOffset.MinValue && detail.LastCreated != DateTimeOffset.MinValue)
            {
                patient.LastCreated = detail.LastCreated;
            }

            return patient;
        }

        /// <summary>
        /// Produces the DICOM DA form yyyyMMdd. A value of 0 or a conversion exception gives null.
        /// </summary>
        private static string BuildDate(long dateMillis)
        {
            try
            {
                if (dateMillis != 0)
                {
                    return DateTimeUtils.ConvertMillisToDateTime(dateMillis).ToString("yyyyMMdd");
                }
            }
            catch
            {
            }

            return null;
        }

        private static long ResolvePatientDob(Patient patient, Img image)
        {
            if (patient != null && patient.DOB != 0)
            {
                return patient.DOB;
            }

            // Returns 0 when the image is null too, which downstream means no date.
            return image?.PatientDob ?? 0;
        }

        private static DateTimeOffset ResolvePatientAgeDate(Img image)
        {
            if (image != null && image.CaptureDate != 0)
            {
                try
                {
                    // If conversion throws, control falls through to the CreatedAt check.
                    return new DateTimeOffset(DateTimeUtils.ConvertMillisToDateTime(image.CaptureDate));
                }
                catch
                {
                }
            }

            if (image != null && image.CreatedAt != DateTimeOffset.MinValue)
            {
                return image.CreatedAt;
            }

            return DateTimeOffset.Now;
        }

        /// <summary>
        /// Emits a DICOM AS value: three digits plus a unit, using years, then months, then weeks,
        /// then days, whichever is the first to be nonzero. A study date before birth yields null.
        /// </summary>
        private static string BuildDicomAgeString(DateTime birthDate, DateTime studyDate)
        {
            if (studyDate < birthDate)
            {
                return null;
            }

            int years = studyDate.Year - birthDate.Year;
            // Steps back a year when the anniversary hasn't been reached yet. For someone born on
            // the 15th and studied on the 10th of the same month a year later, years starts at 1
            // and drops to 0.
            if (birthDate.AddYears(years) > studyDate)
            {
                years--;
            }

            if (years > 0)
            {
                return Math.Min(years, 999).ToString("000") + "Y";
            }

            int months = (studyDate.Year - birthDate.Year) * 12 + studyDate.Month - birthDate.Month;
            // In that same case, months starts at 12, AddMonths(12) lands past the study date, so
            // months drops to 11 and the result is "011M".
            if (birthDate.AddMonths(Math.Max(months, 0)) > studyDate)
            {
                months--;
            }

            if (months > 0)
            {
                return Math.Min(months, 999).ToString("000") + "M";
            }

            int days = Math.Max(0, (studyDate - birthDate).Days);
            if (days >= 7)
            {
                // Whole weeks are used from 7 days upward: 20 days gives "002W", 6 days gives
                // "006D" and the same day gives "000D".
                return Math.Min(days / 7, 999).ToString("000") + "W";
            }

            return Math.Min(days, 999).ToString("000") + "D";
        }

        private static string NormalizeText(string value)
        {
            // Blank becomes null so the ?? chains fall through to the next source, and non-blank
            // values are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
