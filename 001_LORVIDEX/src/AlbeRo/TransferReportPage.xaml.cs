/*
 * Shows the last unification report on a page. On navigation it fetches the report from
 * TransferReportHost, keeps it in mReport, fills the headline and total bar, and builds one device
 * row per line in code. The copy, save-as-HTML and save-as-JSON actions all read that same
 * mReport. Failures in loading, copying or saving are logged with App.LogTelemetry and shown as
 * short words on the page instead of being rethrown. Render is called once per navigation.
 */
using System;
using System.Threading.Tasks;
using LORVIDEX.Core.Transfers;
using AlbeRo.Classes;
using AlbeRo.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;


namespace AlbeRo
{

    /// <summary>
    /// The plain-English report of the last unification run. The numbers are LORVIDEX.Core.Transfers.UnificationReport's; this file only draws them.
    /// </summary>
    public sealed partial class TransferReportPage : Page
    {
        //the report being shown, kept so the export buttons write exactly what is on screen
        UnificationReport mReport;

        public TransferReportPage()
        {
            this.InitializeComponent();
        }


        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            try
            {
                // If fetching or drawing throws, the catch below shows "Report not available" and
                // hides the device card and total bar, leaving the rest of the page as it was.
                mReport = TransferReportHost.Current();
                Render(mReport);
                TransferReportHost.Log("TransferReportShown", mReport, "page");
            }
            catch (System.Exception ex)
            {
                App.LogTelemetry("Transfer report page failed", ex, null, null);
                HeadlineCount.Text = "Report not available";
                DevicesCard.Visibility = Visibility.Collapsed;
                TotalBarHost.Visibility = Visibility.Collapsed;
            }
        }


        //---- drawing ----

        /// <summary>
        /// Fills every control from the report. One call per report: the page is navigated, filled, and never changes afterwards.
        /// </summary>
        void Render(UnificationReport report)
        {
            // Every later choice depends on this flag. With no images on devices, the headline
            // falls back to report.Headline, all three export buttons are disabled, and the card,
            // bar and note are left empty or hidden.
            bool onDevices = report.OnDevices > 0;

            // With InUnified 1200 and OnDevices 1500, this reads N(1200) + " of " + N(1500), and
            // HeadlineUnit adds " images in Unified" after it.
            HeadlineCount.Text = onDevices ? UnificationReport.N(report.InUnified) + " of " + UnificationReport.N(report.OnDevices) : report.Headline ?? string.Empty;
            HeadlineUnit.Text = onDevices ? " images in Unified" : string.Empty;
            PcText.Text = report.Context.PcName ?? string.Empty;
            AsOfText.Text = report.GeneratedWords;
            DetailText.Text = report.Detail ?? string.Empty;
            // Hidden when Detail is null or empty, so an empty block leaves no blank space.
            DetailText.Visibility = string.IsNullOrEmpty(report.Detail) ? Visibility.Collapsed : Visibility.Visible;

            SaveReportButton.IsEnabled = onDevices;
            SaveDataButton.IsEnabled = onDevices;
            CopyButton.IsEnabled = onDevices;
            DevicesCard.Visibility = onDevices ? Visibility.Visible : Visibility.Collapsed;
            TotalBarHost.Visibility = onDevices ? Visibility.Visible : Visibility.Collapsed;
            // Same bar helper as each device row uses below, but with 10 instead of 8 as its last
            // argument. When onDevices is false the host's child is cleared.
            TotalBarHost.Child = onDevices ? TransferReportStrip.Bar(Resources, report.InUnified, report.Waiting, report.OnDevices, 10) : null;

            // Clearing first means a repeated Render replaces the rows instead of adding to them.
            DevicesPanel.Children.Clear();
            foreach (var line in report.Devices)
            {
                // Count is read before Add, so the first row gets false and comes back as a bare
                // grid, while every later row is wrapped in a RowRule border.
                DevicesPanel.Children.Add(DeviceRow(line, DevicesPanel.Children.Count > 0));
            }

            //the first note, if any, is shown under the rows
            NoteText.Text = onDevices && report.Notes.Count > 0 ? report.Notes[0] : string.Empty;
        }


