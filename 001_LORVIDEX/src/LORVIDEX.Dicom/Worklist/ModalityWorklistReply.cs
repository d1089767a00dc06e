using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using FellowOakDicom;

namespace LORVIDEX.Dicom.Worklist
{
    /// <summary>
    /// Builds and completes MODALITY WORKLIST C-FIND replies.
    /// </summary>
    /// <remarks>
    /// Reply text that needs non-ASCII characters is declared with
    /// Specific Character Set = ISO_IR 192 (UTF-8), unless the request names a single
    /// repertoire that can be echoed.
    /// </remarks>
    public static class ModalityWorklistReply
    {
        /// <summary>Specific Character Set value for UTF-8-encoded reply text.</summary>
        public const string Utf8CharacterSet = "ISO_IR 192";

        private static readonly HashSet<string> EchoableCharacterSets =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ISO_IR 100", "ISO_IR 101", "ISO_IR 109", "ISO_IR 110", "ISO_IR 144",
                "ISO_IR 127", "ISO_IR 126", "ISO_IR 138", "ISO_IR 148", "ISO_IR 13",
                "ISO_IR 166", Utf8CharacterSet, "GB18030", "GBK",
            };

        /// <summary>Modality used when no fallback modality is given.</summary>
        public const string UnknownModality = "OT";

        private static readonly DicomTag[] ZenlelioMandatoryItemTags =
        {
            DicomTag.PatientName,
            DicomTag.PatientID,
            DicomTag.StudyInstanceUID,
            DicomTag.RequestedProcedureID,
        };

        private static readonly DicomTag[] ZenlelioMandatoryStepTags =
        {
            DicomTag.ScheduledStationAETitle,
            DicomTag.ScheduledProcedureStepStartDate,
            DicomTag.ScheduledProcedureStepStartTime,
            DicomTag.Modality,
            DicomTag.ScheduledProcedureStepID,
        };

