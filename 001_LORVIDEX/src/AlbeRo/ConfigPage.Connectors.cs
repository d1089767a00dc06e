/*
 * Drives the connectors part of the settings page. RegisterConnectors builds three lookups once:
 * tab pages by tab name, title switches by connector id and by control, and probes that report
 * whether a connector is set up, where it points and whether it runs. The other methods read those
 * lookups to sync each switch with stored settings, confirm before switching off, open a folder
 * picker before switching on an unconfigured connector, and add, remove and reorder pivot tabs.
 * The mConnectorSwitchQuiet flag and the per-connector hydrating flags keep programmatic switch
 * changes from being handled as user actions. The rest drives the archive-folder test and the
 * retry of parked matches for the Cirrus connector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Auth0.OidcClient;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Trial;
using AlbeRo.Classes;

namespace AlbeRo
{
	public sealed partial class ConfigPage
	{
		/// <summary>
		/// Refreshes the setup display, retries parked matches with the busy state shown, then
		/// restarts the service and remembers the folder. The first try has no catch, so an
		/// exception from the retry leaves this method after clearing the busy state, and the
		/// restart is skipped.
		/// </summary>
		private async Task AfterCirrusFolderChosenAsync(string source)
		{
			await RefreshCirrusSetup();
			SetCirrusBusy(true);
			try
			{
				await CirrusConnectorService.Instance.RetryParkedNowAsync();
			}
			finally
			{
				SetCirrusBusy(false);
			}
			try
			{
				CirrusConnectorService.Instance.Start();
				// The folder path is remembered here only after Start returns without throwing.
				View.SaveRememberedStore(App.appStoreIdentifier, CirrusUploadKeys.StoreFolder, txtCirrusStorePath.Text);
				UpdateCirrusHealthLine(source);
				StatusM("Cirrus folder saved. We will read new scans there from now on.", false);
			}
			catch (Exception ex)
			{
				HandleUnexpectedFailure(ex, "Cirrus folder could not be restarted");
				StatusM("We saved the folder, but could not restart Cirrus. Check that the folder is still there, then turn the Cirrus switch off and on.", true);
			}
		}

		private async void CirrusTestFolder_Click(object sender, RoutedEventArgs e)
		{
			// Stops the XAML designer from running a real archive probe.
			if (Windows.ApplicationModel.DesignMode.DesignModeEnabled)
				return;

			SetCirrusBusy(true);
			txtCirrusTestResult.Text = "Checking… this can take a moment on a long archive.";
			// Clears any tooltip left by an earlier result so it cannot describe the new check
			// while that check is still running.
			Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusTestResult, null);
			txtCirrusTestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.LightGray);
			try
			{
				await RunCirrusProbeAsync();
			}
			finally
			{
				SetCirrusBusy(false);
			}
		}

		/// <summary>
		/// The path is trimmed before probing but saved untrimmed, and it is saved whatever the
		/// probe finds. The health line gets a fixed sentence on success or the probe's own
		/// sentence on failure.
		/// </summary>
		private async Task RunCirrusProbeAsync()
		{
			var probe = await CirrusArchiveProbeService.ProbeAsync(txtCirrusStorePath.Text.Trim());
			ShowCirrusProbe(probe);

			View.SaveRememberedStore(App.appStoreIdentifier, CirrusUploadKeys.StoreFolder, txtCirrusStorePath.Text);
			UpdateCirrusHealthLine(probe.Ok ? "Folder reads OK; the connector starts when you turn the switch on." : probe.Sentence);
			probe.AppendTo(txtCirrusmessage);
		}

		/// <summary>
		/// A null probe clears the text and tooltip but keeps the current colour. A successful
		/// probe rebuilds the text as a header run plus coloured lines; a failed probe is shown as
		/// a single red sentence.
		/// </summary>
		private void ShowCirrusProbe(CirrusProbeResult probe)
		{
			if (probe == null)
			{
				txtCirrusTestResult.Text = string.Empty;
				Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusTestResult, null);
				return;
			}

			if (probe.Ok)
			{
				txtCirrusTestResult.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 159, 212, 159));
				Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusTestResult,
					(probe.Sentence ?? string.Empty) + (string.IsNullOrEmpty(probe.ArchivePath) ? string.Empty : " Archive folder: " + probe.ArchivePath + "."));

				var okBrush = new SolidColorBrush(Colors.LightGray);
				var warnBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 200, 122));

				// Clearing first drops the placeholder text set by the click handler and the lines
				// from any earlier result.
				txtCirrusTestResult.Inlines.Clear();
				txtCirrusTestResult.Inlines.Add(new Windows.UI.Xaml.Documents.Run { Text = "✓ Folder OK" });
				AddCirrusProbeLine("Archive folder: " + (string.IsNullOrEmpty(probe.ArchivePath) ? "(unknown)" : probe.ArchivePath), okBrush);

				string fileLine = probe.NewestFileUtc == null
					? "Newest scan file: not found."
					: "Newest scan file: " + HeyexFriendlyWhen(probe.NewestFileUtc.Value.UtcDateTime, DateTime.Now) + ".";
				// With en-US formatting, Buckets 1234, ElapsedMs 2500, FilesListed 40 and
				// ListingMs 300 give "1,234 scan folders. … Test took 2.5 s (reading 40 files in
				// the newest folders took 0.3 s)."
				AddCirrusProbeLine(string.Format(CultureInfo.CurrentCulture,
					"{0:N0} scan folders. {1} Test took {2:N1} s (reading {3:N0} files in the newest folders took {4:N1} s).",
					probe.Buckets, fileLine, probe.ElapsedMs / 1000d, probe.FilesListed, probe.ListingMs / 1000d), okBrush);

				// A null Warnings list counts as empty; each warning gets its own amber line.
				foreach (string warning in probe.Warnings ?? new string[0])
					AddCirrusProbeLine("Note: " + warning, warnBrush);
				return;
			}

			ShowCirrusProblem(probe.Sentence);
		}

		/// <summary>
		/// Each line starts with a line break, so it sits below the header run and below earlier
		/// lines.
		/// </summary>
		private void AddCirrusProbeLine(string text, Brush brush)
		{
			txtCirrusTestResult.Inlines.Add(new Windows.UI.Xaml.Documents.LineBreak());
			txtCirrusTestResult.Inlines.Add(new Windows.UI.Xaml.Documents.Run
			{
				Text = text ?? string.Empty,
				Foreground = brush
			});
		}

		private void ShowCirrusProblem(string sentence)
		{
			txtCirrusTestResult.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 160, 154));
			// Setting Text replaces any inline runs left by a successful probe.
			txtCirrusTestResult.Text = sentence ?? string.Empty;
			Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusTestResult, null);
		}

		/// <summary>
		/// The busy state is cleared in finally before either the early return or the status
		/// update. A failed retry is reported and ends the handler, so it never reaches the health
		/// line.
		/// </summary>
		private async void CirrusRetryParked_Click(object sender, RoutedEventArgs e)
		{
			if (Windows.ApplicationModel.DesignMode.DesignModeEnabled)
				return;

			SetCirrusBusy(true);

			// Always assigned when used below, because the catch returns.
			int freed;
			try
			{
				freed = await CirrusConnectorService.Instance.RetryParkedNowAsync();
			}
			catch (Exception ex)
			{
				HandleUnexpectedFailure(ex, "Parked Cirrus matches could not be retried");
				return;
			}
			finally
			{
				SetCirrusBusy(false);
			}
			UpdateCirrusHealthLine("Parked matches switched on again. Trying them shortly.");

			// The health line is updated even when nothing was freed. A count of zero only adds a
			// status note.
			if (freed == 0)
				StatusM("Nothing new to try. These will be retried shortly.");
		}

		private void CirrusOwedLink_Click(object sender, RoutedEventArgs e)
		{
			BringCirrusIntoView(btnCirrusRetryParked);
		}

		/// <summary>
		/// The row comes from the clicked button's DataContext. CanReset set to false blocks a
		/// second reset of the same key, and the row text changes at once without reloading the
		/// list.
		/// </summary>
		private void CirrusResetParked_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as FrameworkElement;
			var row = button == null ? null : button.DataContext as CirrusParkedRowVm;
			if (row == null || !row.CanReset)
				return;

			CirrusConnectorService.Instance.ResetParked(row.Key);
			row.CanReset = false;
			row.ResetText = "Will be tried again";
		}

		private void RegisterConnectors()
		{
			// Runs only once per page, so later calls keep the first maps.
			if (mConnectorTabs != null)
				return;

			// Tab keys are tab names, not connector ids. For example, the tab is "optos" while the
			// switches are "optoslocal" and "optosadvance". The "dicom" entry has a tab and a
			// probe but no title switch.
			mConnectorTabs = new Dictionary<string, PivotItem>(StringComparer.OrdinalIgnoreCase)
			{
				["dicom"] = pivotDicom,
				["optos"] = pivotOptosLocal,
				["imagenet5"] = pivotImageNet5,
				["heyex"] = pivotHeyex,
				["cirrus"] = pivotCirrus,
				["eyesuite"] = pivotEyeSuite,
				["cellchek"] = pivotCellChek,
				["keratograph"] = pivotKeratograph,
				["clinicaltrials"] = pivotClinicalTrials
			};

			mConnectorSwitchesById = new Dictionary<string, ConnectorSwitch>(StringComparer.OrdinalIgnoreCase);
			mConnectorSwitchesByToggle = new Dictionary<ToggleSwitch, ConnectorSwitch>();
			// Each switch gets its apply handler, a check that tells sync to stay away while that
			// connector's settings are being loaded, and, for some, a picker to run before it can
			// be turned on.
			RegisterSwitch("optoslocal", toggleOptosLocalConnector, OptosLocalConnectorToggle_Toggled, () => mOptosLocalSettingsHydrating, ChooseOptosLocalFolderAsync);
			RegisterSwitch("optosadvance", toggleOptosAdvanceConnector, ToggleOptosAdvanceConnector_Toggled, () => mOptosLocalSettingsHydrating, () => ChooseOptosAdvanceFolderAsync(true, "connectors-list"));
			RegisterSwitch("imagenet5", toggleImageNet5Connector, ImageNet5MasterSwitch_Apply, () => mImageNet5SettingsHydrating);
			RegisterSwitch("heyex", toggleHeyexConnector, HeyexConnectorToggle_Toggled, () => mHeyexHydrating, () => ChooseHeyexRootAsync(false));
			RegisterSwitch("cirrus", toggleCirrusConnector, CirrusConnectorToggle_Toggled, () => mCirrusHydrating);
			RegisterSwitch("eyesuite", toggleEyeSuiteConnector, toggleEyeSuiteConnector_Toggled, () => mEyeSuiteHydrating);
			RegisterSwitch("cellchek", toggleCellChekConnector, OnCellChekConnectorToggled, () => mCellChekHydrating);
			RegisterSwitch("keratograph", toggleKeratographConnector, KeratographConnectorToggle_Toggled, () => mKeratographHydrating);
			RegisterSwitch("clinicaltrials", toggleClinicalTrialsConnector, ClinicalTrialsMasterSwitch_Apply, () => mTrialSettingsHydrating);

			// The probe delegates read live state on each call. A connector with no probe counts
			// as set up in IsConnectorSetUpNow. The keratograph probe also counts as set up
			// without a stored grant when its service exists, is running and does not report
			// "folder not chosen".
			mConnectorProbes = new Dictionary<string, ConnectorProbe>(StringComparer.OrdinalIgnoreCase)
			{
				["dicom"] = new ConnectorProbe
				{
					IsSetUp = () => true,
					Where = () =>
					{
						var listener = DicomReceiver.LastStatus;
						// A missing listener or a non-positive port gives no location.
						return listener == null || listener.Port <= 0 ? null : "port " + listener.Port;
					},
					IsRunning = () =>
					{
						var listener = DicomReceiver.LastStatus;
						return listener != null && listener.IsListening;
					}
				},
				["optoslocal"] = new ConnectorProbe
				{
					IsSetUp = ConfigService.HasOptosLocalStoreGrant,
					Where = ConfigService.GetOptosLocalStoreGrantPath,
					IsRunning = () => OptosLocalConnectorService.Instance.IsRunning
				},
				["optosadvance"] = new ConnectorProbe
				{
					IsSetUp = ConfigService.HasOptosAdvanceStoreGrant,
					Where = ConfigService.GetOptosAdvanceStoreGrantPath,
					IsRunning = () => OptosAdvanceConnectorService.Instance.IsRunning
				},
				["imagenet5"] = new ConnectorProbe
				{
					IsSetUp = IsImageNet5SetUp,
					Where = () => string.IsNullOrWhiteSpace(App.aImageNet5Server) ? null : App.aImageNet5Server.Trim(),
					IsRunning = () => ImageNet5ConnectorService.Instance.IsRunning
				},
				["heyex"] = new ConnectorProbe
				{
					IsSetUp = ConfigService.HasHeyexRootGrant,
					Where = ConfigService.GetHeyexRootGrantPath,
					IsRunning = () => HeyexConnectorService.Instance.IsRunning
				},
				["cirrus"] = new ConnectorProbe
				{
					IsSetUp = ConfigService.HasCirrusArchiveGrant,
					Where = ConfigService.GetCirrusArchiveGrantPath,
					IsRunning = () => CirrusConnectorService.IsRunningIfCreated
				},
				["eyesuite"] = new ConnectorProbe
				{
					IsSetUp = () => !string.IsNullOrWhiteSpace(App.aEyeSuiteHost),
					Where = () =>
					{
						// The loopback address is shown as "This PC".
						var host = (App.aEyeSuiteHost ?? string.Empty).Trim();
						return host.Length == 0
							? null
							: (string.Equals(host, "127.0.0.1", StringComparison.Ordinal) ? "This PC" : host);
					},
					IsRunning = () => EyeSuiteConnectorService.IsRunningIfCreated
				},
				["cellchek"] = new ConnectorProbe
				{
					IsSetUp = ConfigService.HasCellChekRootGrant,
					Where = ConfigService.GetCellChekRootGrantPath,
					IsRunning = () => CellChekConnectorService.IsRunningIfCreated
				},
				["keratograph"] = new ConnectorProbe
				{
					IsSetUp = () =>
						ConfigService.HasKeratographRootGrant()
						|| (KeratographConnectorService.IsRunningIfCreated
							&& KeratographConnectorService.IsCreated
							&& !string.Equals(KeratographConnectorService.Instance.HealthState, "folder not chosen", StringComparison.Ordinal)),
					Where = ConfigService.GetKeratographRootGrantPath,
					IsRunning = () => KeratographConnectorService.IsRunningIfCreated
				}
			};
		}

		/// <summary>
		/// A missing control skips registration. Registering an id or control again replaces the
		/// earlier entry.
		/// </summary>
		private void RegisterSwitch(string id, ToggleSwitch toggle, RoutedEventHandler apply, Func<bool> isHydrating,
			Func<Task> pickFirst = null)
		{
			if (toggle == null)
				return;

			var connector = new ConnectorSwitch { Id = id, Toggle = toggle, Apply = apply, IsHydrating = isHydrating, PickFirst = pickFirst };
			mConnectorSwitchesById[id] = connector;
			mConnectorSwitchesByToggle[toggle] = connector;
		}

		/// <summary>
		/// The maps must exist before syncing switches and building tabs, since both read them. The
		/// connectors list is selected before the selection handler is attached.
		/// </summary>
		private void InitializeConnectors()
		{
			RegisterConnectors();
			SyncConnectorSwitches();
			ApplyConnectorTabs();
			if (pivotConfigWorkspace != null && pivotConnectors != null)
			{
				pivotConfigWorkspace.SelectedItem = pivotConnectors;
				pivotConfigWorkspace.SelectionChanged += ConfigWorkspace_SelectionChanged;
			}
		}

		/// <summary>
		/// An empty key, a missing key or any exception from the settings store all give null.
		/// </summary>
		private object ReadLocalSettingValue(string key)
		{
			try
			{
				return !string.IsNullOrEmpty(key) && mAppSettings.Values.TryGetValue(key, out object value) ? value : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A null entry counts as off and an always-on entry counts as on. Clinical trials counts
		/// as on when either the subject preset or the trial kit is enabled. Every other connector
		/// is read from stored settings through ReadLocalSettingValue.
		/// </summary>
		private bool IsConnectorOnNow(ConnectorCatalogEntry entry)
		{
			if (entry == null)
				return false;
			if (entry.AlwaysOn)
				return true;

			if (string.Equals(entry.Id, "clinicaltrials", StringComparison.Ordinal))
			{
				var preset = App.aTrialSubjectPreset;
				return (preset != null && preset.IsEnabled) || App.aTrialKitEnabled;
			}

			return ConnectorCatalog.IsOnFromSettings(entry, ReadLocalSettingValue);
		}

		/// <summary>
		/// Server and database are both required. After that, Windows authentication (any case) is
		/// enough; otherwise a non-blank login is needed.
		/// </summary>
		private static bool IsImageNet5SetUp()
		{
			if (string.IsNullOrWhiteSpace(App.aImageNet5Server) || string.IsNullOrWhiteSpace(App.aImageNet5Database))
				return false;
			return string.Equals(App.aImageNet5AuthMode, "windows", StringComparison.OrdinalIgnoreCase)
				|| !string.IsNullOrWhiteSpace(App.aImageNet5Login);
		}

		/// <summary>
		/// An unknown entry, or one without a probe, counts as set up, so it never sends the user
		/// to a picker. A probe that throws counts as not set up.
		/// </summary>
		private bool IsConnectorSetUpNow(ConnectorCatalogEntry entry)
		{
			if (entry == null || mConnectorProbes == null || !mConnectorProbes.TryGetValue(entry.Id, out ConnectorProbe probe) || probe.IsSetUp == null)
				return true;
			try
			{
				return probe.IsSetUp();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Cached facts are reused only while their on/off state matches the current state;
		/// otherwise fresh facts are built with only IsOn and IsSetUp filled. The entry must not be
		/// null, because entry.Id is read.
		/// </summary>
		private ConnectorListFacts LastFactsOrNow(ConnectorCatalogEntry entry)
		{
			var map = mConnectorFacts;
			bool on = IsConnectorOnNow(entry);
			if (map != null && map.TryGetValue(entry.Id, out ConnectorListFacts cached) && cached.IsOn == on)
				return cached;
			return new ConnectorListFacts { IsOn = on, IsSetUp = IsConnectorSetUpNow(entry) };
		}

		/// <summary>
		/// Returns without raising Toggled when the switch already matches. Restoring the previous
		/// flag value instead of false keeps nested quiet changes quiet.
		/// </summary>
		private void SetTitleSwitchQuietly(ToggleSwitch toggle, bool on)
		{
			if (toggle == null || toggle.IsOn == on)
				return;
			bool previous = mConnectorSwitchQuiet;
			mConnectorSwitchQuiet = true;
			try
			{
				toggle.IsOn = on;
			}
			finally
			{
				mConnectorSwitchQuiet = previous;
			}
		}

		private void SyncConnectorSwitches()
		{
			if (mConnectorSwitchesById == null)
				return;
			foreach (var part in mConnectorSwitchesById.Values)
				SyncConnectorSwitch(part.Id);
		}

		/// <summary>
		/// Skips the connector while its settings are loading, so a half-loaded state is not pushed
		/// onto the switch. Failures are logged with the connector id and not rethrown.
		/// </summary>
		private void SyncConnectorSwitch(string id)
		{
			if (mConnectorSwitchesById == null || !mConnectorSwitchesById.TryGetValue(id, out ConnectorSwitch part))
				return;
			try
			{
				if (part.IsHydrating != null && part.IsHydrating())
					return;
				SetTitleSwitchQuietly(part.Toggle, IsConnectorOnNow(ConnectorCatalog.Find(id)));
			}
			catch (Exception ex)
			{
				App.LogTelemetry("Connector switch sync failed", ex, new Dictionary<string, string> { ["connector"] = id });
			}
		}

		/// <summary>
		/// Switching off asks first. A refusal puts the switch back on quietly; a confirmation
		/// applies the change and then tidies the tabs. Switching on an unconfigured connector that
		/// has a picker keeps the switch off, opens its tab and runs the picker, without calling
		/// Apply here.
		/// </summary>
		private async void ConnectorTitleSwitch_Toggled(object sender, RoutedEventArgs e)
		{
			if (mConnectorSwitchQuiet)
				return;
			if (!(sender is ToggleSwitch toggle) || !mConnectorSwitchesByToggle.TryGetValue(toggle, out ConnectorSwitch part))
				return;
			var entry = ConnectorCatalog.Find(part.Id);
			if (entry == null)
				return;

			bool wanted = toggle.IsOn;
			if (!wanted)
			{
				if (!await AskBeforeConnectorOffAsync(entry))
				{
					SetTitleSwitchQuietly(toggle, true);
					RefreshConnectorsSoon();
					return;
				}
				part.Apply(toggle, new RoutedEventArgs());
				AfterConnectorOffFromItsTab(entry);
				return;
			}

			// Changes made from the connectors list skip the picker and go straight to Apply.
			if (part.PickFirst != null && !mConnectorFromList && !IsConnectorSetUpNow(entry))
			{
				SetTitleSwitchQuietly(toggle, false);
				mConnectorsOpenedThisVisit.Add(entry.Id);
				ApplyConnectorTabs();
				SelectConnectorTab(entry);
				await part.PickFirst();
				return;
			}

			part.Apply(toggle, new RoutedEventArgs());
		}

		/// <summary>
		/// Only changes made from a connector's own tab are handled. The connector is forgotten as
		/// opened this visit, and the tabs are rebuilt without protecting the selected tab, so its
		/// tab can disappear. If the tab is still in the pivot, a refresh is queued; otherwise the
		/// connector's list row is shown again.
		/// </summary>
		private void AfterConnectorOffFromItsTab(ConnectorCatalogEntry entry)
		{
			if (entry == null || mConnectorFromList)
				return;
			mConnectorsOpenedThisVisit.Remove(entry.Id);
			ApplyConnectorTabs(true);
			if (entry.HasTab && mConnectorTabs.TryGetValue(entry.Tab, out PivotItem item) && item != null && pivotConfigWorkspace.Items.Contains(item))
				RefreshConnectorsSoon();
			else
				ShowConnectorRows(new[] { entry });
		}

		private async Task<bool> AskBeforeConnectorOffAsync(ConnectorCatalogEntry entry)
		{
			// Only DICOM counts connected scans, passing 7 to the history service; every other
			// connector passes -1 to RiskDetailForOff.
			int connected = entry.Id.Equals(ConnectorCatalog.Dicom, StringComparison.OrdinalIgnoreCase)
				? await DicomSendHistoryService.CountConnectedScansAsync(7)
				: -1;
			string detail = ConnectorList.RiskDetailForOff(entry, connected);

			var panel = new StackPanel();
			panel.Children.Add(new TextBlock
			{
				Foreground = new SolidColorBrush(Colors.LightGray),
				TextWrapping = Windows.UI.Xaml.TextWrapping.WrapWholeWords,
				Text = entry.Name + " scans will no longer be brought in or taken off when new ones come. Scans already in the app stay there."
			});
			// The extra risk paragraph is added only when RiskDetailForOff returns text.
			if (detail.Length > 0)
			{
				panel.Children.Add(new TextBlock
				{
					Foreground = new SolidColorBrush(Colors.LightGray),
					TextWrapping = Windows.UI.Xaml.TextWrapping.WrapWholeWords,
					Margin = new Thickness(0, 10, 0, 0),
					Text = detail
				});
			}
			// Returns true when the user chooses "Turn off".
			return await View.AskYesNoAsync(panel, "Turn off " + entry.Name + "?", "Turn off", "Leave it on");
		}

		/// <summary>
		/// First copies the photo and OCT toggles from the App flags while the hydrating flag is
		/// set. Switching on does nothing more if either lane is already enabled.
		/// </summary>
		private void ImageNet5MasterSwitch_Apply(object sender, RoutedEventArgs e)
		{
			bool wanted = toggleImageNet5Connector.IsOn;
			mImageNet5SettingsHydrating = true;
			try
			{
				toggleImageNet5Photos.IsOn = App.aImageNet5ConnectorEnabled;
				toggleImageNet5Oct.IsOn = App.aImageNet5OctEnabled;
			}
			finally
			{
				mImageNet5SettingsHydrating = false;
			}

			if (wanted)
			{
				if (App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled)
					return;

				// Switching back on: restore the lanes that were on when the switch was turned off, which
				// may be both of them. Without a recorded value, photos alone are switched on.
				string remembered = (ReadLocalSettingValue(ImageNet5LanesBeforeOffKey) ?? string.Empty).ToString();
				// Remembered "photos,oct" restores both lanes, "oct" restores OCT only, and an
				// empty or missing value restores photos only.
				bool restorePhotos = remembered.IndexOf("photos", StringComparison.OrdinalIgnoreCase) >= 0 || remembered.IndexOf("oct", StringComparison.OrdinalIgnoreCase) < 0;
				bool restoreOct = remembered.IndexOf("oct", StringComparison.OrdinalIgnoreCase) >= 0;
				if (restorePhotos)
					toggleImageNet5Photos.IsOn = true;
				// When photos was also requested, OCT is switched on only if the photos change has
				// left App.aImageNet5ConnectorEnabled true.
				if (restoreOct && (!restorePhotos || App.aImageNet5ConnectorEnabled))
					toggleImageNet5Oct.IsOn = true;
				// Nothing is set up yet: hold the switch off and send the user to the connection details to fill them in,
				// rather than switching on a half-configured connector that would just say Stopped.
				if (!App.aImageNet5ConnectorEnabled && !App.aImageNet5OctEnabled)
				{
					SetTitleSwitchQuietly(toggleImageNet5Connector, false);
					mConnectorsOpenedThisVisit.Add("imagenet5");
					ApplyConnectorTabs();
					SelectConnectorTab(ConnectorCatalog.Find("imagenet5"));
				}
				return;
			}

			// Master off: remember which lanes were active so switching back on restores them,
			// then clear both - there is no "keep one running" path.
			string lanes = (App.aImageNet5ConnectorEnabled ? "photos" : string.Empty) + (App.aImageNet5ConnectorEnabled && App.aImageNet5OctEnabled ? "," : string.Empty) + (App.aImageNet5OctEnabled ? "oct" : string.Empty);
			// Both lanes on gives "photos,oct" and OCT alone gives "oct". Nothing is written when
			// no lane is on, so an earlier remembered value survives.
			if (lanes.Length > 0)
				mAppSettings.Values[ImageNet5LanesBeforeOffKey] = lanes;
			if (toggleImageNet5Oct.IsOn)
				toggleImageNet5Oct.IsOn = false;
			if (toggleImageNet5Photos.IsOn)
				toggleImageNet5Photos.IsOn = false;
		}

		/// <summary>
		/// Copies the trial-mode toggle from the subject preset while the hydrating flag is set.
		/// Switching on turns trial mode on only when neither the preset nor the trial kit is
		/// active. Switching off disables and saves the trial kit, turns its sync toggle off, then
		/// turns trial mode off.
		/// </summary>
		private void ClinicalTrialsMasterSwitch_Apply(object sender, RoutedEventArgs e)
		{
			bool wanted = toggleClinicalTrialsConnector.IsOn;
			var preset = App.aTrialSubjectPreset;
			bool usingRandomizer = preset != null && preset.IsEnabled;
			mTrialSettingsHydrating = true;
			try
			{
				toggleTrialMode.IsOn = usingRandomizer;
			}
			finally
			{
				mTrialSettingsHydrating = false;
			}

			if (wanted)
			{
				if (!usingRandomizer && !App.aTrialKitEnabled)
					toggleTrialMode.IsOn = true;
				return;
			}

			if (App.aTrialKitEnabled)
			{
				App.aTrialKitEnabled = false;
				App.SaveTrialKitSettings();
				if (toggleTrialKitSync != null && toggleTrialKitSync.IsOn)
					toggleTrialKitSync.IsOn = false;
			}
			if (toggleTrialMode.IsOn)
				toggleTrialMode.IsOn = false;
		}

		/// <summary>
		/// A tab shows when it is the page to keep, or when any catalog entry for that tab passes
		/// ShowsTab, given its on state and whether it was opened this visit.
		/// </summary>
		private bool ConnectorTabShows(string tab, PivotItem keep)
		{
			if (mConnectorTabs != null && mConnectorTabs.TryGetValue(tab, out PivotItem item) && item != null && item == keep)
				return true;

			foreach (var entry in ConnectorCatalog.ForTab(tab))
			{
				var facts = new ConnectorListFacts { IsOn = IsConnectorOnNow(entry) };
				if (ConnectorList.ShowsTab(entry, facts, mConnectorsOpenedThisVisit.Contains(entry.Id)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The re-entry flag stops nested calls from toggle or selection handlers. Pages are kept
		/// in this order: the connectors list first, then connector tabs in catalog order, then
		/// devices and support. With dropSelected false, the current tab is kept even when it would
		/// otherwise be hidden.
		/// </summary>
		private void ApplyConnectorTabs(bool dropSelected = false)
		{
			if (pivotConfigWorkspace == null || pivotConnectors == null || mConnectorTabs == null || mApplyingConnectorTabs)
				return;

			mApplyingConnectorTabs = true;
			try
			{
				var selected = pivotConfigWorkspace.SelectedItem as PivotItem;
				var shown = new List<PivotItem> { pivotConnectors };
				foreach (var entry in ConnectorCatalog.All)
				{
					if (entry.HasTab && mConnectorTabs.TryGetValue(entry.Tab, out PivotItem tab) && tab != null && !shown.Contains(tab)
						&& ConnectorTabShows(entry.Tab, dropSelected ? null : selected))
						shown.Add(tab);
				}
				if (pivotDevices != null)
					shown.Add(pivotDevices);
				if (pivotSupport != null)
					shown.Add(pivotSupport);

				var items = pivotConfigWorkspace.Items;
				// Selection moves to the connectors list before the selected page is removed.
				if (selected != null && !shown.Contains(selected) && items.Contains(selected))
					pivotConfigWorkspace.SelectedItem = pivotConnectors;

				// Runs backwards so each removal leaves the indexes still to be checked unchanged.
				for (int i = items.Count - 1; i >= 0; i--)
				{
					if (!(items[i] is PivotItem item) || !shown.Contains(item))
						items.RemoveAt(i);
				}

				// Moves each page into its place. Items [list, devices, trial] with shown [list,
				// trial, devices] move trial from index 2 to index 1.
				for (int i = 0; i < shown.Count; i++)
				{
					if (i < items.Count && items[i] == (object)shown[i])
						continue;
					int at = items.IndexOf(shown[i]);
					if (at >= 0)
						items.RemoveAt(at);
					items.Insert(i, shown[i]);
				}

				// Runs after the tabs settle, so the optos sections see the final set of pages.
				ApplyOptosSections();
			}
			catch (Exception ex)
			{
				App.LogTelemetry("Connector tabs failed", ex, null);
			}
			finally
			{
				mApplyingConnectorTabs = false;
			}
		}
	}
}
