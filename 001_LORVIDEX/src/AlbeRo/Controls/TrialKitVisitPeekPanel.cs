using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlbeRo.Classes;
using LORVIDEX.Core.Edc;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Controls
{
    /// <summary>
    /// The gallery's small read-only view of a trial subject's TrialKit visit schedule: each visit with
    /// its window and whether its imaging form is already filled. Hidden unless TrialKit sending is on,
    /// the patient is a trial subject and the study answered with a schedule.
    /// </summary>
    public sealed class TrialKitVisitPeekPanel : UserControl
    {
        private readonly StackPanel mRows = new StackPanel();
        private int mGeneration;

        public TrialKitVisitPeekPanel()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            root.Children.Add(new TextBlock { Text = "TrialKit visits", FontWeight = Windows.UI.Text.FontWeights.SemiBold });
            root.Children.Add(mRows);
            Content = root;
            Visibility = Visibility.Collapsed;
        }

        /// <summary>Shows the schedule of this patient's trial subject, or hides the panel.</summary>
        public async void LoadForEmr(string emrId)
        {
            int generation = Interlocked.Increment(ref mGeneration);
            Visibility = Visibility.Collapsed;
            mRows.Children.Clear();
            if (!App.aTrialKitEnabled || string.IsNullOrWhiteSpace(emrId)
                || App.aTrialSubjectPreset == null || !App.aTrialSubjectPreset.IsEnabled || !App.aTrialSubjectPreset.MatchesCode(emrId))
                return;

            TrialKitVisitPeekReadResult result = await TrialKitService.PeekVisitScheduleAsync(emrId);
            if (generation != Volatile.Read(ref mGeneration) || result == null || !result.SubjectFound || result.Rows == null || result.Rows.Count == 0)
                return;

            string formId = (App.aTrialKitFormId ?? string.Empty).Trim();
            foreach (var visit in result.Rows.GroupBy(r => r.IntervalId))
            {
                TrialKitScheduledForm first = visit.First();
                TrialKitScheduledForm imaging = visit.FirstOrDefault(r => string.Equals(r.FormId, formId, StringComparison.OrdinalIgnoreCase)) ?? first;
                string window = first.WindowStart.HasValue
                    ? first.WindowStart.Value.ToString("d", CultureInfo.CurrentCulture)
                        + (first.WindowEnd.HasValue && first.WindowEnd != first.WindowStart ? " – " + first.WindowEnd.Value.ToString("d", CultureInfo.CurrentCulture) : string.Empty)
                    : "no window";
                string state = imaging.RecordDate.HasValue
                    ? "record " + imaging.RecordDate.Value.ToString("d", CultureInfo.CurrentCulture)
                    : imaging.FormStatus > 0 ? "started" : "open";
                mRows.Children.Add(new TextBlock
                {
                    Text = (first.IntervalName ?? ("visit " + first.IntervalId)) + " · " + window + " · " + state,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            Visibility = Visibility.Visible;
        }
    }
}
