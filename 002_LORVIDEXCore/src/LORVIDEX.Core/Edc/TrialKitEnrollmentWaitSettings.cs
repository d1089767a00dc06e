using System;
using System.Globalization;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Validated enrollment-wait tuning.
    /// </summary>
    /// <remarks>
    /// Adaptive spacing: each check ramps from FirstCheckSpacingMinutes (the first
    /// FastWindowHours) to CheckSpacingMinutes. Guards:
    ///   window 1-365 days, first spacing 5-1440 minutes, slowest spacing 15-1440 minutes
    ///   and first ≤ slowest, fast window 1-720 hours.
    /// Values are strict integers in InvariantCulture; an empty value takes its default.
    /// Non-integers, out-of-range values and cross-field contradictions are refusals
    /// (null result + validationMessage).
    /// </remarks>
    public sealed class TrialKitEnrollmentWaitSettings
    {
        public const int DefaultWindowDays = 30;
        public const int MinimumWindowDays = 1;
        public const int MaximumWindowDays = 365;
        /// <summary>The first re-check is this soon after the hold.</summary>
        public const int DefaultFirstCheckSpacingMinutes = 15;
        public const int MinimumFirstCheckSpacingMinutes = 5;
        public const int MaximumFirstCheckSpacingMinutes = 1440;
        /// <summary>Re-checks run this tight for the first FastWindowHours, then back off to CheckSpacingMinutes.</summary>
        public const int DefaultFastWindowHours = 4;
        public const int MinimumFastWindowHours = 1;
        public const int MaximumFastWindowHours = 720;
        /// <summary>The slowest re-check gap.</summary>
        public const int DefaultCheckSpacingMinutes = 240;
        public const int MinimumCheckSpacingMinutes = 15;
        public const int MaximumCheckSpacingMinutes = 1440;

        /// <summary>
        /// Legacy overload: window plus one spacing; the first-check spacing and the fast
        /// window take their defaults.
        /// </summary>
        public static TrialKitEnrollmentWaitSettings Parse(string windowText, string spacingText, out string validationMessage)
        {
            return Parse(windowText, null, null, spacingText, out validationMessage);
        }

        public static TrialKitEnrollmentWaitSettings Parse(
            string windowText,
            string firstSpacingText,
            string fastWindowHoursText,
            string slowestSpacingText,
            out string validationMessage)
        {
            int windowDays;
            if (!TryParseValue(windowText, DefaultWindowDays, MinimumWindowDays, MaximumWindowDays, out windowDays))
            {
                validationMessage = "Wait for enrollment (days) must be a whole number from 1 to 365.";
                return null;
            }
            int firstSpacing;
            if (!TryParseValue(firstSpacingText, DefaultFirstCheckSpacingMinutes,
                    MinimumFirstCheckSpacingMinutes, MaximumFirstCheckSpacingMinutes, out firstSpacing))
            {
                validationMessage = "Re-check every (minutes) at first must be a whole number from 5 to 1440.";
                return null;
            }
            int fastHours;
            if (!TryParseValue(fastWindowHoursText, DefaultFastWindowHours,
                    MinimumFastWindowHours, MaximumFastWindowHours, out fastHours))
            {
                validationMessage = "For the first (hours) must be a whole number from 1 to 720.";
                return null;
            }
            int spacing;
            if (!TryParseValue(slowestSpacingText, DefaultCheckSpacingMinutes,
                    MinimumCheckSpacingMinutes, MaximumCheckSpacingMinutes, out spacing))
            {
                validationMessage = "Then slow down to every (minutes) must be a whole number from 15 to 1440.";
                return null;
            }
            if (firstSpacing > spacing)
            {
                validationMessage = "Re-check every (minutes) at first can't be larger than the slowest gap (then slow down to every "
                    + spacing + " minutes).";
                return null;
            }
            validationMessage = null;
            return new TrialKitEnrollmentWaitSettings
            {
                WindowDays = windowDays,
                FirstCheckSpacingMinutes = firstSpacing,
                FastWindowHours = fastHours,
                CheckSpacingMinutes = spacing
            };
        }

        private static bool TryParseValue(string text, int defaultValue, int minimum, int maximum, out int value)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                value = defaultValue;
                return true;
            }
            return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value >= minimum && value <= maximum;
        }

        public int WindowDays { get; set; } = DefaultWindowDays;
        public int FirstCheckSpacingMinutes { get; set; } = DefaultFirstCheckSpacingMinutes;
        public int FastWindowHours { get; set; } = DefaultFastWindowHours;
        public int CheckSpacingMinutes { get; set; } = DefaultCheckSpacingMinutes;
    }
}
