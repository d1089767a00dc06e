/*
 * Fills in subject names, EMR ID, display label and, when absent, date of birth in a dictionary of
 * device-read values, using a mapping preset. TryApplyToExtraction requires an enabled preset, no
 * name keys already present, a non-blank emrid and a device accepted by DeviceMatchesFilter, then
 * lets the preset build a draft from the raw code. DeviceMatchesFilter compares names after
 * NormalizeDeviceName strips spaces and hyphens and upper-cases them.
 */
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// Applies a trial subject mapping preset to device-read search values: when only an EMR ID was read
    /// on a matching device and it fits the preset's pattern, first/last name, EMR ID and display label
    /// are filled from the mapped templates.
    /// </summary>
    public static class TrialSubjectTemplating
    {
        public static bool TryApplyToExtraction(IDictionary<string, string> extractedData, TrialSubjectMappingPreset preset)
        {
            return TryApplyToExtraction(extractedData, preset, out _);
        }

        public static bool TryApplyToExtraction(IDictionary<string, string> extractedData, TrialSubjectMappingPreset preset, out TrialSubjectDraft appliedDraft)
        {
            appliedDraft = null;
            if (extractedData == null || preset == null || !preset.IsEnabled)
            {
                return false;
            }

            // Either name key being present, even with an empty value, leaves the extraction
            // untouched.
            if (extractedData.ContainsKey("firstname") || extractedData.ContainsKey("lastname"))
            {
                return false;
            }

            if (!extractedData.TryGetValue("emrid", out var rawCode) || string.IsNullOrWhiteSpace(rawCode))
            {
                return false;
            }

            // A missing device key leaves deviceName null, which passes only when the filter is
            // blank.
            extractedData.TryGetValue("device", out var deviceName);
            if (!DeviceMatchesFilter(deviceName, preset.DeviceFilter))
            {
                return false;
            }

            var draft = preset.MakeDraft(rawCode);
            // A null draft means the preset rejected the raw code, and nothing is written.
            if (draft == null)
            {
                return false;
            }

            extractedData["firstname"] = draft.FirstName;
            extractedData["lastname"] = draft.LastName;
            // The raw emrid value read from the device is replaced by the draft's EmrId.
            extractedData["emrid"] = draft.EmrId;
            extractedData["trialsubjectlabel"] = draft.DisplayLabel;
            // An existing dob is kept; otherwise the draft's milliseconds are written as
            // culture-invariant digits.
            if (!extractedData.ContainsKey("dob"))
            {
                extractedData["dob"] = draft.DateOfBirthMillis.ToString(CultureInfo.InvariantCulture);
            }

            appliedDraft = draft;
            return true;
        }

        public static bool DeviceMatchesFilter(string deviceName, string deviceFilter)
        {
            if (string.IsNullOrWhiteSpace(deviceFilter))
            {
                return true;
            }

            var normalizedDevice = NormalizeDeviceName(deviceName);
            // A device name that normalizes to empty never matches a non-blank filter.
            if (normalizedDevice.Length == 0)
            {
                return false;
            }

            // The filter is a comma-separated list; for example, entries "GE-100" and " ge 100"
            // both normalize to GE100 and match device "ge-100".
            foreach (var entry in deviceFilter.Split(','))
            {
                if (NormalizeDeviceName(entry) == normalizedDevice)
                {
                    return true;
                }
            }
            return false;
        }

        private static string NormalizeDeviceName(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
        }
    }
}
