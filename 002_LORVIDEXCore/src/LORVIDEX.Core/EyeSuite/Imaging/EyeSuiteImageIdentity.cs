using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// What is written about a photograph: who it was of, and when, as the existing pipeline
    /// expects them.
    /// </summary>
    public sealed class EyeSuiteImageIdentity
    {
        /// <summary>
        /// What a photograph is named as a device when EyeSuite names no camera for it.
        /// </summary>
        public const string DefaultDeviceName = "Slit lamp";

        /// <summary>
        /// What a photograph is named when the name of the device it was taken on is part of
        /// the name of Octopus's own device, so that filing it under EyeSuite's name would
        /// file it under Octopus.
        /// </summary>
        public const string FallbackDeviceName = "EyeSuite slit-lamp photos";

        /// <summary>
        /// Builds the identity of a row. The patient is read only when nothing holds the
        /// photograph back.
        /// </summary>
        private EyeSuiteImageIdentity(EyeSuiteImageRecord image, EyeSuitePatientRow patient, EyeSuiteImageHold hold)
        {
            Image = image;
            HoldReason = hold;
            Eye = EyeSuiteImageRecord.FiledEyeOf(image.Eye);
            EyeSetInEyeSuite = EyeSuiteImageRecord.ChartEyeOf(image.Eye) != null;
            CapturedAt = image.CaptureTime;

            if (hold != EyeSuiteImageHold.None)
            {
                return;
            }

            LastName = patient.LastName.Trim();
            FirstName = patient.FirstName.Trim();
            DateOfBirth = patient.BirthDate.Value.Date;
            Sex = EyeSuiteIdentity.SexCode(patient.GenderCode);
        }

        /// <summary>The photograph's own row in EyeSuite, exactly as EyeSuite records it.</summary>
        public EyeSuiteImageRecord Image { get; }

        /// <summary>
        /// Why the photograph is held back, or <see cref="EyeSuiteImageHold.None"/> when the
        /// photograph can be filed to a patient.
        /// </summary>
        public EyeSuiteImageHold HoldReason { get; }

        /// <summary>Whether the photograph can be filed to a patient.</summary>
        public bool IsResolved => HoldReason == EyeSuiteImageHold.None;

        /// <summary>The patient's last name, EyeSuite's own value, trimmed.</summary>
        public string LastName { get; }

        /// <summary>The patient's first name, EyeSuite's own value, trimmed.</summary>
        public string FirstName { get; }

        /// <summary>The patient's date of birth as EyeSuite records it, at midnight.</summary>
        public DateTime? DateOfBirth { get; }

        /// <summary>
        /// What the patient's sex is written as in the handoff, or null when EyeSuite has no
        /// usable sex for the patient.
        /// </summary>
        public string Sex { get; }

        /// <summary>The fileable eye the patient's chart is filed under, or null when it cannot be fixed.</summary>
        public string Eye { get; }

        /// <summary>
        /// Whether EyeSuite knows which eye the photograph is of.
        /// </summary>
        public bool EyeSetInEyeSuite { get; }

        /// <summary>When EyeSuite says the photograph was taken.</summary>
        public DateTime? CapturedAt { get; }

        /// <summary>
        /// Makes the identity for one row, checking its file type with <paramref name="gate"/>.
        /// </summary>
        public static EyeSuiteImageIdentity Resolve(
            EyeSuiteImageRecord image,
            int? patientGender,
            DateTime nowLocal,
            EyeSuiteImageGateOptions gate)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            var patient = PatientRowOf(image, patientGender);
            return new EyeSuiteImageIdentity(image, patient, HoldFor(image, patient, nowLocal, gate));
        }

        /// <summary>
        /// The mistake one image is held back for.
        /// <para>
        /// A missing capture time is held back before the clock is consulted: the clock then has
        /// nothing valid to convert, which would otherwise surface as an unusable-clock message for
        /// a photograph whose day is simply missing.
        /// </para>
        /// </summary>
        public static EyeSuiteImageHold HoldFor(
            EyeSuiteImageRecord image,
            EyeSuitePatientRow patient,
            DateTime nowLocal,
            EyeSuiteImageGateOptions gate)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            switch (image.Hold)
            {
                case EyeSuiteImageRowHold.ImageDeleted:
                    return EyeSuiteImageHold.ImageDeleted;

                case EyeSuiteImageRowHold.ExamMissing:
                    return EyeSuiteImageHold.ExamMissing;

                case EyeSuiteImageRowHold.ExamDeleted:
                    return EyeSuiteImageHold.ExamDeleted;

                case EyeSuiteImageRowHold.ExamNotImaging:
                    return EyeSuiteImageHold.ExamNotImaging;

                case EyeSuiteImageRowHold.PatientMissing:
                    return EyeSuiteImageHold.PatientRecordMissing;

                case EyeSuiteImageRowHold.UndefinedPatient:
                    return EyeSuiteImageHold.UndefinedPatient;

                case EyeSuiteImageRowHold.PatientDeleted:
                    return EyeSuiteImageHold.PatientDeleted;
            }

            if (image.CaptureTime == null)
            {
                // Before the clock is consulted at all: with nothing valid to convert, the clock
                // would otherwise be the reason the photograph is held back, and the wrong one.
                return EyeSuiteImageHold.MissingCaptureTime;
            }

            var captured = image.CaptureTime.Value;

            if (!EyeSuiteExamTime.IsPlausible(captured, nowLocal))
            {
                return EyeSuiteImageHold.ImplausibleCaptureTime;
            }

            var patientReason = EyeSuiteIdentity.PatientReasonFor(patient, () => captured);
            if (patientReason != EyeSuiteHoldReason.None)
            {
                return FromPatientReason(patientReason);
            }

            switch (EyeSuiteImageGate.CheckType(image, gate))
            {
                case EyeSuiteImageGateVerdict.Video:
                    return EyeSuiteImageHold.Video;
                case EyeSuiteImageGateVerdict.ExtensionNotSupported:
                    return EyeSuiteImageHold.TypeNotSupported;
            }

            var candidates = EyeSuiteImagePath.Candidates(image, new EyeSuiteImageRoots
            {
                SavesOnThisPc = true,
                AlternateRoot = "\\\\probe\\probe\\"
            }, true);

            if (EyeSuiteImagePath.FileName(image) == null || candidates.Count == 0 ||
                candidates.All(candidate => candidate.IsSkipped))
            {
                return EyeSuiteImageHold.FileNameMissing;
            }

            return EyeSuiteImageHold.None;
        }

        /// <summary>
        /// The patient row a photograph is resolved against, or null when the photograph's visit or
        /// patient was not found.
        /// </summary>
        internal static EyeSuitePatientRow PatientRowOf(EyeSuiteImageRecord image, int? patientGender)
        {
            if (image == null || !image.ExamFound || !image.PatientFound)
            {
                return null;
            }

            return new EyeSuitePatientRow
            {
                PatientKey = image.PatientKey,
                PatientId = image.PatientId,
                LastName = image.LastName,
                FirstName = image.FirstName,
                BirthDate = image.BirthDate,
                GenderCode = patientGender ?? 0,
                Deleted = image.PatientDeleted,
                Uuid = image.PatientUuid
            };
        }

        /// <summary>
        /// Which device a photograph is filed under. The member's choice wins when there is one;
        /// otherwise EyeSuite's own name from the image's camera column; "" or an Octopus name
        /// becomes <see cref="DefaultDeviceName"/>.
        /// <para>
        /// A name already filed with is used as it is spelled there. A name that would still file
        /// under Octopus's device is replaced by the default name as it is filed with, and only when
        /// that is unsafe too by <see cref="FallbackDeviceName"/>.
        /// </para>
        /// </summary>
        public static string DeviceNameFor(
            EyeSuiteImageRecord image,
            string chosenDevice,
            IEnumerable<string> existingDevices)
        {
            string name;
            if (!string.IsNullOrWhiteSpace(chosenDevice))
            {
                name = chosenDevice.Trim();
            }
            else
            {
                string fromEyeSuite = (image == null ? null : (image.Device ?? string.Empty).Trim());
                name = string.IsNullOrEmpty(fromEyeSuite) || IsOctopusName(fromEyeSuite)
                    ? DefaultDeviceName
                    : fromEyeSuite;
            }

            var existing = (existingDevices ?? Enumerable.Empty<string>())
                .Where(existingName => !string.IsNullOrWhiteSpace(existingName))
                .Select(existingName => existingName.Trim())
                .ToList();

            var fileAs = MatchExisting(name, existing);
            if (IsSafeDeviceName(fileAs, existing)) return fileAs;

            // The name itself would cluster with Octopus's set: use the default name, but only
            // when it is clean itself.
            name = MatchExisting(DefaultDeviceName, existing);
            return IsSafeDeviceName(name, existing) ? name : FallbackDeviceName;
        }

        /// <summary>
        /// What writing a photograph under the wanted device name says to the member, or null
        /// when it files under the name it was given.
        /// </summary>
        public static string DeviceReplacedNote(
            EyeSuiteImageRecord image,
            string chosenDevice,
            IEnumerable<string> existingDevices)
        {
            var existing = (existingDevices ?? Enumerable.Empty<string>())
                .Where(existingName => !string.IsNullOrWhiteSpace(existingName))
                .Select(existingName => existingName.Trim())
                .ToList();

            bool chosen = !string.IsNullOrWhiteSpace(chosenDevice);
            string wanted = chosen
                ? chosenDevice.Trim()
                : image == null ? null : (image.Device ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(wanted)) return null;

            var fileAs = DeviceNameFor(image, chosenDevice, existing);
            var octopus = existing.FirstOrDefault(name =>
                IsOctopusName(name)
                && name.IndexOf(MatchExisting(wanted, existing), StringComparison.OrdinalIgnoreCase) >= 0);

            if (string.Equals(fileAs, MatchExisting(wanted, existing), StringComparison.OrdinalIgnoreCase)
                || (octopus == null && !IsOctopusName(wanted)))
            {
                return null;
            }

            return (chosen ? "The chosen device '" : "EyeSuite's device name '")
                + wanted + "' "
                + (octopus != null
                    ? "is part of the Octopus device's name '" + octopus + "'"
                    : "names the Octopus")
                + ", and DradeZa would file the photos under the Octopus, so they go to '"
                + fileAs + "' instead.";
        }

        /// <summary>Whether a device name would keep the photographs out of the Octopus's set.</summary>
        public static bool IsSafeDeviceName(string name, IEnumerable<string> existingDevices)
        {
            if (string.IsNullOrWhiteSpace(name) || IsOctopusName(name)) return false;

            var trimmed = name.Trim();
            return !(existingDevices ?? Enumerable.Empty<string>()).Any(existing =>
                existing != null && IsOctopusName(existing)
                && existing.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsOctopusName(string name)
        {
            return name != null && name.IndexOf("Octopus", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The name already filed with that equals the wanted one, or else holds it, instead of the
        /// differently spelled one the member typed; an Octopus name is never taken.
        /// </summary>
        private static string MatchExisting(
            string wanted,
            IReadOnlyList<string> existing)
        {
            foreach (var name in existing)
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase) && !IsOctopusName(name))
                    return name;

            foreach (var name in existing)
                if (name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 && !IsOctopusName(name))
                    return name;

            return wanted;
        }

        /// <summary>
        /// This identity as the row shape the rest of the pipeline reads, or null when it is not
        /// resolved. The sex is absent when it is not known.
        /// </summary>
        public Dictionary<string, string> ToExtractedData(string deviceName)
        {
            if (!IsResolved) return null;

            var data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "device", string.IsNullOrWhiteSpace(deviceName) ? DefaultDeviceName : deviceName.Trim() },
                { "emrid", string.Empty },
                { "firstname", FirstName },
                { "lastname", LastName },
                { "dob", IngestDateParsing.ConvertDOBToMillis(DateOfBirth.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "eye", Eye ?? "OU" },
                { "capturedate", IngestDateParsing.ConvertDateTimeToMillis(CapturedAt.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) }
            };

            if (Sex != null)
            {
                data.Add("sex", Sex);
            }

            MultiPageHandoff.Mark(data);
            return data;
        }

        /// <summary>
        /// A short reason for the status command.
        /// </summary>
        public static string HoldWords(EyeSuiteImageHold hold)
        {
            switch (hold)
            {
                case EyeSuiteImageHold.None:
                    return null;

                case EyeSuiteImageHold.ImageDeleted:
                    return "deleted in EyeSuite";

                case EyeSuiteImageHold.ExamMissing:
                    return "its EyeSuite visit is missing";

                case EyeSuiteImageHold.ExamDeleted:
                    return "its EyeSuite visit is deleted";

                case EyeSuiteImageHold.ExamNotImaging:
                    return "filed under a visit that is not a photo visit";

                case EyeSuiteImageHold.PatientRecordMissing:
                    return "no patient record in EyeSuite";

                case EyeSuiteImageHold.UndefinedPatient:
                    return "not yet filed to a patient in EyeSuite";

                case EyeSuiteImageHold.PatientDeleted:
                    return "the patient is deleted in EyeSuite";

                case EyeSuiteImageHold.MissingLastName:
                    return "no last name in EyeSuite";

                case EyeSuiteImageHold.MissingFirstName:
                    return "no first name in EyeSuite";

                case EyeSuiteImageHold.MissingOrInvalidBirthDate:
                    return "no birth date in EyeSuite";

                case EyeSuiteImageHold.MissingCaptureTime:
                    return "no time in EyeSuite";

                case EyeSuiteImageHold.ImplausibleCaptureTime:
                    return "EyeSuite's time for it is not possible";

                case EyeSuiteImageHold.Video:
                    return "videos are not sent";

                case EyeSuiteImageHold.TypeNotSupported:
                    return "this file type is not sent";

                case EyeSuiteImageHold.FileNameMissing:
                    return "EyeSuite has no usable file name for it";

                case EyeSuiteImageHold.MovedToAnotherPatient:
                    return "moved to another patient in EyeSuite after it was sent";

                case EyeSuiteImageHold.ImageNumberReused:
                    return "EyeSuite reused its number for another photo";

                case EyeSuiteImageHold.FileTooLarge:
                    return "the file is too large";

                case EyeSuiteImageHold.FileAltered:
                    return "the file differs from EyeSuite's record";

                case EyeSuiteImageHold.FileUnavailable:
                    return "its file could not be found for hours";

                case EyeSuiteImageHold.NoChecksumOnDrivePath:
                    return "no checksum from EyeSuite, and it was saved on a drive";

                case EyeSuiteImageHold.SaveRetryingFromUnsaved:
                    return "save failed, retrying from this PC's unsaved list";

                case EyeSuiteImageHold.SaveFailedNeedsPerson:
                    return "save failed: needs a person";

                default:
                    // A new hold that is not given words yet reads as held back, never as nothing.
                    return "held back";
            }
        }

        /// <summary>
        /// A sentence for the status window, worded for a photo that goes by itself once it is fixed.
        /// </summary>
        public static string HoldSentence(EyeSuiteImageHold hold)
        {
            return HoldSentence(hold, true);
        }

        /// <summary>
        /// A sentence for the status window. A line for a photo that goes by itself once fixed says so
        /// (<paramref name="goesByItself"/>); one that does not says "then press Send now" instead.
        /// </summary>
        public static string HoldSentence(EyeSuiteImageHold hold, bool goesByItself)
        {
            switch (hold)
            {
                case EyeSuiteImageHold.UndefinedPatient:
                    return "This photo was taken without a patient. File it to the right patient in EyeSuite; "
                        + (goesByItself ? "it then goes by itself." : "then press Send now (it is older than 'Also bring in exams from').");

                case EyeSuiteImageHold.MissingLastName:
                case EyeSuiteImageHold.MissingFirstName:
                case EyeSuiteImageHold.MissingOrInvalidBirthDate:
                    return "The patient's name or birth date is missing in EyeSuite. Fix it in EyeSuite; "
                        + (goesByItself ? "the photo then goes by itself." : "then press Send now (it is older than 'Also bring in exams from').");

                case EyeSuiteImageHold.FileUnavailable:
                    return "DradeZa could not find this photo's file for more than 6 hours, so the other photos go first. "
                        + "It is looked for again every 6 hours" + (goesByItself ? " and goes by itself once the file is back" : string.Empty)
                        + ". Choose the folder EyeSuite saves photos in, or press Send now to look at once.";

                case EyeSuiteImageHold.NoChecksumOnDrivePath:
                    return "EyeSuite stored no checksum for this photo and saved it on a drive (C:\\...). "
                        + "EyeSuite's photo folder is the same on every PC, so without a checksum DradeZa cannot tell this photo's file "
                        + "from another PC's. If every PC that takes photos saves them on this PC, tick that box on the EyeSuite card; "
                        + (goesByItself ? "the photo then goes by itself." : "then press Send now.");

                case EyeSuiteImageHold.Video:
                    return "Videos are counted but not sent yet.";

                case EyeSuiteImageHold.TypeNotSupported:
                    return "Only JPG, PNG, BMP and TIF photos are sent.";

                case EyeSuiteImageHold.MovedToAnotherPatient:
                    return "This photo was sent, then moved to another patient in EyeSuite. It is never sent again by itself. Press Send again to send it to the new patient.";

                case EyeSuiteImageHold.ImageNumberReused:
                    return "EyeSuite gave this photo's number to another photo. Press Send now to send this one.";

                case EyeSuiteImageHold.FileTooLarge:
                    return "The photo's file is larger than 40 MB, so it is not sent.";

                case EyeSuiteImageHold.FileAltered:
                    return "The photo's file is not the one EyeSuite recorded (EyeSuite would say 'Image has been altered'). It is never sent as this photo.";

                case EyeSuiteImageHold.SaveRetryingFromUnsaved:
                    return "DradeZa could not save this photo after it was handed over. Its copy waits in this PC's unsaved list and is tried again from there by itself (the same image, so never twice). It is not counted as sent.";

                case EyeSuiteImageHold.SaveFailedNeedsPerson:
                    return "DradeZa could not save this photo and will not try again by itself. Press Send now: its unsaved copy on this PC is withdrawn, then it is sent afresh.";

                default:
                    // every hold that says nothing more than what it is
                    string words = HoldWords(hold);
                    return words == null ? null : "Held back: " + words + ".";
            }
        }

        /// <summary>One patient blocker maps onto one image blocker, with the same words.</summary>
        private static EyeSuiteImageHold FromPatientReason(EyeSuiteHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteHoldReason.PatientRecordMissing:
                    return EyeSuiteImageHold.PatientRecordMissing;

                case EyeSuiteHoldReason.UndefinedPatient:
                    return EyeSuiteImageHold.UndefinedPatient;

                case EyeSuiteHoldReason.PatientDeleted:
                    return EyeSuiteImageHold.PatientDeleted;

                case EyeSuiteHoldReason.MissingLastName:
                    return EyeSuiteImageHold.MissingLastName;

                case EyeSuiteHoldReason.MissingFirstName:
                    return EyeSuiteImageHold.MissingFirstName;

                default:
                    return EyeSuiteImageHold.MissingOrInvalidBirthDate;
            }
        }
    }
}
