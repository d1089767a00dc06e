using System;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The retry clock for work that owes IAWEB something and could not deliver on this pass:
    /// exponential from a minute to an hour, never further apart.
    ///
    /// A row the VM refuses outright must not be resubmitted every pass; the one-hour cap keeps
    /// a row that resolves later in the day delivered the same day.
    /// </summary>
    public static class OwedBackoff
    {
        public static readonly TimeSpan First = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan Max = TimeSpan.FromHours(1);

        /// <summary>
        /// The wait before retry number <paramref name="attempts"/>: the first attempt waits a
        /// minute, and each failure after that doubles it, capped at an hour. Shifted rather
        /// than Math.Pow-ed so the sequence is exact, and clamped before the shift could
        /// overflow a long.
        /// </summary>
        public static TimeSpan Delay(int attempts)
        {
            if (attempts <= 1)
            {
                return First;
            }

            int doublings = Math.Min(attempts - 1, 16);
            long ticks = First.Ticks << doublings;
            return ticks < Max.Ticks ? TimeSpan.FromTicks(ticks) : Max;
        }
    }

    /// <summary>
    /// The status card's line for unresolved owed items, and the setting its link names.
    /// Invisible at a count of 0. The noun is singular for one item and plural otherwise.
    /// </summary>
    public sealed class OwedCardLine
    {
        public static readonly OwedCardLine None = new OwedCardLine(false, string.Empty, null);

        private OwedCardLine(bool visible, string text, string linkText)
        {
            Visible = visible;
            Text = text;
            LinkText = linkText;
        }

        public bool Visible { get; }

        /// <summary>Ends with "Setting:" so the LinkText can follow it in the same label.</summary>
        public string Text { get; }

        public string LinkText { get; }

        /// <summary>
        /// The line for an owed-item count, worded with the singular or plural noun, and the
        /// setting named after the colon; no line at all for a count of zero or less.
        /// </summary>
        public static OwedCardLine For(int owed, string singular, string plural, string settingName)
        {
            if (owed <= 0)
            {
                return None;
            }

            string noun = owed == 1 ? singular : plural;
            string text = owed.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                + " " + noun + " not in DradeZa yet. DradeZa tries again "
                + "by itself, at most an hour apart. Setting:";
            return new OwedCardLine(
                true, text, string.IsNullOrWhiteSpace(settingName) ? null : settingName.Trim());
        }
    }
}
