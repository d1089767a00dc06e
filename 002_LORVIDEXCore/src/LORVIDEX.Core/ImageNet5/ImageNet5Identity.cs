using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// A resolved-or-parked identity for one photograph or dataset.
    /// </summary>
    public abstract class ImageNet5IdentityResult
    {
        protected ImageNet5IdentityResult(string device, string? eye, DateTime? captureDate)
        {
            if (string.IsNullOrWhiteSpace(device))
                throw new ArgumentException("A device name is required.", nameof(device));

            Device = device.Trim();
            Eye = string.IsNullOrWhiteSpace(eye) ? "OU" : eye!.Trim();
            CaptureDate = captureDate;
        }

        public string Device { get; }

        public string Eye { get; }

        public DateTime? CaptureDate { get; }

        public abstract bool IsResolved { get; }

        /// <summary>The metadata keys and values for this record.</summary>
        public abstract Dictionary<string, string> ToExtractedData();

        protected Dictionary<string, string> NewExtractedData()
        {
            // Ordinal keys.
            return new Dictionary<string, string>(StringComparer.Ordinal) { { "device", Device } };
        }

        protected void AddEyeAndCaptureDate(Dictionary<string, string> extracted)
        {
            extracted["eye"] = Eye;
            if (CaptureDate != null)
            {
                extracted["capturedate"]
                    = IngestDateParsing.ConvertDateTimeToMillis(CaptureDate.Value).ToString(CultureInfo.InvariantCulture);
            }
        }

        protected static void AddIfPresent(Dictionary<string, string> extracted, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) extracted[key] = value!;
        }
    }

    public sealed class ImageNet5ParkedIdentity : ImageNet5IdentityResult
    {
        internal ImageNet5ParkedIdentity(ImageNet5ParkReason reason, string? mrn, string device, string? eye, DateTime? captureDate)
            : base(device, eye, captureDate)
        {
            Reason = reason;
            Mrn = string.IsNullOrWhiteSpace(mrn) ? null : mrn!.Trim();
        }

        public override bool IsResolved => false;

        public ImageNet5ParkReason Reason { get; }

        /// <summary>Null when the source id was blank or absent.</summary>
        public string? Mrn { get; }

        public string ReasonDetail => Reason.ToString();

        public override Dictionary<string, string> ToExtractedData()
        {
            // Biographic keys are deliberately ABSENT, not empty strings.
            var extracted = NewExtractedData();
            if (Reason != ImageNet5ParkReason.DeviceMintedId)
                AddIfPresent(extracted, "emrid", Mrn);
            AddEyeAndCaptureDate(extracted);
            return extracted;
        }
    }

    public sealed class ImageNet5ResolvedIdentity : ImageNet5IdentityResult
    {
        /// <summary>DOBs earlier than this are treated as broken source data and left out.</summary>
        public const int MinimumBirthYear = 1800;

        internal ImageNet5ResolvedIdentity(
            Guid patientUid,
            string mrn,
            string? lastName,
            string? firstName,
            DateTime? birthDate,
            string? sex,
            string device,
            string? eye,
            DateTime? captureDate)
            : base(device, eye, captureDate)
        {
            PatientUid = patientUid;
            Mrn = mrn.Trim();
            LastName = MediaRow.Clean(lastName);
            FirstName = MediaRow.Clean(firstName);
            BirthDate = birthDate;
            Sex = sex;
        }

        public override bool IsResolved => true;

        /// <summary>
        /// The patient's key in the card. Carried for the caller and deliberately NOT emitted in the
        /// extracted data.
        /// </summary>
        public Guid PatientUid { get; }

        public string Mrn { get; }

        public string? LastName { get; }

        public string? FirstName { get; }

        public DateTime? BirthDate { get; }

        /// <summary>IMAGEnet's own Persons.Gender, already through ImageNet5Codes.Gender. Read, never invented.</summary>
        public string? Sex { get; }

        public bool HasUsableBirthDate => BirthDate != null && BirthDate.Value.Year >= MinimumBirthYear;

        public override Dictionary<string, string> ToExtractedData()
        {
            var extracted = NewExtractedData();
            extracted["emrid"] = Mrn;
            AddIfPresent(extracted, "firstname", FirstName);
            AddIfPresent(extracted, "lastname", LastName);
            if (HasUsableBirthDate)
                extracted["dob"] = IngestDateParsing.ConvertDOBToMillis(BirthDate!.Value.Date).ToString(CultureInfo.InvariantCulture);
            AddIfPresent(extracted, "sex", Sex);
            AddEyeAndCaptureDate(extracted);
            return extracted;
        }
    }

    public static class ImageNet5Identity
    {
        /// <summary>
        /// Device-enrolled MRN prefixes: KR-W-, and KR- with one digit before W- (KR-1W-, KR-9W- ...).
        /// </summary>
        public static readonly Regex DeviceMintedIdPattern = new Regex(@"^KR-\d?W-", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsDeviceMintedId(string? mrn)
            => !string.IsNullOrWhiteSpace(mrn) && DeviceMintedIdPattern.IsMatch(mrn!.Trim());

        /// <summary>
        /// The identity rule over joined rows. <paramref name="patient"/> is null when
        /// Media.PatientUid does not join to a Patients row.
        /// </summary>
        public static ImageNet5IdentityResult Resolve(PatientIdentityRow? patient, MediaRow media, string device)
        {
            if (media == null) throw new ArgumentNullException(nameof(media));
            return Resolve(patient, device, media.Eye, media.CreateDate);
        }

        /// <summary>
        /// Same rule, keyed off an OCT dataset. The dataset's laterality is used as it stands, and the
        /// measurement time is preferred over the session date.
        /// </summary>
        public static ImageNet5IdentityResult Resolve(PatientIdentityRow? patient, OctDatasetRow dataset, string device)
        {
            if (dataset == null) throw new ArgumentNullException(nameof(dataset));
            return Resolve(patient, device, dataset.Laterality, dataset.MeasurementDateTime ?? dataset.SessionDate);
        }

        public static ImageNet5IdentityResult Resolve(PatientIdentityRow? patient, string device, string? eye, DateTime? captureDate)
        {
            if (patient == null) return new ImageNet5ParkedIdentity(ImageNet5ParkReason.NoPatientRow, null, device, eye, captureDate);
            if (!patient.HasPerson) return new ImageNet5ParkedIdentity(ImageNet5ParkReason.NoPersonRow, patient.Mrn, device, eye, captureDate);

            if (string.IsNullOrWhiteSpace(patient.Mrn)) return new ImageNet5ParkedIdentity(ImageNet5ParkReason.BlankMrn, null, device, eye, captureDate);
            if (IsDeviceMintedId(patient.Mrn)) return new ImageNet5ParkedIdentity(ImageNet5ParkReason.DeviceMintedId, patient.Mrn, device, eye, captureDate);
            if (string.IsNullOrWhiteSpace(patient.LastName) && string.IsNullOrWhiteSpace(patient.FirstName))
                return new ImageNet5ParkedIdentity(ImageNet5ParkReason.NoName, patient.Mrn, device, eye, captureDate);

            return new ImageNet5ResolvedIdentity(
                patient.PatientUid, patient.Mrn, patient.LastName, patient.FirstName, patient.BirthDate,
                ImageNet5Codes.Gender(patient.Gender), device, eye, captureDate);
        }
    }
}