        /// <summary>
        /// One device: its name and its count, then its progress bar and its finish time or quiet ETA beside it. The sizes, the window it was read from, and any gap are their own lines beneath.
        /// </summary>
        UIElement DeviceRow(UnificationDeviceLine line, bool rule)
        {
            // Four columns: name 200, count auto (at least 120), bar star (at least 60), aside
            // 236. There are two auto rows, and a third is added further down only when both sizes
            // and gaps are shown.
            var grid = new Grid{ColumnSpacing = 24, RowSpacing = 6, Padding = new Thickness(24, 20, 24, 20)};
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(200)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto, MinWidth = 120});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star), MinWidth = 60});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(236)});
            grid.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
            grid.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});

            var name = new TextBlock{Style = (Style)Resources["RowName"], Text = line.Name};
            grid.Children.Add(name);

            var count = new TextBlock{Style = (Style)Resources["RowCount"], Text = UnificationReport.N(line.InUnified) + " of " + UnificationReport.N(line.OnDevice)};
            AutomationProperties.SetAutomationId(count, "TransferReportDevice-" + line.Connector + "-" + line.Lane);
            // The tooltip holds state words only for complete lines. When the device's database
            // has more rows than OnDevice (for example 1600 against 1500), a line with that row
            // count is appended, after a newline only if something came before it.
            string tip = line.IsComplete ? line.StateWords ?? string.Empty : string.Empty;
            if (line.SourceRows > line.OnDevice)
            {
                tip += (tip.Length > 0 ? "\n" : string.Empty) + UnificationReport.N(line.SourceRows) + " rows in the device's database";
            }
            if (tip.Length > 0)
            {
                ToolTipService.SetToolTip(count, tip);
            }
            Grid.SetColumn(count, 1);
            grid.Children.Add(count);

            FrameworkElement bar = TransferReportStrip.Bar(Resources, line.InUnified, line.Waiting, line.OnDevice, 8);
            bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bar, 2);
            grid.Children.Add(bar);

            // Finish words appear only for incomplete lines, the note only when there is no
            // finish, and the percent only when OnDevice is above zero.
            string finish = line.IsComplete ? string.Empty : line.FinishWords ?? string.Empty;
            string note = finish.Length > 0 ? string.Empty : line.NoteWords;
            string percent = line.OnDevice > 0 ? line.PercentWords ?? string.Empty : string.Empty;
            // A percent of "80%" and a note of "Waiting for phone" give "80%, waiting for phone".
            // When only one of them is present, the other is empty and this yields just the one.
            string detail = percent.Length > 0 && note.Length > 0 ? percent + ", " + char.ToLowerInvariant(note[0]) + note.Substring(1) : percent + note;
            //the percent and note, then the finish pill, stacked in the last column
            if (detail.Length > 0 || finish.Length > 0)
            {
                var aside = new StackPanel{Spacing = 6, VerticalAlignment = VerticalAlignment.Center};
                if (detail.Length > 0)
                {
                    // When a finish pill follows, the percent text uses the stronger style.
                    var percentText = new TextBlock{Style = (Style)Resources[finish.Length > 0 ? "RowPercentStrong" : "RowPercent"], Text = detail};
                    aside.Children.Add(percentText);
                }
                if (finish.Length > 0)
                {
                    aside.Children.Add(FinishPill(line, finish));
                }
                Grid.SetColumn(aside, 3);
                // The aside spans both rows, so the extra lines below never push it down.
                Grid.SetRowSpan(aside, 2);
                grid.Children.Add(aside);
            }

            // The read window is shown under the name only when the line does not cover the
            // device's whole history.
            if (!line.IsWholeHistory)
            {
                var range = new TextBlock{Style = (Style)Resources["Quiet"], Text = line.RangeWords};
                Grid.SetRow(range, 1);
                grid.Children.Add(range);
            }
            // row is the next free row for gaps: 1 when there is no size line, and 2 once sizes
            // take row 1.
            int row = 1;
            string sizes = line.SizeWords;
            if (sizes.Length > 0)
            {
                var sizesText = new TextBlock{Style = (Style)Resources["Quiet"], Text = sizes};
                AutomationProperties.SetAutomationId(sizesText, "TransferReportSizes-" + line.Connector + "-" + line.Lane);
                Grid.SetRow(sizesText, 1);
                Grid.SetColumn(sizesText, 1);
                Grid.SetColumnSpan(sizesText, 3);
                grid.Children.Add(sizesText);
                row = 2;
            }
            var gaps = line.GapWords;
            if (gaps.Count > 0)
            {
                if (row == 2)
                {
                    // The grid starts with only two row definitions, so gaps placed in row 2 need
                    // this third one.
                    grid.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
                }
                // Each gap phrase goes on its own line of one block spanning the count, bar and
                // aside columns.
                var gap = new TextBlock{Style = (Style)Resources["RowGap"], Text = string.Join("\n", gaps)};
                Grid.SetRow(gap, row);
                Grid.SetColumn(gap, 1);
                Grid.SetColumnSpan(gap, 3);
                grid.Children.Add(gap);
            }

            if (!rule)
            {
                return grid;
            }
            return new Border{Style = (Style)Resources["RowRule"], Child = grid};
        }


        /// <summary>
        /// A finished pass's pill with a check mark, a paused pass's pill with a pause mark, or quiet words for anything else.
        /// </summary>
        FrameworkElement FinishPill(UnificationDeviceLine line, string finish)
        {
            // A positive finish tick count marks a finished pass. Paused is recognised only by the
            // finish text starting with lowercase "paused".
            bool isPass = line.FinishUtcTicks > 0;
            bool isPaused = !isPass && finish.StartsWith("paused", System.StringComparison.Ordinal);
            // finish is never empty here because DeviceRow calls this only when finish.Length > 0,
            // so indexing [0] is within range.
            string description = char.ToUpperInvariant(finish[0]) + finish.Substring(1);

            FrameworkElement pill;
            TextBlock words;
            if (!isPass && !isPaused)
            {
                // Anything neither finished nor paused is plain quiet text with no border or icon.
                words = new TextBlock{Style = (Style)Resources["Quiet"], Text = description};
                pill = words;
            }
            else
            {
                words = new TextBlock{Style = (Style)Resources[isPass ? "FinishText" : "PausedText"]};
                // The first run is a glyph from the symbol font, chosen by isPass, followed by two
                // spaces and the capitalised words.
                words.Inlines.Add(new Run{Text = (isPass ? "\uE823" : "\uE769").ToString(), FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11});
                words.Inlines.Add(new Run{Text = "  " + description});
                pill = new Border{Style = (Style)Resources[isPass ? "FinishPill" : "PausedPill"], Child = words};
            }

            //the name; the tooltip, when there is one, is the transfer's average speed
            AutomationProperties.SetAutomationId(words, "TransferReportFinish-" + line.Connector + "-" + line.Lane);
            // Setting the name to the words alone keeps the glyph character out of the accessible
            // name.
            AutomationProperties.SetName(words, description);
            string tip = line.RateWords ?? string.Empty;
            if (tip.Length > 0)
            {
                ToolTipService.SetToolTip(pill, tip);
            }
            return pill;
        }


        //---- actions ----

        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The guard avoids calling GoBack when there is no back stack, for example when this
            // page was the first one shown.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }


        void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // mReport stays null when fetching failed in OnNavigatedTo, so copying does
                // nothing.
                if (mReport == null)
                {
                    return;
                }
                var package = new DataPackage();
                package.SetText(mReport.ToText());
                // DoneText changes and the event is logged only after the clipboard call returns,
                // so a thrown error shows the retry message instead.
                Clipboard.SetContent(package);

                DoneText.Text = "Copied";
                TransferReportHost.Log("TransferReportCopied", mReport, "text");
            }
            catch (System.Exception ex)
            {
                App.LogTelemetry("Transfer report copy failed", ex, null, null);
                DoneText.Text = "Not copied. Try again.";
            }
        }


        async void SaveReportButton_Click(object sender, RoutedEventArgs e)
        {
            // Handlers are async void, but SaveAsync catches its own exceptions, so none escape
            // the handler.
            await SaveAsync("Web page", ".html", report => report.ToHtml(), "html");
        }


        async void SaveDataButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync("Data file (JSON)", ".json", report => report.ToJson(), "json");
        }


        /// <summary>
        /// Saves text under the name the last unification was filed under, in a folder the person picks.
        /// </summary>
        async Task SaveAsync(string typeName, string extension, System.Func<UnificationReport, string> content, string kind)
        {
            try
            {
                // Copying the field to a local keeps the whole save on one report across the
                // awaits.
                var report = mReport;
                if (report == null)
                {
                    return;
                }

                var picker = new FileSavePicker();
                picker.SuggestedStartLocation = PickerLocationId.Desktop;
                // The file name comes from the host for this report, and the only type offered is
                // this format's single extension.
                picker.SuggestedFileName = TransferReportHost.SuggestedFileName(report);
                picker.FileTypeChoices.Add(typeName, new System.Collections.Generic.List<string>{extension});

                StorageFile file = await picker.PickSaveFileAsync();
                // A null file means the picker was cancelled: nothing is written and no message is
                // shown.
                if (file == null)
                {
                    return;
                }

                // The delegate chooses the format, and kind is only the label passed to the log.
                await FileIO.WriteTextAsync(file, content(report));
                DoneText.Text = "Saved to " + file.Path;
                TransferReportHost.Log("TransferReportSaved", report, kind);
            }
            catch (System.Exception ex)
            {
                App.LogTelemetry("Transfer report save failed", ex, null, null);
                DoneText.Text = "Not saved. Pick another folder.";
            }
        }

    }

}
