using System;
using AlbeRo.Classes;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The CIRRUS section of the settings page: its settings key, its refresh paces, the last folder test, and its notice line.</summary>
    public sealed partial class ConfigPage : Page
    {
        /// <summary>Whether the CIRRUS tab shows in the settings page (a LocalSettings value, "true"/"false").</summary>
        private const string CirrusTabVisibleSettingKey = "cirrustabvisible";

        /// <summary>How often the card's parked list is read again while the section shows.</summary>
        private static readonly TimeSpan CirrusParkedInterval = TimeSpan.FromSeconds(10);

        /// <summary>How often the card's folder line is read again while the section shows.</summary>
        private static readonly TimeSpan CirrusFolderLineInterval = TimeSpan.FromSeconds(30);

        /// <summary>How many parked scans and files the card lists at most.</summary>
        private const int CirrusParkedPageSize = 50;

        /// <summary>How long a notice under the parked count stays.</summary>
        private static readonly TimeSpan CirrusRetryNoteLifetime = TimeSpan.FromMinutes(2);

        /// <summary>The last folder test of this run, shown again when the section is opened.</summary>
        private static CirrusProbeResult sCirrusLastProbe;

        /// <summary>A notice under the card's parked count, shown for <see cref="CirrusRetryNoteLifetime"/>.</summary>
        private void UpdateCirrusHealthLine(string sentence)
        {
            mCirrusRetryNote = sentence ?? string.Empty;
            mCirrusRetryNoteUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            RenderCirrusParked();
        }

        /// <summary>A notice on the CIRRUS card: a problem on the folder test's line, anything else under the parked count.</summary>
        private void StatusM(string text, bool isProblem = false)
        {
            if (isProblem)
            {
                ShowCirrusProblem(text);
            }
            else
            {
                UpdateCirrusHealthLine(text);
            }
        }
    }
}