        /// <summary>VRs whose request keys are echoed as empty reply elements.</summary>
        private static readonly HashSet<string> EchoableVrCodes =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT",
                "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT",
            };

        /// <summary>
        /// Choose Specific Character Set for a formed pending item. The request's single
        /// repertoire is echoed when it is an echoable one; otherwise ISO_IR 192 is chosen
        /// when any row text needs non-ASCII characters, else null.
        /// </summary>
        public static string ChooseCharacterSet(DicomDataset request, params string[] rowTexts)
        {
            if (request != null && request.Contains(DicomTag.SpecificCharacterSet))
            {
                var requested = new List<string>();
                try
                {
                    var values = request.GetValues<string>(DicomTag.SpecificCharacterSet) ?? new string[0];
                    foreach (string value in values)
                    {
                        string normalized = Normalize(value);
                        if (normalized != null) requested.Add(normalized);
                    }
                }
                catch (Exception)
                {
                    requested.Clear();
                }
                if (requested.Count == 1 && EchoableCharacterSets.Contains(requested[0]))
                    return requested[0].ToUpperInvariant();
            }

            if (rowTexts != null)
            {
                foreach (string text in rowTexts)
                {
                    if (text == null) continue;
                    for (int i = 0; i < text.Length; i++)
                        if (text[i] > 0x7F) return Utf8CharacterSet;
                }
            }
            return null;
        }

        /// <summary>New reply item carrying the chosen Specific Character Set.</summary>
        public static DicomDataset NewItem(string characterSet)
        {
            var item = new DicomDataset();
            string normalized = Normalize(characterSet);
            if (normalized != null)
                item.Add(DicomTag.SpecificCharacterSet, normalized);
            return item;
        }

        /// <summary>
        /// Stable 2.25 StudyInstanceUID derived from location, patient, scheduled date and
        /// calling AE title.
        /// </summary>
        public static string StudyInstanceUidFor(string locationId, string patientSourceId,
            string scheduledDate, string callingAeTitle)
        {
            string input = string.Join("|",
                "mwl-study",
                Normalize(locationId) ?? string.Empty,
                (Normalize(patientSourceId) ?? string.Empty).ToLowerInvariant(),
                Normalize(scheduledDate) ?? string.Empty,
                (Normalize(callingAeTitle) ?? string.Empty).ToUpperInvariant());
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            }

            byte[] value = new byte[17];
            for (int i = 0; i < 16; i++) value[i] = hash[15 - i];
            value[15] &= 0x7F; // keep the little-endian integer non-negative.
            value[16] = 0;     // force a positive BigInteger.

            var number = new System.Numerics.BigInteger(value);
            if (number.IsZero) number = System.Numerics.BigInteger.One;
            return "2.25." + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fill a missing StudyInstanceUID and step Modality on a pending item and, when a
        /// request is given, echo its missing keys. IssuerOfPatientID is not set here.
        /// </summary>
        public static void Complete(DicomDataset request, DicomDataset reply,
            string studyInstanceUid, string fallbackModality)
        {
            if (reply == null) return;

            if (!HasValue(reply, DicomTag.StudyInstanceUID) && IsValidUid(studyInstanceUid))
                reply.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);

            DicomDataset replyStep = FirstItem(reply, DicomTag.ScheduledProcedureStepSequence);
            if (replyStep != null && !HasValue(replyStep, DicomTag.Modality))
            {
                string modality = Normalize(fallbackModality) ?? UnknownModality;
                replyStep.AddOrUpdate(DicomTag.Modality,
                    modality.Length <= 16 ? modality : modality.Substring(0, 16));
            }

            if (request == null) return;

            EchoMissingKeys(request, reply);

            DicomDataset requestStep = FirstItem(request, DicomTag.ScheduledProcedureStepSequence);
            if (requestStep != null && replyStep != null)
                EchoMissingKeys(requestStep, replyStep);
        }

        /// <summary>
        /// Set IssuerOfPatientID on the reply from <see cref="ChooseIssuer(DicomDataset, string)"/>
        /// when it has none. True when a value was set.
        /// </summary>
        public static bool ApplyIssuerOfPatientId(DicomDataset request, DicomDataset reply,
            string rawDeviceIssuer)
        {
            if (reply == null || HasValue(reply, DicomTag.IssuerOfPatientID)) return false;
            string issuer = ChooseIssuer(request, rawDeviceIssuer);
            if (issuer == null) return false;
            reply.AddOrUpdate(DicomTag.IssuerOfPatientID, issuer);
            return true;
        }

        /// <summary>
        /// Choose IssuerOfPatientID for a pending reply, or null to leave it absent. Only a
        /// request carrying the issuer key gets one. An empty or universal request issuer takes
        /// the sendable device issuer; a wildcard request issuer confirms the device issuer only
        /// when it matches; a literal request issuer is echoed unless it differs from the
        /// device issuer, which sets <paramref name="conflict"/>.
        /// </summary>
        public static string ChooseIssuer(DicomDataset request, string deviceIssuer, out bool conflict)
        {
            conflict = false;
            if (request == null || !request.Contains(DicomTag.IssuerOfPatientID)) return null;

            string requested = null;
            try
            {
                requested = Normalize(request.GetSingleValueOrDefault(
                    DicomTag.IssuerOfPatientID, (string)null));
            }
            catch (Exception)
            {
                requested = null;
            }

            string config = Normalize(deviceIssuer);
            if (config != null && !IsSendableLo(config)) config = null;

            if (requested == null || IsUniversal(requested)) return config;

            if (requested.IndexOf('*') >= 0 || requested.IndexOf('?') >= 0)
            {
                if (config == null || !QueryRetrieve.PatientSearchKeys.MatchesValue(requested, config))
                    return null;
                return config;
            }

            if (!IsSendableLo(requested)) return null;
            if (config == null || string.Equals(requested, config, StringComparison.OrdinalIgnoreCase))
                return requested;

            conflict = true;
            return null;
        }

        /// <summary>
        /// Choose IssuerOfPatientID without conflict reporting.
        /// </summary>
        public static string ChooseIssuer(DicomDataset request, string deviceIssuer)
        {
            bool ignored;
            return ChooseIssuer(request, deviceIssuer, out ignored);
        }

        private static bool IsUniversal(string value)
        {
            foreach (char c in value)
            {
                if (c != '*') return false;
            }
            return true;
        }

        private static bool IsSendableLo(string value)
        {
            if (value.Length > 64) return false;
            foreach (char c in value)
            {
                if (c == '\\' || char.IsControl(c)) return false;
            }
            return true;
        }

        /// <summary>Add the request's echoable keys that the reply lacks, as empty elements.</summary>
        public static void EchoRequestedKeys(DicomDataset request, DicomDataset reply)
        {
            if (request == null || reply == null) return;
            EchoMissingKeys(request, reply);
        }

        /// <summary>
        /// True when the request names no literal StudyInstanceUID, or the reply's
        /// StudyInstanceUID is one of those the request names.
        /// </summary>
        public static bool MatchesRequestedStudyUid(DicomDataset request, DicomDataset reply)
        {
            IReadOnlyList<string> uids = RequestedStudyUids(request);
            if (uids == null) return true;
            try
            {
                string value = reply != null && reply.Contains(DicomTag.StudyInstanceUID)
                    ? Normalize(reply.GetString(DicomTag.StudyInstanceUID))
                    : null;
                return value != null && Contains(uids, value);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The request's non-empty StudyInstanceUIDs, or null when there are none or any of
        /// them holds a wildcard.
        /// </summary>
        public static IReadOnlyList<string> RequestedStudyUids(DicomDataset request)
        {
            try
            {
                if (request == null || !request.Contains(DicomTag.StudyInstanceUID)) return null;
                var uids = new List<string>();
                var values = request.GetValues<string>(DicomTag.StudyInstanceUID) ?? new string[0];
                foreach (string raw in values)
                {
                    string value = Normalize(raw);
                    if (value == null) continue;
                    if (value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0) return null;
                    uids.Add(value);
                }
                return uids.Count == 0 ? null : uids;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool Contains(IReadOnlyList<string> values, string value)
        {
            foreach (string candidate in values)
                if (string.Equals(candidate, value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Keys a reply item must carry for Zenlelio devices: patient, study and requested
        /// procedure keys at the top level, and station, start date/time, modality and step id
        /// in the first Scheduled Procedure Step item, plus a description or code item for
        /// both the requested procedure and the scheduled step.
        /// Returns the missing key keywords; empty when complete.
        /// </summary>
        public static IReadOnlyList<string> MissingZenlelioRequiredKeys(DicomDataset reply)
        {
            try { return MissingZenlelioRequiredKeysCore(reply); }
            catch (Exception) { return new[] { "(check-failed)" }; }
        }

        private static IReadOnlyList<string> MissingZenlelioRequiredKeysCore(DicomDataset reply)
        {
            var missing = new List<string>();
            if (reply == null)
            {
                missing.Add("(no item)");
                return missing;
            }

            foreach (DicomTag tag in ZenlelioMandatoryItemTags)
            {
                if (!HasValue(reply, tag)) missing.Add(tag.DictionaryEntry.Keyword);
            }

            // The requested procedure needs a description or a code item.
            bool requestedOk = HasValue(reply, DicomTag.RequestedProcedureDescription)
                || HasItems(reply, DicomTag.RequestedProcedureCodeSequence);
            if (!requestedOk) missing.Add("RequestedProcedureDescription|RequestedProcedureCodeSequence");

            DicomDataset replyStep = FirstItem(reply, DicomTag.ScheduledProcedureStepSequence);
            if (replyStep == null)
            {
                missing.Add(DicomTag.ScheduledProcedureStepSequence.DictionaryEntry.Keyword);
                return missing;
            }

            foreach (DicomTag tag in ZenlelioMandatoryStepTags)
            {
                if (!HasValue(replyStep, tag)) missing.Add(tag.DictionaryEntry.Keyword);
            }

            // The scheduled step needs a description or a protocol code item.
            bool stepDescriptionOk = HasValue(replyStep, DicomTag.ScheduledProcedureStepDescription)
                || HasItems(replyStep, DicomTag.ScheduledProtocolCodeSequence);
            if (!stepDescriptionOk) missing.Add("ScheduledProcedureStepDescription|ScheduledProtocolCodeSequence");

            return missing;
        }

        /// <summary>
        /// Short description of the request's character set and first scheduled step keys,
        /// each value cut to 32 characters.
        /// </summary>
        public static string DescribeRequestedStep(DicomDataset request)
        {
            try { return DescribeRequestedStepCore(request); }
            catch (Exception) { return "(unreadable)"; }
        }

        private static string DescribeRequestedStepCore(DicomDataset request)
        {
            var parts = new List<string> { "SpecificCharacterSet=" + DescribeCharacterSet(request) };
            DicomDataset step = FirstItem(request, DicomTag.ScheduledProcedureStepSequence);
            if (step == null)
            {
                parts.Add("(no step)");
                return string.Join(";", parts);
            }

            AppendStepKey(parts, step, DicomTag.ScheduledStationAETitle);
            AppendStepKey(parts, step, DicomTag.ScheduledStationName);
            AppendStepKey(parts, step, DicomTag.ScheduledProcedureStepStartDate);
            AppendStepKey(parts, step, DicomTag.ScheduledProcedureStepStartTime);
            AppendStepKey(parts, step, DicomTag.Modality);

            return string.Join(";", parts);
        }

        /// <summary>
        /// The request's Specific Character Set values joined with "/", cut to 32 characters.
        /// </summary>
        private static string DescribeCharacterSet(DicomDataset request)
        {
            if (request == null || !request.Contains(DicomTag.SpecificCharacterSet)) return "(absent)";
            string value;
            try { value = string.Join("/", request.GetValues<string>(DicomTag.SpecificCharacterSet) ?? new string[0]); }
            catch (Exception) { value = "(unreadable)"; }
            value = value.Trim();
            return value.Length <= 32 ? value : value.Substring(0, 32);
        }

        private static void AppendStepKey(List<string> parts, DicomDataset step, DicomTag tag)
        {
            if (!step.Contains(tag)) return;
            string value;
            try { value = step.GetString(tag) ?? string.Empty; }
            catch (Exception) { value = string.Empty; }
            value = value.Trim();
            if (value.Length > 32) value = value.Substring(0, 32);
            parts.Add(tag.DictionaryEntry.Keyword + "=" + value);
        }

        // --- Echo ---------------------------------------------------------------------

        /// <summary>
        /// Add an empty element for every public, non-sequence source key of an echoable VR
        /// that the target lacks.
        /// </summary>
        private static void EchoMissingKeys(DicomDataset source, DicomDataset target)
        {
            foreach (DicomItem item in source)
            {
                DicomTag tag = item.Tag;
                if (tag == null || tag.IsPrivate || tag.Group == 2) continue;
                if (tag == DicomTag.SpecificCharacterSet) continue;
                if (item is DicomSequence) continue;
                if (target.Contains(tag)) continue;

                DicomVR vr = item.ValueRepresentation;
                if (vr == null || !EchoableVrCodes.Contains(vr.Code)) continue;

                try
                {
                    target.AddOrUpdate(vr, tag, new string[0]);
                }
                catch (Exception)
                {
                    // Best-effort only; a key that cannot be added stays absent.
                }
            }
        }

        private static DicomDataset FirstItem(DicomDataset dataset, DicomTag sequenceTag)
        {
            if (dataset == null) return null;
            DicomSequence sequence;
            if (!dataset.TryGetSequence(sequenceTag, out sequence) || sequence == null ||
                sequence.Items.Count == 0) return null;
            return sequence.Items[0];
        }

        private static bool HasItems(DicomDataset dataset, DicomTag sequenceTag)
        {
            return FirstItem(dataset, sequenceTag) != null;
        }

        private static bool HasValue(DicomDataset dataset, DicomTag tag)
        {
            if (dataset == null || !dataset.Contains(tag)) return false;
            try { return !string.IsNullOrWhiteSpace(dataset.GetString(tag)); }
            catch (Exception) { return false; }
        }

        /// <summary>UID: 1-64 characters of digits and dots.</summary>
        private static bool IsValidUid(string uid)
        {
            string value = Normalize(uid);
            if (value == null || value.Length > 64) return false;
            foreach (char c in value)
            {
                if ((c < '0' || c > '9') && c != '.') return false;
            }
            return true;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
