/*
 * Builds four health rows in code and fills them from one site reading, re-read every three
 * seconds while the card is loaded. Each refresh takes one NodeHealthReader reading and passes its
 * view to every row. A row's answer, detail, Do line and drop-down all come from that same view.
 * Pressing a row toggles which single row is open, refreshes, and then builds that row's drop-down
 * from MoreLines. The drop-down is rebuilt only when its content changes. Size changes switch the
 * header, rows and report strip between a wide and a narrow column set, and the copy button writes
 * the site summary to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Classes;
using LORVIDEX.Core.Health;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo.Controls
{
    /// <summary>
    /// "Is it working?" - the answer for the site, not for this machine.
    ///
    /// Four rows and one verdict. Each row carries its own answer and opens
    /// to its details on a press.
    /// </summary>
    public sealed partial class IsItWorkingCard : UserControl
    {
        /// <summary>
        /// Poll interval for the timer: Refresh runs every three seconds while the timer is
        /// started.
        /// </summary>
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Created on the first load and reused; it is stopped on unload and started again on the
        /// next load.
        /// </summary>
        private DispatcherTimer mTimer;
        /// <summary>
        /// Key of the one open row, or null. A press on another row replaces it, so at most one key
        /// is open at a time.
        /// </summary>
        private string mOpen;
        /// <summary>
        /// Keeps the "IsItWorkingShown" event to one per control instance, even across unload and
        /// reload.
        /// </summary>
        private bool mShownLogged;
        private readonly List<Row> mRows = new List<Row>();
        /// <summary>
        /// Last reading that Refresh got; null until a refresh gets that far. Row_Click reads check
        /// levels from it, and the copy button uses it so the copied text matches the screen.
        /// </summary>
        private NodeHealthReader.Reading mReading;

        /// <summary>
        /// These ids mark the kind of each drop-down line. They are both the pair keys in MoreLines
        /// and the automation ids of the rendered lines.
        /// </summary>
        private const string PcLineId = "IsItWorkingPcLine";
        private const string FactLineId = "IsItWorkingFactLine";
        private const string DoLineId = "IsItWorkingDoLine";

        // Column widths: the wide set above NarrowBelow, the narrow set below it.
        private const double IconWidth = 28;
        private const double WideNameWidth = 184;
        private const double WideAnswerMin = 300;
        private const double NarrowNameWidth = 128;
        private const double NarrowBelow = 900;

        /// <summary>
        /// Current column set. AddRow builds from it and ApplyColumns compares against it, so rows
        /// made in the constructor start with the wide set.
        /// </summary>
        private double mNameWidth = WideNameWidth;
        private double mAnswerMin = WideAnswerMin;

        public IsItWorkingCard()
        {
            InitializeComponent();
            // The keys must match the keys view.Check looks up. "running" also turns on the PC
            // list and table.
            AddRow("running", "PCs", "IsItWorkingTileRunning", "\uE7F4");
            AddRow("new", "New images", "IsItWorkingTileNew", "\uE8B9");
            AddRow("stuck", "Stuck", "IsItWorkingTileStuck", "\uE769");
            AddRow("older", "Older images", "IsItWorkingTileOlder", "\uE81C");
        }

        // One row: a button holding the icon, name, answer, detail and chevron,
        // with the "Do" line beneath the answer, and the drop-down under the
        // button. A press on the row opens its drop-down.
        private void AddRow(string key, string label, string automationId, string glyph)
        {
            var row = new Row { Key = key, Label = label };
            row.NameColumn = new ColumnDefinition { Width = new GridLength(mNameWidth) };
            // An auto width with a minimum keeps the answers of all four rows starting at the same
            // place in the wide layout.
            row.AnswerColumn = new ColumnDefinition { Width = GridLength.Auto, MinWidth = mAnswerMin };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconWidth) });
            grid.ColumnDefinitions.Add(row.NameColumn);
            grid.ColumnDefinitions.Add(row.AnswerColumn);
            // The star column takes the leftover width, which pushes the chevron column to the
            // right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            row.Icon = new FontIcon { Style = (Style)Resources["RowIcon"], Glyph = glyph };
            var name = new TextBlock { Style = (Style)Resources["RowLabel"], Text = label };
            row.Answer = new TextBlock { Style = (Style)Resources["RowAnswer"] };
            row.Detail = new TextBlock { Style = (Style)Resources["RowDetail"] };
            row.DoText = new TextBlock { Style = (Style)Resources["RowDoText"] };
            // Starts collapsed; Render shows it only when the Do text is not empty.
            row.Do = new Border { Style = (Style)Resources["RowDo"], Child = row.DoText, Visibility = Visibility.Collapsed };
            row.Chevron = new FontIcon { Style = (Style)Resources["RowChevron"], Glyph = "\uE70D" };

            Grid.SetColumn(name, 1);
            Grid.SetColumn(row.Answer, 2);
            Grid.SetColumn(row.Detail, 3);
            Grid.SetColumn(row.Chevron, 4);
            Grid.SetRow(row.Do, 1);
            Grid.SetColumn(row.Do, 2);
            // The Do line runs under both the answer and the detail.
            Grid.SetColumnSpan(row.Do, 2);

            grid.Children.Add(row.Icon);
            grid.Children.Add(name);
            grid.Children.Add(row.Answer);
            grid.Children.Add(row.Detail);
            grid.Children.Add(row.Chevron);
            grid.Children.Add(row.Do);

            // The Tag holds the row key, which is how Row_Click knows which row was pressed.
            row.Button = new Button { Style = (Style)Resources["RowButton"], Content = grid, Tag = key };
            AutomationProperties.SetAutomationId(row.Button, automationId);
            row.Button.Click += Row_Click;

            // The left margin equals the icon width plus the name width, so drop-down lines start
            // under the answer column. ApplyColumns recomputes it on a layout change.
            row.More = new StackPanel { Spacing = 8, Margin = new Thickness(IconWidth + mNameWidth, 2, 0, 20), Visibility = Visibility.Collapsed };
            var holder = new StackPanel();
            holder.Children.Add(row.Button);
            holder.Children.Add(row.More);
            RowsPanel.Children.Add(new Border { Style = (Style)Resources["RowRule"], Child = holder });
            mRows.Add(row);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Refresh runs before the timer starts so the card shows data at once rather than
                // after the first three-second tick.
                Refresh();
                // Loaded can fire again after Unloaded. Reusing the timer avoids attaching a
                // second Tick handler.
                if (mTimer == null)
                {
                    mTimer = new DispatcherTimer { Interval = Tick };
                    mTimer.Tick += (s, a) => Refresh();
                }
                mTimer.Start();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("IsItWorking card failed", ex);
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                ApplyColumns(e.NewSize.Width);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("IsItWorking card failed", ex);
            }
        }

        // Below NarrowBelow the name column narrows and the answer column gives
        // up its minimum width; the header, every row and the report strip
        // follow together.
        private void ApplyColumns(double width)
        {
            // A zero width, as before layout, keeps the wide set. For example, 899 is narrow (name
            // 128, no answer minimum), while 900 is wide (name 184, answer minimum 300).
            bool narrow = width > 0 && width < NarrowBelow;
            double name = narrow ? NarrowNameWidth : WideNameWidth;
            double answerMin = narrow ? 0 : WideAnswerMin;
            // Most size changes don't cross the threshold; this return leaves the layout untouched
            // for them.
            if (name == mNameWidth && answerMin == mAnswerMin)
            {
                return;
            }
            mNameWidth = name;
            mAnswerMin = answerMin;
            // The header's name column covers icon and name together: 28 + 184 = 212 wide, or 28 +
            // 128 = 156 narrow.
            HeadNameColumn.Width = new GridLength(IconWidth + name);
            foreach (var row in mRows)
            {
                row.NameColumn.Width = new GridLength(name);
                row.AnswerColumn.MinWidth = answerMin;
                row.More.Margin = new Thickness(IconWidth + name, 2, 0, 20);
            }
            // The report strip gets the same two values so its columns line up with the rows.
            ReportRow.SetColumns(name, answerMin);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (mTimer != null)
                {
                    mTimer.Stop();
                }
            }
            catch { }
        }

        // ----- refreshing ----------------------------------------------------

        private void Refresh()
        {
            try
            {
                // One reading per refresh; its view feeds the verdict, every row and any open
                // drop-down.
                NodeHealthReader.Reading reading = NodeHealthReader.Current();
                mReading = reading;
                SiteHealthView view = reading.View;
                VerdictText.Text = view.Verdict;

                // The foot says when the node reported, without the "today" suffix.
                FootText.Text = HealthWords.Moment(reading.UtcTicks, reading.UtcTicks, reading.LocalOffset).Replace(" today", "");

                foreach (var row in mRows)
                {
                    // Render returns early on a null check, so a row keeps its previous content
                    // when the view has no check for its key.
                    Render(row, view.Check(row.Key), view);
                }
                if (!mShownLogged)
                {
                    mShownLogged = true;
                    App.LogTelemetry("IsItWorkingShown", null, new Dictionary<string, string>
                    {
                        { "level", NodeHealth.LevelWord(view.Level) },
                        { "otherPcsKnown", view.OtherPcsKnown ? "true" : "false" },
                    }, null);
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("IsItWorking card failed", ex);
            }
        }

        private void Render(Row row, HealthCheck check, SiteHealthView view)
        {
            if (check == null)
            {
                return;
            }
            // Only NeedsPerson switches the row to the alert icon and the strong answer style.
            bool alert = check.Level == HealthLevel.NeedsPerson;
            row.Icon.Style = (Style)Resources[alert ? "RowIconAlert" : "RowIcon"];
            row.Answer.Style = (Style)Resources[alert ? "RowAnswerStrong" : "RowAnswer"];
            row.Answer.Text = check.Answer ?? "";
            row.Detail.Text = check.Detail ?? "";
            // The Do line is shown only at Slower or a level the enum orders above it. A Working
            // check never shows it, even when check.Do is set.
            string doLine = check.Level >= HealthLevel.Slower ? (check.Do ?? "") : "";
            row.DoText.Text = doLine;
            row.Do.Visibility = doLine.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            string label = LabelOf(check.Level);
            // The spoken name has this shape. With label Stuck, answer None, detail "All images
            // moved." and level Working, it reads "Stuck: None. All images moved. Working." The
            // level word is left out when it equals the answer.
            AutomationProperties.SetName(row.Button, row.Label + ": " + check.Answer + ". "
                + (string.IsNullOrEmpty(check.Detail) ? "" : check.Detail.TrimEnd('.') + ". ")
                + (string.Equals(label, check.Answer, StringComparison.Ordinal) ? "" : label + ".")
                + (doLine.Length > 0 ? " " + doLine : ""));

            // What opens on a press. `view` is the same read the row rendered
            // from, so what opens can never disagree with the word on the row.
            var more = MoreLines(check, view, shownInRow: doLine);
            // A row opens only if it has lines. If its lines drop to zero it shows closed while
            // mOpen still holds its key, so it reopens when lines come back.
            bool open = more.Count > 0 && string.Equals(mOpen, row.Key, StringComparison.Ordinal);

            // The chevron appears only on a row that has something to show and
            // points up when it is open.
            row.Chevron.Visibility = more.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            row.Chevron.Glyph = open ? "\uE70E" : "\uE70D";

            row.More.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // Closed rows keep their old children and RenderedMore. Reopening with unchanged
            // content therefore reuses the built lines.
            if (open)
            {
                RenderMore(row, more, view);
            }
        }

        // The lines a row has beneath it, plain text: for the PCs row one line
        // per PC, then the check's facts and the fixes not already shown in
        // the row.
        private static List<KeyValuePair<string, string>> MoreLines(HealthCheck check, SiteHealthView view, string shownInRow)
        {
            var lines = new List<KeyValuePair<string, string>>();
            // Each PC becomes one line. For example, PC-1 with state Running, detail "seen 2 min
            // ago" and version 3.1 gives "PC-1: running, seen 2 min ago, version 3.1".
            if (string.Equals(check.Key, "running", StringComparison.Ordinal))
            {
                foreach (PcLine pc in view.Pcs)
                {
                    lines.Add(new KeyValuePair<string, string>(PcLineId,
                        pc.Name + ": " + pc.StateWord.ToLowerInvariant()
                        + (string.IsNullOrEmpty(pc.Detail) ? "" : ", " + pc.Detail)
                        + (string.IsNullOrEmpty(pc.AppVersion) ? "" : ", version " + pc.AppVersion)));
                }
            }
            foreach (string fact in check.Facts)
            {
                // A fact that equals the detail or the answer, ignoring case, is already on the
                // row and is dropped.
                if (!string.Equals(fact, check.Detail, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(fact, check.Answer, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add(new KeyValuePair<string, string>(FactLineId, fact));
                }
            }
            foreach (HealthIssue issue in check.Issues)
            {
                // A fix is skipped when it is empty or exactly (case-sensitive) the Do line
                // already shown in the row.
                if (!string.IsNullOrEmpty(issue.Fix) && !string.Equals(issue.Fix, shownInRow, StringComparison.Ordinal))
                {
                    lines.Add(new KeyValuePair<string, string>(DoLineId, issue.Fix));
                }
            }
            return lines;
        }

        // Built once per change. The identity comes from the row's content
        // (key + lines), so a tick that changes nothing leaves the drop-down
        // as it is.
        private void RenderMore(Row row, List<KeyValuePair<string, string>> more, SiteHealthView view)
        {
            // Content key of the drop-down. Two lines give
            // "IsItWorkingFactLine=a|IsItWorkingDoLine=b|".
            var key = new System.Text.StringBuilder();
            foreach (var line in more)
            {
                key.Append(line.Key).Append('=').Append(line.Value).Append('|');
            }
            // The built children are kept only when the key matches and children exist. An emptied
            // panel is always rebuilt.
            if (string.Equals(key.ToString(), row.RenderedMore, StringComparison.Ordinal) && row.More.Children.Count > 0)
            {
                return;
            }
            row.RenderedMore = key.ToString();
            row.More.Children.Clear();

            // The PCs row shows its PCs as a table instead of as lines.
            bool asTable = string.Equals(row.Key, "running", StringComparison.Ordinal) && view != null && view.Pcs.Count > 0;
            if (asTable)
            {
                row.More.Children.Add(PcTable(view, more));
            }
            foreach (var line in more)
            {
                // PC lines are skipped here because the table above already shows them.
                if (asTable && string.Equals(line.Key, PcLineId, StringComparison.Ordinal))
                {
                    continue;
                }
                bool doLine = string.Equals(line.Key, DoLineId, StringComparison.Ordinal);
                // Do lines get the fix style and every other kind gets the fact style. The line
                // kind becomes the automation id.
                row.More.Children.Add(Line(doLine ? "FixText" : "FactText", line.Value, line.Key));
            }
        }

        // PC name, state, last seen, version. The name cell carries the PC's
        // whole line as its spoken name.
        private Grid PcTable(SiteHealthView view, List<KeyValuePair<string, string>> more)
        {
            var grid = new Grid();
            grid.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Margin = new Thickness(0, 10, 0, 8);
            // Four auto columns: the name column is at least 140 wide and the others at least 96.
            for (int i = 0; i < 4; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = i == 0 ? 140 : 96 });
            }
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            string[] headers = { "PC", "State", "Last seen", "Version" };
            for (int c = 0; c < headers.Length; c++)
            {
                grid.Children.Add(Cell("PcHead", headers[c], 0, c));
            }

            // Spoken names are matched to PCs by position. This relies on MoreLines adding PC
            // lines in the same order as view.Pcs.
            var names = new List<string>();
            foreach (var line in more)
            {
                if (string.Equals(line.Key, PcLineId, StringComparison.Ordinal))
                {
                    names.Add(line.Value);
                }
            }
            // Row 0 holds the headers, so PCs start at row 1 and PC r uses names[r - 1].
            int r = 1;
            foreach (PcLine pc in view.Pcs)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // A rule across each PC's row.
                var rule = new Border { Style = (Style)Resources["PcRule"] };
                Grid.SetRow(rule, r);
                Grid.SetColumnSpan(rule, 4);
                grid.Children.Add(rule);
                var name = Cell("PcName", pc.Name, r, 0);
                AutomationProperties.SetAutomationId(name, PcLineId);
                // Guards against a list of names shorter than the PC list; an unmatched PC keeps
                // the cell text as its spoken name.
                if (r - 1 < names.Count)
                {
                    AutomationProperties.SetName(name, names[r - 1]);
                }
                grid.Children.Add(name);
                grid.Children.Add(Cell(pc.Level == HealthLevel.NeedsPerson ? "PcLook" : "PcCell", pc.StateWord, r, 1));
                // The Last seen column shows the PC's detail text.
                grid.Children.Add(Cell("PcCell", pc.Detail, r, 2));
                grid.Children.Add(Cell("PcCell", pc.AppVersion, r, 3));
                r++;
            }
            return grid;
        }

        private TextBlock Cell(string style, string text, int row, int column)
        {
            // A null text becomes an empty cell instead of failing the build.
            var block = new TextBlock { Style = (Style)Resources[style], Text = text ?? "" };
            Grid.SetRow(block, row);
            Grid.SetColumn(block, column);
            return block;
        }

        private TextBlock Line(string style, string text, string automationId)
        {
            var line = new TextBlock { Style = (Style)Resources[style], Text = text ?? "" };
            AutomationProperties.SetAutomationId(line, automationId);
            return line;
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                string key = button != null ? button.Tag as string : null;
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                // Pressing the open row closes it; pressing any other row opens that row and
                // closes the previous one.
                bool open = !string.Equals(mOpen, key, StringComparison.Ordinal);
                mOpen = open ? key : null;
                // Refresh takes a fresh reading rather than re-rendering the cached one, so the
                // toggle shows current data.
                Refresh();
                // Telemetry is logged only when a row opens, not when it closes.
                if (!open)
                {
                    return;
                }
                // Refresh has just set mReading unless it failed before that point; the null check
                // covers a card that has never read.
                HealthCheck check = mReading != null ? mReading.View.Check(key) : null;
                App.LogTelemetry("IsItWorkingCheckOpened", null, new Dictionary<string, string>
                {
                    { "check", key },
                    { "level", check != null ? NodeHealth.LevelWord(check.Level) : "" },
                }, null);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("IsItWorking card failed", ex);
            }
        }

        // ----- copy for IT --------------------------------------------------

        // The site's summary for IT in one clipboard write; the button says
        // "Copied" for two seconds.
        private void CopyForItButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Falls back to a fresh read when no refresh has stored a reading yet.
                var reading = mReading ?? NodeHealthReader.Current();
                string text = SiteHealth.ForIt(reading.View, reading.UtcTicks, reading.LocalOffset);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }
                // copyMs times only the clipboard write, not the building of the text.
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
                // Stopwatch ticks to whole milliseconds. For example, 30,000 ticks at a frequency
                // of 10,000,000 give 3.
                double copyMs = Math.Round((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);

                CopyForItButton.Content = "Copied";
                // Each press makes its own reset timer, which stops itself on its first tick.
                var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                reset.Tick += (s, a) =>
                {
                    reset.Stop();
                    CopyForItButton.Content = "Copy for IT";
                };
                reset.Start();

                App.LogTelemetry("IsItWorkingCopied", null, new Dictionary<string, string>
                {
                    { "level", NodeHealth.LevelWord(reading.View.Level) },
                }, new Dictionary<string, double> { { "copyMs", copyMs } });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("IsItWorking card failed", ex);
            }
        }

        /// <summary>
        /// Spoken level word for a row. Any level without a case here, including a new enum value,
        /// reads as "Checking".
        /// </summary>
        private static string LabelOf(HealthLevel level)
        {
            switch (level)
            {
                case HealthLevel.Working: return "Working";
                case HealthLevel.Slower: return "To watch";
                case HealthLevel.NeedsPerson: return "Needs a person";
                default: return "Checking";
            }
        }

        /// <summary>
        /// Handles to one row's elements, kept so Render and ApplyColumns update the row in place
        /// instead of rebuilding it.
        /// </summary>
        private sealed class Row
        {
            public string Key;
            public string Label;
            public Button Button;
            public FontIcon Icon;
            public TextBlock Answer;
            public TextBlock Detail;
            public Border Do;
            public TextBlock DoText;
            public FontIcon Chevron;
            public StackPanel More;
            public ColumnDefinition NameColumn;
            public ColumnDefinition AnswerColumn;
            /// <summary>
            /// Content key of the last built drop-down. It starts empty, so the first open always
            /// builds.
            /// </summary>
            public string RenderedMore = "";
        }
    }
}
