/*
 * Patient record exchanged as JSON through Newtonsoft.Json under lower-case names, plus many
 * read-only strings built from the stored fields for display. DOB and LastCaptureDate are
 * millisecond counts converted by DateTimeUtils.ConvertMillisToDateTime, while CreatedAt and
 * LastCreated are DateTimeOffset values. A DOB of 0 means unknown throughout. Most date getters
 * catch conversion errors and fall back to an empty string. The constructor also runs during
 * deserialization, so its generated Id and LocationId survive only when the JSON lacks them.
 */
using System;
using Newtonsoft.Json;
using AlbeRo.Classes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AlbeRo.Entities
{
    public class Patient
    {
        [JsonIgnore]
        public System.Guid Id
        {
            // TryParse leaves Guid.Empty when the stored string is null or not a GUID, so an
            // unparsable id reads as Guid.Empty instead of throwing.
            get { Guid.TryParse(id, out var aGuid); return aGuid; }
            set { id = value.ToString(); }
        }
        /// <summary>
        /// The GUID is serialized through this private string field, which Newtonsoft reads and
        /// writes because of its JsonProperty attribute; the public Id is ignored by JSON.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        private string id;
        [JsonIgnore]
        public string FullName { get => Firstname + " " + Lastname; }
        [JsonProperty(PropertyName = "tenantid")]
        public int TenantId { get; set; }
        [JsonProperty(PropertyName = "locationid")]
        public Guid? LocationId { get; set; }
        [JsonProperty(PropertyName = "lastname")]
        public string Lastname { get; set; }
        [JsonProperty(PropertyName = "firstname")]
        public string Firstname { get; set; }
        [JsonProperty(PropertyName = "middleinitial")]
        public string MiddleInitial { get; set; }
        /// <summary>
        /// Milliseconds passed to DateTimeUtils.ConvertMillisToDateTime; 0 is treated as no date of
        /// birth by every getter that checks it.
        /// </summary>
        [JsonProperty(PropertyName = "dob")]
        public long DOB { get; set; }
        [JsonProperty(PropertyName = "emrid")]
        public string EMRId { get; set; }
        [JsonProperty(PropertyName = "createdat")]
        public DateTimeOffset CreatedAt { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool IsHidden { get; set; }
        /// <summary>
        /// true is shown as "M", false as "F" and null as unknown; HasClinicalOutcomeFields also
        /// needs a value here.
        /// </summary>
        [JsonProperty(PropertyName = "gender")]
        public bool? Gender { get; set; }

        // Properties for patient activity
        [JsonProperty(PropertyName = "lastcapturedate")]
        public long LastCaptureDate { get; set; }         // Milliseconds
        [JsonProperty(PropertyName = "lastcreated")]
        public DateTimeOffset LastCreated { get; set; }   // Last created at
        /// <summary>
        /// Never serialized, so it only lives in memory; SortDate uses the larger of this and
        /// LastCaptureDate.
        /// </summary>
        [JsonIgnore, IgnoreDataMember]
        public long ActivityNewestCaptureMillis { get; set; }
        [JsonProperty(PropertyName = "modalitycount")]
        public int ModalityCount { get; set; }     //Modality Count
        [JsonProperty(PropertyName = "modalityname")]
        public string ModalityName { get; set; }   //Modality Name

        /// <summary>Whether the record is live or was merged into another patient.</summary>
        public enum PatientMergeState
        {
            Active,
            Merged
        }

        [JsonProperty(PropertyName = "mergestate")]
        public PatientMergeState MergeState { get; set; }

        /// <summary>"Y" when the left eye cannot be imaged: the camera then shoots the right eye only.</summary>
        [JsonProperty(PropertyName = "invalidleft")]
        public string InvalidLeft { get; set; }

        /// <summary>The newest activity of the patient (capture, upload, creation), for the newest-first lists.</summary>
        [JsonIgnore]
        public DateTimeOffset SortDate
        {
            get
            {
                // The capture time is the larger of the two millisecond fields, and 0 on both
                // means no capture.
                long captureMillis = Math.Max(LastCaptureDate, ActivityNewestCaptureMillis);
                // Defaults compare as DateTimeOffset.MinValue, so an unset LastCreated loses to
                // CreatedAt.
                DateTimeOffset newest = LastCreated > CreatedAt ? LastCreated : CreatedAt;
                // The capture time replaces the creation date only when it is later. For example,
                // with no captures the result is simply the later of LastCreated and CreatedAt.
                if (captureMillis > 0)
                {
                    DateTimeOffset captured = DateTimeOffset.FromUnixTimeMilliseconds(captureMillis);
                    newest = captured > newest ? captured : newest;
                }
                return newest;
            }
        }

        /// <summary>
        /// True when the record is a full one (as GET Patient/{id} answers) rather than a list row: the date of birth
        /// and the sex a worklist entry reports are there.
        /// </summary>
        [JsonIgnore]
        public bool HasClinicalOutcomeFields => DOB != 0 && Gender.HasValue;

        // Last capture timestamp in local time
        public string LastCaptureDateLocal
        {
            get
            {
                // Returns null, not an empty string, when there is no capture date, unlike the
                // other date getters.
                string msg = null;

                if (LastCaptureDate == 0)
                    return msg;

                try
                {
                    var utc = DateTimeUtils.ConvertMillisToDateTime(LastCaptureDate);
                    // Formatted with the current culture's default date and time pattern.
                    msg = utc.ToLocalTime().ToString();
                }
                catch (Exception ex)
                {
                }

                return msg;
            }
        }

        public string ShortDOBString
        {
            get
            {
                string msg = string.Empty;
                try
                {
                    // "d" is the current culture's short date pattern, unlike GetShortDOBString's
                    // fixed MM/dd/yyyy order.
                    if (DOB != 0)
                        msg = DateTimeUtils.ConvertMillisToDateTime(DOB).ToString("d");
                }
                catch (Exception ex)
                {
                }

                return msg;
            }
        }

        public string PatientInitials
        {
            get
            {
                // IsNullOrWhiteSpace guarantees a non-blank character is left after Trim, so
                // Substring(0, 1) cannot fail. For example, "  anna " and "lee" give "AL", and two
                // blank names give "?".
                string init1 = string.IsNullOrWhiteSpace(Firstname) ? string.Empty : Firstname.Trim().Substring(0, 1);
                string init2 = string.IsNullOrWhiteSpace(Lastname) ? string.Empty : Lastname.Trim().Substring(0, 1);
                string initials = init1 + init2;
                return string.IsNullOrWhiteSpace(initials) ? "?" : initials.ToUpperInvariant();
            }
        }

        public string GenderAgeString
        {
            get
            {
                string genderShort = Gender.HasValue ? (Gender.Value ? "M" : "F") : string.Empty;
                string age = string.Empty;
                try
                {
                    if (DOB != 0)
                    {
                        var dob = DateTimeUtils.ConvertMillisToDateTime(DOB);
                        var now = DateTime.Today;
                        // Worked example: if today is 5 March, the birthday is 20 March and the
                        // year difference is 30, then now.AddYears(-30) is 5 March of the birth
                        // year. That is earlier than 20 March, so years drops to 29.
                        int years = now.Year - dob.Year;
                        if (dob.Date > now.AddYears(-years)) years--; // subtract a year if the birthday hasn't occurred this year
                        // A DOB in the future gives a negative age, which is dropped rather than
                        // shown.
                        age = years >= 0 ? years.ToString() + "y" : string.Empty;
                    }
                }
                catch (Exception)
                {
                    age = string.Empty;
                }
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(genderShort)) parts.Add(genderShort);
                if (!string.IsNullOrWhiteSpace(age)) parts.Add(age);
                // Only the non-empty parts are joined, giving for example "F - 42y", "M", or an
                // empty string when both are unknown.
                return string.Join(" - ", parts);
            }
        }

        public string GenderAgeDobString
        {
            get
            {
                string genderShort = Gender.HasValue ? (Gender.Value ? "M" : "F") : string.Empty;
                string age = string.Empty;
                // Uses the fixed MM/dd/yyyy form, so the result reads for example "M - 29y - DOB
                // 03/20/…"; the age logic below repeats GenderAgeString.
                string dobShort = GetShortDOBString();
                try
                {
                    if (DOB != 0)
                    {
                        var dob = DateTimeUtils.ConvertMillisToDateTime(DOB);
                        var now = DateTime.Today;
                        int years = now.Year - dob.Year;
                        if (dob.Date > now.AddYears(-years)) years--;
                        age = years >= 0 ? years.ToString() + "y" : string.Empty;
                    }
                }
                catch (Exception)
                {
                    age = string.Empty;
                }
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(genderShort)) parts.Add(genderShort);
                if (!string.IsNullOrWhiteSpace(age)) parts.Add(age);
                if (!string.IsNullOrWhiteSpace(dobShort)) parts.Add("DOB " + dobShort);
                return string.Join(" - ", parts);
            }
        }

        // Modality code short form (e.g., OCT -> OPHTH)
        public string ModalityCode
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ModalityName)) return string.Empty;
                var trimmed = ModalityName.Trim();
                var upper = trimmed.ToUpperInvariant();
                // These are substring tests checked in this order, so any name containing these
                // letters anywhere maps to OPHTH before the DERM and WND tests are tried.
                if (upper.Contains("OPHTH") || upper.Contains("OCT") || upper.Contains("TOMOGRAPHY")) return "OPHTH";
                if (upper.Contains("DERM") || upper.Contains("PHOTO")) return "DERM";
                if (upper.Contains("WOUND")) return "WND";

                // Without a known keyword, the code is derived from the words. "Angiography"
                // becomes "ANGIO" (first five letters of a single word), and "Fundus
                // Auto-Fluorescence" becomes "FAF" (initials). A name made only of separators
                // yields no parts and returns an empty string.
                var parts = upper.Split(new char[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1)
                {
                    return parts[0].Length <= 5 ? parts[0] : parts[0].Substring(0, 5);
                }
                string initials = string.Empty;
                foreach (var p in parts)
                {
                    if (p.Length > 0) initials += p[0];
                    if (initials.Length == 5) break; // cap at 5 chars
                }
                return initials;
            }
        }

        // === Activity UI helpers ===
        public string LastCreatedDayLabel
        {
            get
            {
                // default(DateTimeOffset) equals MinValue, so an unset LastCreated shows nothing.
                if (LastCreated == DateTimeOffset.MinValue) return string.Empty;
                var local = LastCreated.LocalDateTime;
                var today = DateTime.Today;
                if (local.Date == today) return "Today";
                if (local.Date == today.AddDays(-1)) return "Yesterday";
                // '/' in a custom format is replaced by the culture's date separator, so the label
                // is for example "3/7" with a slash separator.
                return local.ToString("M/d");
            }
        }
        public string LastCreatedTimeString
        {
            get
            {
                if (LastCreated == DateTimeOffset.MinValue) return string.Empty;
                var local = LastCreated.LocalDateTime;
                // 24-hour clock, e.g. "14:05".
                return local.ToString("HH:mm");
            }
        }

        public string LastCaptureDayLabel
        {
            get
            {
                // Zero or negative means no capture is recorded, so no label is produced.
                if (LastCaptureDate <= 0) return string.Empty;
                var utc = DateTimeUtils.ConvertMillisToDateTime(LastCaptureDate);
                var local = utc.ToLocalTime();
                var today = DateTime.Today;
                if (local.Date == today) return "Today";
                if (local.Date == today.AddDays(-1)) return "Yesterday";
                return local.ToString("M/d");
            }
        }
        public string LastCaptureTimeString
        {
            get
            {
                if (LastCaptureDate <= 0) return string.Empty;
                var utc = DateTimeUtils.ConvertMillisToDateTime(LastCaptureDate);
                var local = utc.ToLocalTime();
                // If timestamp is at midnight (likely a date-only signal), hide time to avoid clutter
                if (local.TimeOfDay == TimeSpan.Zero)
                    return string.Empty;
                return local.ToString("HH:mm");
            }
        }

        public string LastFirstToString
        {
            get
            {
                // Both names must be present; with only one of them the placeholder is still
                // returned.
                string patient = "No Patient Assigned";
                if (!string.IsNullOrWhiteSpace(Lastname) && !string.IsNullOrWhiteSpace(Firstname))
                    patient = Lastname + ", " + Firstname;
                return patient;
            }
        }
        public string LastFirstMiddleToString
        {
            get
            {
                // Names are not null-checked here, so a missing name leaves an empty side around
                // the ", ".
                string patient = Lastname + ", " + Firstname;
                if ((MiddleInitial != null) && (MiddleInitial != ""))
                    patient += " " + MiddleInitial;
                return patient;
            }
        }

        //Inline Row DOB and EmrId
        public string EmrIdDOBToString
        {
            get
            {
                string emrIdDOB = string.Empty;
                // Yields the short DOB, then four spaces and the EMR id. With no DOB the result
                // starts with those four spaces.
                if (!string.IsNullOrWhiteSpace(GetShortDOBString()))
                    emrIdDOB = GetShortDOBString();
                if (!string.IsNullOrWhiteSpace(EMRId))
                    emrIdDOB += "    " + EMRId;
                return emrIdDOB;
            }
        }
        public string ActivityMessageString
        {
            get
            {
                string msg = ModalityCount.ToString() + " " + ModalityName + " saved to " + Firstname + " " + Lastname;
                // An unparsable or empty id reads as Guid.Empty, so such records, or records
                // without a first name, get the unassigned wording.
                if ((Firstname == null) || (Id == Guid.Empty))
                    msg = ModalityCount.ToString() + " unassigned " + ModalityName + " image uploaded";
                return msg;
            }
        }

        // Default Constructor
        public Patient()
        {
            // Each new instance, including one about to be filled by deserialization, gets a fresh
            // sequential id.
            Id = Utils.GenerateSequentialUuid(Utils.SequentialGuidType.SequentialAtEnd);
            // new Guid(string) throws if App.aLocationId is null or not in a GUID format, so
            // constructing a Patient requires that value to be set first.
            LocationId = new Guid(App.aLocationId);
        }

        // Convenience method that prints out the entire record.
        public override string ToString()
        {
            string patient = Lastname + ", " + Firstname;

            if ((MiddleInitial != null) && (MiddleInitial != ""))
                patient += " " + MiddleInitial;

            if (DOB != 0)
                patient += "    " + GetShortDOBString();

            // Appended even when EMRId is null, since string concatenation treats null as empty,
            // so the result always ends with the four spaces.
            patient += "    " + EMRId;

            return patient;
        }

        public string GetDOBString()
        {
            string msg = string.Empty;

            try
            {
                // "D" is the culture's long date pattern. Unlike GetShortDOBString, a zero DOB is
                // not skipped here.
                msg = DateTimeUtils.ConvertMillisToDateTime(DOB).ToString("D");
            }
            catch (Exception ex)
            {
            }

            return msg;
        }

        public string GetShortDOBString()
        {
            string msg = string.Empty;

            try
            {
                if (DOB != 0)
                    msg = DateTimeUtils.ConvertMillisToDateTime(DOB).ToString("MM/dd/yyyy");
            }
            catch (Exception ex)
            {
            }

            return msg;
        }

        public string GetShortDOB2String()
        {
            string msg = string.Empty;

            try
            {
                var dt = DateTimeUtils.ConvertMillisToDateTime(DOB);
                // No zero padding, so month 3 and day 7 give "3-7-" followed by the year.
                msg = dt.Month.ToString() + "-" + dt.Day.ToString() + "-" + dt.Year.ToString();
            }
            catch (Exception ex)
            {
            }

            return msg;
        }
    }
}
