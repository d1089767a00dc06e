/*
 * Nested helpers for the config page: row view models whose bound visibility values are computed
 * on read from their own fields, and a share-code pane that builds its controls in code into a
 * host panel. The view models raise PropertyChanged themselves, so a caller that changes Row,
 * CanImport or the cloud data of Row must call RefreshCloud (or Refresh) for bindings to pick up
 * the new values. The share-code pane keeps its controls in fields and writes every outcome to one
 * result line through Show. Its Get-kit handler copies a packaged script into the support
 * downloads folder and opens that folder.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private sealed partial class EyeSuiteReportVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Raises PropertyChanged for thirteen names so every bound value is re-read in one
            /// pass; a new bound property must be added to this array or it will not refresh here.
            /// </summary>
            public void Refresh()
            {
                foreach (string name in new[] { "Label", "Detail", "StateText", "StateBrush", "SendText", "SendVisibility", "SendTooltip", "SendAutomationName", "PreviewVisibility", "PreviewTooltip", "PreviewAutomationName", "BusyText", "BusyVisibility" })
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        private sealed partial class OptosAdvanceVisitVm : INotifyPropertyChanged
        {
            private bool mSelected;
            private string mStatusText;
            private SolidColorBrush mStatusBrush;
            /// <summary>
            /// Backs Status; ImportNowVisibility reads it directly rather than through the
            /// property.
            /// </summary>
            private OptosAdvanceVisitStatus mStatus;

            public event PropertyChangedEventHandler PropertyChanged;

            public OptosAdvanceVisitBrowseRow Row { get; set; }
            public int StudyDbId { get; set; }
            public string VisitKey { get; set; }
            public string Visit { get; set; }
            public string VisitTooltip { get; set; }
            public string Patient { get; set; }
            public string PatientId { get; set; }
            public string Dob { get; set; }
            public string Photos { get; set; }
            public string Tooltip { get; set; }
            public bool CanImport { get; set; }

            public OptosAdvanceVisitStatus Status
            {
                get { return mStatus; }
                set
                {
                    // The Status setter raises no event for Status itself, only for the visibility
                    // that depends on it, and it raises even when the value is unchanged.
                    mStatus = value;
                    Raise("ImportNowVisibility");
                }
            }

            public bool IsSelected
            {
                get { return mSelected; }
                set
                {
                    // IsSelected raises only on a real change, unlike StatusText and StatusBrush,
                    // which raise on every set.
                    if (mSelected != value)
                    {
                        mSelected = value;
                        Raise("IsSelected");
                    }
                }
            }

            public string StatusText
            {
                get { return mStatusText; }
                set
                {
                    mStatusText = value;
                    Raise("StatusText");
                }
            }

            public SolidColorBrush StatusBrush
            {
                get { return mStatusBrush; }
                set
                {
                    mStatusBrush = value;
                    Raise("StatusBrush");
                }
            }

            /// <summary>
            /// Visible only when all three hold: CanImport is true, Row is not marked Present in
            /// the cloud, and the status is NotImported, Partial or Failed. For example, CanImport
            /// true, Row null and Partial gives Visible, while the same with any other status gives
            /// Collapsed.
            /// </summary>
            public Visibility ImportNowVisibility
            {
                get
                {
                    // A null Row counts as not in the cloud, so the cloud check alone does not
                    // hide the button before Row is set.
                    bool inCloud = Row != null && Row.CloudPresence == OptosAdvanceCloudPresence.Present;
                    // && binds tighter than ||, so the last three clauses together mean the status
                    // is none of the three importable states.
                    if (!CanImport || inCloud || mStatus != OptosAdvanceVisitStatus.NotImported && mStatus != OptosAdvanceVisitStatus.Partial && mStatus != OptosAdvanceVisitStatus.Failed)
                    {
                        return Visibility.Collapsed;
                    }
                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Needs a cloud patient id on Row; PatientTextVisibility is its exact opposite, so
            /// exactly one of link or plain text shows.
            /// </summary>
            public Visibility PatientLinkVisibility
            {
                get
                {
                    if (Row == null || !Row.CloudPatientId.HasValue)
                    {
                        return Visibility.Collapsed;
                    }
                    return Visibility.Visible;
                }
            }

            public Visibility PatientTextVisibility
            {
                get
                {
                    if (PatientLinkVisibility != Visibility.Visible)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Needs both cloud patient and image ids, since an image link without a patient id is
            /// collapsed as well; ImageTextVisibility shows otherwise.
            /// </summary>
            public Visibility ImageLinkVisibility
            {
                get
                {
                    if (Row == null || !Row.CloudPatientId.HasValue || !Row.CloudImageId.HasValue)
                    {
                        return Visibility.Collapsed;
                    }
                    return Visibility.Visible;
                }
            }

            public Visibility ImageTextVisibility
            {
                get
                {
                    if (ImageLinkVisibility != Visibility.Visible)
                    {
                        return Visibility.Visible;
                    }
                    return Visibility.Collapsed;
                }
            }

            /// <summary>
            /// These values are computed from Row, and Row has no change notification, so this call
            /// is the only way bindings learn about new cloud data.
            /// </summary>
            public void RefreshCloud()
            {
                Raise("ImportNowVisibility");
                Raise("PatientLinkVisibility");
                Raise("PatientTextVisibility");
                Raise("ImageLinkVisibility");
                Raise("ImageTextVisibility");
            }

            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private sealed class OptosAdvanceFolderLook
        {
            public bool? Lacks;
            public string Tried;
        }

        /// <summary>
        /// One small, disposable control per share-code pane, built in code.
        /// </summary>
        private sealed partial class DeviceShareCodePanel
        {
            /// <summary>
            /// Result colours passed to Show; Amber marks the kit-save failure message.
            /// </summary>
            private static readonly Color Green = Color.FromArgb(255, 159, 212, 159);
            private static readonly Color Amber = Color.FromArgb(255, 232, 160, 154);

            private readonly string mKind;
            private readonly string mLabel;
            private readonly string mPickerName;
            /// <summary>
            /// The kind, picker name, grant token and three delegates are only stored by the
            /// constructor; their use lies in the click handlers.
            /// </summary>
            private readonly string mGrantToken;
            private readonly Func<string, Task<string>> mAdopt;
            private readonly Func<Task> mPick;
            private readonly Func<string> mCurrentPath;
            private readonly TextBox mCode;
            private readonly Button mUse;
            private readonly Button mTest;
            private readonly Button mGetKit;
            private readonly TextBlock mResult;
            private bool mBusy;

            /// <summary>
            /// Appends its controls to host.Children after whatever the host already holds, in this
            /// order: separator rule, heading, hint row with Get-kit button, code row with box and
            /// Use/Test buttons, result line. Nothing is removed, so calling it twice on one host
            /// doubles the pane.
            /// </summary>
            public DeviceShareCodePanel(Panel host, string kind, string pickerName, string grantToken, Func<string, Task<string>> adopt, Func<Task> pick, Func<string> currentPath)
            {
                mKind = kind;
                mLabel = DeviceShareCode.KindLabel(kind);
                mPickerName = pickerName;
                mGrantToken = grantToken;
                mAdopt = adopt;
                mPick = pick;
                mCurrentPath = currentPath;
                // Automation ids are this prefix plus a suffix, e.g. a label "X" yields
                // "ConfigShareCodeXBox" and "ConfigShareCodeXTestButton", so each kind's pane
                // keeps distinct ids on one page.
                string idPrefix = "ConfigShareCode" + mLabel;

                host.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, 4, 0, 0)
                });
                host.Children.Add(new TextBlock
                {
                    Text = "Connection code",
                    FontWeight = FontWeights.SemiBold
                });

                Grid hintRow = new Grid { ColumnSpacing = 10 };
                // The star column lets the hint wrap in the remaining width while the Auto column
                // keeps the button at its natural size.
                hintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                hintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock hint = new TextBlock
                {
                    Foreground = new SolidColorBrush(Colors.Gray),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                hint.Inlines.Add(new Run { Text = "The " + mLabel + " folder is on another PC? On that PC, open " });
                hint.Inlines.Add(new Run
                {
                    Text = "downloads.example/share",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Colors.LightGray)
                });
                hint.Inlines.Add(new Run { Text = " and run the file. Paste its code here." });
                AutomationProperties.SetAutomationId(hint, idPrefix + "Hint");

                mGetKit = new Button
                {
                    Content = "Get the kit",
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetAutomationId(mGetKit, idPrefix + "GetKitButton");
                mGetKit.Click += GetKit_Click;
                // The hint stays in the default column 0; only the button needs an explicit
                // column.
                Grid.SetColumn(mGetKit, 1);
                hintRow.Children.Add(hint);
                hintRow.Children.Add(mGetKit);
                host.Children.Add(hintRow);

                Grid codeRow = new Grid { ColumnSpacing = 10 };
                codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Spell check and text prediction are off so the pasted code is not underlined or
                // altered by suggestions.
                mCode = new TextBox
                {
                    MinWidth = 320,
                    PlaceholderText = "Paste the code (it starts IASHARE1.)",
                    IsSpellCheckEnabled = false,
                    IsTextPredictionEnabled = false,
                    TextWrapping = TextWrapping.NoWrap
                };
                AutomationProperties.SetAutomationId(mCode, idPrefix + "Box");
                AutomationProperties.SetName(mCode, mLabel + " connection code");

                mUse = new Button { Content = "Use code" };
                AutomationProperties.SetAutomationId(mUse, idPrefix + "UseButton");
                mUse.Click += Use_Click;

                mTest = new Button { Content = "Test connection" };
                AutomationProperties.SetAutomationId(mTest, idPrefix + "TestButton");
                ToolTipService.SetToolTip(mTest, "Checks the " + mLabel + " folder's share: the PC answers, file sharing is open, the sign-in works and may read the folder.");
                mTest.Click += Test_Click;

                Grid.SetColumn(mUse, 1);
                Grid.SetColumn(mTest, 2);
                codeRow.Children.Add(mCode);
                codeRow.Children.Add(mUse);
                codeRow.Children.Add(mTest);
                host.Children.Add(codeRow);

                mResult = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Foreground = new SolidColorBrush(Colors.LightGray)
                };
                AutomationProperties.SetAutomationId(mResult, idPrefix + "Result");
                host.Children.Add(mResult);
            }

            /// <summary>
            /// A null text clears the line instead of failing; each call sets a fresh brush, so the
            /// colour always matches the latest message.
            /// </summary>
            private void Show(string text, Color color)
            {
                mResult.Text = text ?? string.Empty;
                mResult.Foreground = new SolidColorBrush(color);
            }

            private async void GetKit_Click(object sender, RoutedEventArgs e)
            {
                // Disabling the button stops repeat clicks while the async copy runs; the outer
                // finally re-enables it on every path, including a failure inside the catch.
                mGetKit.IsEnabled = false;
                try
                {
                    try
                    {
                        StorageFolder folder = await ConfigPage.GetSupportDownloadsFolderAsync();
                        // The kit ships inside the app package and is read through its ms-appx
                        // URI.
                        StorageFile kit = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///Assets/SiteSupport/SHARE-DeviceFolder.cmd"));
                        // ReplaceExisting overwrites a copy saved earlier, so repeated clicks
                        // neither fail nor create numbered duplicates.
                        await kit.CopyAsync(folder, "SHARE-DeviceFolder.cmd", NameCollisionOption.ReplaceExisting);
                        Show("Saved SHARE-DeviceFolder.cmd to " + folder.Path + ". Copy it to the " + mLabel + " PC and double-click it there.", Colors.LightGray);
                        // The folder opens only after the success message is shown; if launching
                        // throws, the catch replaces that message with the failure text even
                        // though the file was saved.
                        await Launcher.LaunchFolderAsync(folder);
                    }
                    catch (Exception ex)
                    {
                        // Because the handler is async void, this catch is what keeps a save error
                        // from escaping to the app; it is logged and then shown to the user.
                        App.LogTelemetry("Device share kit save failed", ex, null, null);
                        Show("Could not save the kit here (" + ex.GetType().Name + "). On the " + mLabel + " PC, download it from https://downloads.example/share.", Amber);
                    }
                }
                finally
                {
                    mGetKit.IsEnabled = true;
                }
            }

            /// <summary>
            /// Only Use and Test are toggled; Get the kit stays under its own handler's control,
            /// and mBusy records the state for the other handlers.
            /// </summary>
            private void SetBusy(bool busy)
            {
                mBusy = busy;
                mUse.IsEnabled = !busy;
                mTest.IsEnabled = !busy;
            }
        }
    }
}
