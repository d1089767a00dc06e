/*
 * Settings section that connects the app to a scan store folder and lists that store's scans. On
 * load it clears the fields and shows the chosen folder, the connector state and the last saved
 * folder-test result. It then fills the controls from HeyexConnectorService and starts a 4-second
 * timer that refreshes the status while the page is active and the window visible. Folder pickers
 * save their folders in the FutureAccessList under the service's token names, and a folder probe
 * then runs and saves its outcome with a UTC tick stamp. The paged scan list is merged into
 * mHeyexRows in place, and a later background outcome is applied only if the scope and page still
 * match. Flags such as mHeyexHydrating, mHeyexBrowseInFlight and mHeyexProbeInFlight keep events
 * and overlapping calls from acting twice.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
		private async void HeyexConfigSection_Loaded(object sender, RoutedEventArgs e)
		{
			// Fields are cleared first, so a failed read below leaves them empty rather than
			// holding values from an earlier load.
			mHeyexRootSet = false;
			txtHeyexRootPath.Text = string.Empty;
			txtHeyexExportPath.Text = string.Empty;
			txtHeyexConnectorState.Text = "Not started";
			txtHeyexTestResult.Text = string.Empty;
			// A missing setting casts to null, and only a stored true checks the box.
			chkHeyexConnectorEnabled.IsChecked = ((bool?)mAppSettings.Values["heyexconnectorenabled"]) == true;
			// Index 1 means "all" in any letter case; any other mode, null included, selects index
			// 0. This matches the mapping HeyexBackfill_SelectionChanged writes back.
			cmbHeyexBackfill.SelectedIndex = string.Equals(App.aHeyexBackfillMode, "all", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

			try
			{
				var folder = await HeyexConnectorService.GetChosenFolderAsync();
				var state = HeyexConnectorService.GetState();
				// The control updates go through the dispatcher so that they run on the UI thread.
				await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
				{
					txtHeyexRootPath.Text = folder != null ? folder.Path : string.Empty;
					mHeyexRootSet = folder != null;
					txtHeyexConnectorState.Text = state;
				});
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX config init failed: " + ex.Message);
			}
			// This runs after the folder read, so the saved test result replaces the test text
			// cleared above.
			ShowRememberedHeyexProbe();

			// While mHeyexHydrating is set, the toggle and backfill handlers ignore the change
			// events that filling the controls raises. The finally block clears the flag even if
			// the refresh throws.
			mHeyexHydrating = true;
			try
			{
				await RefreshHeyexUiAsync();
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX config init failed: " + ex.Message);
			}
			finally
			{
				mHeyexHydrating = false;
			}

			UpdateHeyexBrowseEnabled();
			// Each load creates a new timer, and HeyexConfigSection_Unloaded stops it through
			// StopHeyexHealthTimer.
			mHeyexHealthTimer = new DispatcherTimer();
			mHeyexHealthTimer.Interval = TimeSpan.FromSeconds(4);
			mHeyexHealthTimer.Tick += HeyexHealthTimer_Tick;
			mHeyexHealthTimer.Start();
		}

		private void ShowRememberedHeyexProbe()
		{
			// Reads back the sentence and tick stamp written by RememberHeyexProbe.
			object value;
			string sentence = ((IDictionary<string, object>)mAppSettings.Values).TryGetValue(HeyexLastProbeSetting, out value) && value != null ? value.ToString() : null;
			if (string.IsNullOrWhiteSpace(sentence))
			{
				// With no saved sentence, ShowHeyexTestProblem(null) empties the result text and
				// removes its tooltip.
				ShowHeyexTestProblem(null);
				return;
			}

			long ticks = 0;
			// The stamp is parsed with the invariant culture. Zero, negative or unparsable ticks
			// show the sentence with no "Tested" part.
			bool hasTime = ((IDictionary<string, object>)mAppSettings.Values).TryGetValue(HeyexLastProbeUtcSetting, out value) && value != null && long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0;
			ShowHeyexTestOk(sentence, hasTime ? new DateTime(ticks, DateTimeKind.Utc) : default(DateTime?));
		}

		private void ShowHeyexTestOk(string sentence, DateTime? testedUtc)
		{
			txtHeyexTestResult.Foreground = new SolidColorBrush(Color.FromArgb(255, 159, 212, 159));
			txtHeyexTestResult.Text = "✓ Folder OK";
			// The tooltip is the trimmed sentence plus, when a time is known, text such as "
			// Tested today 2:05 PM.". A null sentence gives only the time part.
			ToolTipService.SetToolTip(txtHeyexTestResult, (sentence ?? string.Empty).Trim() + (testedUtc == null ? string.Empty : " Tested " + HeyexFriendlyWhen(testedUtc.Value, DateTime.Now) + "."));
		}

		private void ShowHeyexTestProblem(string sentence)
		{
			txtHeyexTestResult.Foreground = new SolidColorBrush(Color.FromArgb(255, 232, 160, 154));
			// A null sentence empties the text, which is how a blank result is shown.
			txtHeyexTestResult.Text = sentence ?? string.Empty;
			ToolTipService.SetToolTip(txtHeyexTestResult, null);
		}

		private static string HeyexFriendlyWhen(DateTime utc, DateTime nowLocal)
		{
			DateTime localWhen = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
			CultureInfo culture = CultureInfo.CurrentCulture;
			string time = localWhen.ToString("t", culture);
			// Days are counted between calendar dates, not elapsed hours. A test at 11 PM seen at
			// 1 AM the next day therefore gives 1 and reads "yesterday".
			int days = (int)(nowLocal.Date - localWhen.Date).TotalDays;
			if (days == 0)
			{
				return "today " + time;
			}
			if (days == 1)
			{
				return "yesterday " + time;
			}
			if (localWhen.Year != nowLocal.Year)
			{
				return localWhen.ToString("g", culture);
			}

			// The year is stripped from the short date pattern. For "M/d/yyyy" this leaves "M/d/",
			// trimmed to "M/d", so a test 3 days ago reads like "3/14 2:05 PM (3 days ago)". A
			// pattern left shorter than 3 characters falls back to the full short date.
			string shortDate = culture.DateTimeFormat.ShortDatePattern.Replace("y", string.Empty).Trim('/', '.', '-', ' ');
			string sentence = (shortDate.Length < 3 ? localWhen.ToString("d", culture) : localWhen.ToString(shortDate, culture)) + " " + time;
			// Only a negative day count, from a stamp later than now, reaches here with days <= 1,
			// and it gets no "days ago" suffix.
			return days <= 1 ? sentence : sentence + " (" + days.ToString(CultureInfo.CurrentCulture) + " days ago)";
		}

		/// <summary>
		/// Writes the pair that ShowRememberedHeyexProbe reads on the next load: the sentence (null
		/// stored as empty) and the current UTC ticks as an invariant string.
		/// </summary>
		private void RememberHeyexProbe(string sentence)
		{
			((IDictionary<string, object>)mAppSettings.Values)[HeyexLastProbeSetting] = sentence ?? string.Empty;
			((IDictionary<string, object>)mAppSettings.Values)[HeyexLastProbeUtcSetting] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
		}

		private void HeyexConfigSection_Unloaded(object sender, RoutedEventArgs e)
		{
			StopHeyexHealthTimer();
			CancelHeyexFind();
		}

		private void StopHeyexHealthTimer()
		{
			// The null-conditional call lets Unloaded run before Loaded has created a timer.
			mHeyexHealthTimer?.Stop();
		}

		private async void HeyexHealthTimer_Tick(object sender, object e)
		{
			// A tick does nothing while the app is exiting, the window is hidden or another page
			// is active. This avoids calls to the service that nobody would see.
			if (App.Exiting || !IsAppWindowVisible() || !IsConnectedActivePage())
			{
				return;
			}

			// The catch keeps a failed refresh from escaping this async void handler, so later
			// ticks still run.
			try
			{
				await RefreshHeyexUiAsync();
			}
			catch
			{
				// Best-effort live status only.
			}
		}

		private static bool IsAppWindowVisible()
		{
			try
			{
				var window = Window.Current;
				// No current window, or an exception while reading it, counts as visible. In doubt
				// the timer keeps refreshing.
				return window == null || window.Visible;
			}
			catch
			{
				return true;
			}
		}

		private async void HeyexConnectorToggle_Toggled(object sender, RoutedEventArgs e)
		{
			if (mHeyexHydrating)
			{
				return;
			}

			bool enabled = chkHeyexConnectorEnabled.IsChecked == true;
			// The app-wide flag is set before starting, because EnsureHeyexConnectorStartedAsync
			// reads it and stops the connector when it is not true.
			App.aHeyexConnectorEnabled = enabled;

			if (enabled)
			{
				txtHeyexConnectorState.Text = "Starting";
				try
				{
					await EnsureHeyexConnectorStartedAsync("manual toggle");
				}
				catch (Exception ex)
				{
					IALog.Warn("HEYEX connector could not start from settings", ex.Message);
					// A failed start is turned into an explicit stop, so the connector is not left
					// half started.
					HeyexConnectorService.Stop("manual settings toggle failed");
				}
			}
			else
			{
				HeyexConnectorService.Stop("manual settings toggle");
			}

			try
			{
				// The refresh runs for both on and off, so the state text replaces the "Starting"
				// set above.
				await RefreshHeyexUiAsync();
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX config refresh failed: " + ex.Message);
			}
		}

		private static async Task EnsureHeyexConnectorStartedAsync(string source)
		{
			// The checks run in order: exiting, disabled, not signed in. Each stops the connector
			// with the source plus the first reason that applies, for example "manual toggle
			// waiting for sign-in".
			if (App.Exiting)
			{
				HeyexConnectorService.Stop(source + " during exit");
				return;
			}

			if (App.aHeyexConnectorEnabled != true)
			{
				HeyexConnectorService.Stop(source + " disabled");
				return;
			}

			if (!AlbeRo.Auth0.IsAccessTokenAccessible())
			{
				HeyexConnectorService.Stop(source + " waiting for sign-in");
				return;
			}

			await HeyexConnectorService.RestartAsync(source);
		}

		private void HeyexBackfill_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// An index of -1 means no selection and is ignored, as are events during hydration.
			if (mHeyexHydrating || cmbHeyexBackfill.SelectedIndex < 0)
			{
				return;
			}

			// Index 1 stores "all", any other index stores "new", and the value is saved under
			// "heyexbackfillmode" for the next load.
			App.aHeyexBackfillMode = cmbHeyexBackfill.SelectedIndex == 1 ? "all" : "new";
			mAppSettings.Values["heyexbackfillmode"] = App.aHeyexBackfillMode;
		}

		private async void ChooseHeyexRoot_Click(object sender, RoutedEventArgs e)
		{
			await ChooseHeyexRootAsync();
		}

		private async Task ChooseHeyexRootAsync(bool waitForTest = true)
		{
			var picker = new FolderPicker();
			picker.ViewMode = PickerViewMode.List;
			picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
			// The ".set" filter only decides which files the picker shows; the folder itself is
			// what is returned.
			picker.FileTypeFilter.Add(".set");

			var folder = await picker.PickSingleFolderAsync();
			if (folder == null)
			{
				// A cancelled picker still refreshes the UI, so the fields show the stored
				// configuration again.
				await RefreshHeyexUiAsync();
				return;
			}

			// AddOrReplace keeps access to the folder under the one fixed token name, overwriting
			// any earlier choice that the service would otherwise reopen.
			StorageApplicationPermissions.FutureAccessList.AddOrReplace(HeyexConnectorService.FolderTokenName, folder, "DradeZa HEYEX connector");
			mHeyexRootSet = true;
			UpdateHeyexBrowseEnabled();
			// The probe runs right after a pick, so the result line describes the new folder.
			await RunHeyexProbeAsync();
		}

		private async void ChooseHeyexExport_Click(object sender, RoutedEventArgs e)
		{
			var picker = new FolderPicker();
			picker.ViewMode = PickerViewMode.List;
			picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
			picker.FileTypeFilter.Add(".jpg");

			var folder = await picker.PickSingleFolderAsync();
			if (folder == null)
			{
				await RefreshHeyexUiAsync();
				return;
			}

			// Same pattern as the root folder, but under ExportFolderTokenName.
			StorageApplicationPermissions.FutureAccessList.AddOrReplace(HeyexConnectorService.ExportFolderTokenName, folder, "DradeZa HEYEX export");
			Debug.WriteLine("HEYEX export destination set: " + folder.Path);
			await RefreshHeyexUiAsync();
		}

		private async void ClearHeyexExport_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// A non-null folder is stored as the export destination. Null is taken to mean the
				// export already points at the default folder, as the log line says.
				var folder = await HeyexConnectorService.GetLocalImportFolderAsync();
				if (folder != null)
				{
					StorageApplicationPermissions.FutureAccessList.AddOrReplace(HeyexConnectorService.ExportFolderTokenName, folder, "DradeZa HEYEX export default");
					Debug.WriteLine("HEYEX export destination reset to DradeZa folder: " + folder.Path);
				}
				else
				{
					Debug.WriteLine("HEYEX export destination already uses the DradeZa folder.");
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX export destination reset failed: " + ex.Message);
			}
			// The refresh runs whether the reset worked or failed.
			await RefreshHeyexUiAsync();
		}

		private async void HeyexTestFolder_Click(object sender, RoutedEventArgs e)
		{
			await RunHeyexProbeAsync();
		}

		private async Task RunHeyexProbeAsync()
		{
			// A second press while a probe runs returns at once. RunHeyexCloudCheckAsync shares
			// the same flag, so a folder probe and a cloud check never overlap.
			if (mHeyexProbeInFlight)
			{
				return;
			}

			mHeyexProbeInFlight = true;
			try
			{
				// Ask the connector service directly rather than reading the folder field.
				var probe = await HeyexConnectorService.ProbeChosenFolderAsync().ConfigureAwait(false);
				// After ConfigureAwait(false) the code may be off the UI thread, so every control
				// change goes through the dispatcher.
				await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
				{
					if (!string.IsNullOrWhiteSpace(probe.StoreRoot))
					{
						txtHeyexRootPath.Text = probe.StoreRoot;
					}
					// The probe's local path fills the export box only when it is empty, so a path
					// already shown is kept.
					if (!string.IsNullOrWhiteSpace(probe.LocalPath) && string.IsNullOrWhiteSpace(txtHeyexExportPath.Text))
					{
						txtHeyexExportPath.Text = probe.LocalPath;
					}
					txtHeyexConnectorState.Text = probe.ConnectorState;
					// A non-blank Step is a problem and wins over Sentence. Either one is
					// remembered. When both are blank, the result line keeps its current text.
					if (!string.IsNullOrWhiteSpace(probe.Step))
					{
						ShowHeyexTestProblem(probe.Step);
						RememberHeyexProbe(probe.Step);
					}
					else if (!string.IsNullOrWhiteSpace(probe.Sentence))
					{
						ShowHeyexTestOk(probe.Sentence, DateTime.UtcNow);
						RememberHeyexProbe(probe.Sentence);
					}
					UpdateHeyexBrowseEnabled();
				});
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX config test failed: " + ex.Message);
				await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
				{
					txtHeyexConnectorState.Text = HeyexConnectorService.GetState();
					ShowHeyexTestProblem("Could not test the folder. Send support log.");
					UpdateHeyexBrowseEnabled();
				});
			}
			finally
			{
				// Cleared in finally so that a failed probe does not block later tests and cloud
				// checks.
				mHeyexProbeInFlight = false;
			}
		}

		private async Task RefreshHeyexUiAsync()
		{
			// All service reads happen off the UI thread and are then applied in one dispatcher
			// call.
			HeyexConfiguration config = await HeyexConnectorService.GetConfigurationAsync().ConfigureAwait(false);
			var settings = HeyexConnectorService.GetSettings();

			HeyexCardCounts cardCounts;
			try
			{
				cardCounts = await HeyexConnectorService.GetCardCountsAsync().ConfigureAwait(false);
			}
			catch
			{
				// A failed count read gives null, which makes ShowHeyexCounts hide the counts line
				// instead of failing the refresh.
				cardCounts = null;
			}
			string healthState = await HeyexConnectorService.GetHealthStateAsync().ConfigureAwait(false);
			await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
			{
				if (!string.IsNullOrWhiteSpace(config.StoreRoot))
				{
					txtHeyexRootPath.Text = config.StoreRoot;
				}
				// This is applied after StoreRoot, so a non-blank SetupPath wins when both are
				// set.
				if (!string.IsNullOrWhiteSpace(settings.SetupPath))
				{
					txtHeyexRootPath.Text = settings.SetupPath;
				}

				txtHeyexExportPath.Text = !string.IsNullOrWhiteSpace(config.ExportCopyPath) ? config.ExportCopyPath : settings.DestinationFolderPath;

				// The root flag follows the text now shown, which gates the browse controls in
				// UpdateHeyexBrowseEnabled.
				mHeyexRootSet = !string.IsNullOrWhiteSpace(txtHeyexRootPath.Text);
				txtHeyexConnectorState.Text = HeyexConnectorService.GetState();
				ShowHeyexCounts(cardCounts, DateTime.Now);
				if (config.NewestStatus == "Found")
				{
					// "0.#" drops a trailing zero. With Ready set, an age of 2.5 gives "Heyex
					// store found and watched, newest scan 2.5 hours ago." and 5.0 gives "... 5
					// hours ago.".
					txtHeyexBrowseStatus.Text =
						"Heyex store found" + (config.Ready ? " and watched" : "")
						+ (config.NewestAgeHours == null ? "" : ", newest scan " + config.NewestAgeHours.Value.ToString("0.#", CultureInfo.CurrentCulture) + " hours ago.");
				}
				else
				{
					txtHeyexBrowseStatus.Text = !string.IsNullOrWhiteSpace(txtHeyexRootPath.Text)
						? BuildHeyexHealthMessage(healthState)
						: "Choose the HEYEX folder first.";
				}

				UpdateHeyexBrowseEnabled();
			});
		}

		private void ShowHeyexCounts(AlbeRo.Classes.HeyexCardCounts counts, DateTime nowLocal)
		{
			if (txtHeyexCounts == null)
			{
				return;
			}

			if (counts == null || counts.Walk == null)
			{
				txtHeyexCounts.Visibility = Visibility.Collapsed;
				return;
			}

			// Nothing has been counted yet: never flash a misleading 0.
			bool countStillLoading = counts.IndexedSeries == 0;
			string sentence = countStillLoading
				? "Counting HEYEX's scans\u2026"
				: LORVIDEX.Core.Heidelberg.HeyexCountsCardLine.Line(counts.Walk, counts.HistoryListed, HeyexConnectorService.ParseBackfillMode(App.aHeyexBackfillMode), DiskSpaceGuard.HistoryPaused);
			string detail = LORVIDEX.Core.Heidelberg.HeyexCountsCardLine.Detail(
				countStillLoading ? null : counts.Walk,
				counts.HistoryListed,
				HeyexFriendlyWhen(counts.CountedUtc, nowLocal));
			// Text and tooltip are assigned only when they differ. A timer refresh with equal
			// values therefore leaves the controls untouched.
			if (!string.Equals(txtHeyexCounts.Text, sentence, StringComparison.Ordinal))
			{
				txtHeyexCounts.Text = sentence;
			}
			if (!string.Equals(ToolTipService.GetToolTip(txtHeyexCounts) as string, detail, StringComparison.Ordinal))
			{
				ToolTipService.SetToolTip(txtHeyexCounts, detail);
			}
			txtHeyexCounts.Visibility = Visibility.Visible;
		}

		private static string BuildHeyexHealthMessage(string healthState)
		{
			// The state is trimmed and lower-cased, so " Watching " maps to "Watching.". Null and
			// unknown states fall to the default wording.
			switch ((healthState ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "watching":
					return "Watching.";
				case "not configured":
					return "Choose the HEYEX folder to start (HEYEX 1: the one with data and patients; HEYEX 2: the ImagePool folder).";
				case "wrong folder":
					return "That is not a HEYEX folder. HEYEX 1: the folder with both data and patients. HEYEX 2: the ImagePool folder (MC1, MC2 … inside).";
				case "store root missing":
					return "HEYEX folder not found (drive or share offline?). Choose HEYEX folder.";
				case "access denied":
					return "No permission to read the HEYEX folder. Choose HEYEX folder.";
				case "database unreadable":
					return "HEYEX's database (data\\hr.mdb) couldn't be read. Send support log.";
				case "copy failed":
					return "DradeZa couldn't save a converted scan. Send support log.";
				case "share not answering":
					return "HEYEX's folder is not answering (the share or its disk is slow). "
					       + "DradeZa keeps trying; nothing is lost.";
				case "decode failed":
					return "A HEYEX scan couldn't be converted (it is skipped; the rest continue). Send support log.";
				case "autosave disabled":
					return "HEYEX watching needs AutoSave turned on in DradeZa settings.";
				case "starting":
					return "Starting HEYEX folder watching.";
				case "disabled":
					return "HEYEX watching is off.";
				case "stopped":
					return "HEYEX watching is waiting for sign-in.";
				default:
					return "HEYEX watching is waiting to start.";
			}
		}

		// --- HEYEX scan list (read-only) ---------------------------------------------------

		/// <summary>The four scope buttons, in display order.</summary>
		private IEnumerable<Button> HeyexWindowButtons()
		{
			// ApplyHeyexWindowButtons and UpdateHeyexBrowseEnabled both loop over this array, so a
			// new scope button must be added here too.
			return new[]
			{
				btnHeyexWindowToday,
				btnHeyexWindow7d,
				btnHeyexWindow30d,
				btnHeyexWindowAll
			};
		}

		private static LORVIDEX.Core.Heidelberg.HeyexBrowseWindow HeyexWindowFromTag(string tag)
		{
			// A null or unknown tag gives Today, as does "today" itself.
			switch ((tag ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "7d":
					return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days;
				case "30d":
					return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days;
				case "all":
					return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.AllScans;
				default:
					return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Today;
			}
		}

		private static string HeyexWindowTag(LORVIDEX.Core.Heidelberg.HeyexBrowseWindow window)
		{
			// This is the inverse of HeyexWindowFromTag, so the tag of the chosen scope can be
			// compared with each button's Tag.
			switch (window)
			{
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days: return "7d";
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days: return "30d";
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.AllScans: return "all";
				default: return "today";
			}
		}

		/// <summary>The scope's words as the status line says them.</summary>
		private static string HeyexWindowLabel(LORVIDEX.Core.Heidelberg.HeyexBrowseWindow window)
		{
			switch (window)
			{
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days: return "the last 7 days";
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days: return "the last 30 days";
				case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.AllScans: return "all scans";
				default: return "today";
			}
		}

		/// <summary>Highlights the chosen scope's button with the accent style.</summary>
		private void ApplyHeyexWindowButtons()
		{
			// Returns early while the named button is still null.
			if (btnHeyexWindowToday == null)
			{
				return;
			}

			string chosen = HeyexWindowTag(mHeyexWindow);
			foreach (Button button in HeyexWindowButtons())
			{
				object style;
				bool active = string.Equals(button.Tag as string, chosen, StringComparison.OrdinalIgnoreCase);
				// Only the chosen button gets AccentButtonStyle, and only if the app resources
				// hold it. Every other button gets a null style and falls back to the default
				// look.
				button.Style = active && Application.Current.Resources.TryGetValue("AccentButtonStyle", out style)
					? style as Style
					: null;
			}
		}

		private void UpdateHeyexBrowseEnabled()
		{
			if (btnHeyexSearch == null)
			{
				return;
			}

			bool folderSet = mHeyexRootSet;
			// Browse controls are disabled while a listing or an import runs, and all of them need
			// a chosen folder.
			bool idle = !mHeyexBrowseInFlight && !mHeyexImportInFlight;
			btnHeyexSearch.IsEnabled = folderSet && idle;
			btnHeyexRefreshList.IsEnabled = folderSet && idle;
			// The search box depends only on the folder, so typing stays possible while a listing
			// runs.
			txtHeyexSearch.IsEnabled = folderSet;
			chkHeyexNewOnly.IsEnabled = folderSet && idle;
			foreach (Button button in HeyexWindowButtons())
			{
				button.IsEnabled = folderSet && idle;
			}
			// The status line is overwritten only when no listing is running, so a listing's own
			// status is not replaced.
			if (!folderSet && !mHeyexBrowseInFlight)
			{
				txtHeyexBrowseStatus.Text = "Choose the HEYEX folder first.";
			}
			UpdateHeyexSelectionControls();
		}

		/// <summary>A scope button says which range to show. Tapping the one already showing is a
		/// no-op unless the view went stale; then it is fetched again in place.</summary>
		private async void HeyexWindow_Click(object sender, RoutedEventArgs e)
		{
			// A sender with no usable Tag maps to Today.
			var tapped = HeyexWindowFromTag((sender as FrameworkElement)?.Tag as string);
			bool same = tapped == mHeyexWindow;
			mHeyexWindow = tapped;
			ApplyHeyexWindowButtons();

			// mHeyexStale is set when a background outcome arrived for another scope or page, so
			// it makes a second tap fetch again.
			if (same && !mHeyexStale)
			{
				return;
			}

			// Different scope → start at its first page. Same scope again → keep the page being read.
			await RunHeyexListAsync(same ? mHeyexPageIndex : 0, false);
		}

		private async void HeyexNewOnly_Changed(object sender, RoutedEventArgs e)
		{
			// Ignores changes the code makes to the box itself while that suppression flag is set.
			if (mSuppressHeyexSelectionChange)
			{
				return;
			}

			await RunHeyexListAsync(mHeyexPageIndex, false);
			SaveHeyexListState();

			// "Select only new ones" applies to the rows just listed, so it runs after the list has answered.
			if (chkHeyexNewOnly.IsChecked == true)
			{
				await SelectHeyexNewOnlyAsync(skipProbe: HeyexNewOnlyUsesAnswers());
			}
		}

		private void HeyexSearch_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter)
			{
				// Marking the key handled keeps Enter from also reaching other handlers, and the
				// search starts at page 0.
				e.Handled = true;
				RunHeyexListAsync(pageIndex: 0, refreshIndex: false);
			}
		}

		private async void HeyexSearch_Click(object sender, RoutedEventArgs e)
		{
			await RunHeyexListAsync(pageIndex: 0, refreshIndex: false);
		}

		private async void HeyexRefreshList_Click(object sender, RoutedEventArgs e)
		{
			// Refresh keeps the page being read but asks the service to rebuild its index.
			await RunHeyexListAsync(mHeyexPageIndex, refreshIndex: true);
		}

		private async void HeyexPrevPage_Click(object sender, RoutedEventArgs e)
		{
			// Passes the neighbouring page index; GoToHeyexPageAsync receives it as is.
			await GoToHeyexPageAsync(mHeyexPageIndex - 1);
		}

		private async void HeyexNextPage_Click(object sender, RoutedEventArgs e)
		{
			await GoToHeyexPageAsync(mHeyexPageIndex + 1);
		}

		// --- HEYEX list: pages, live refresh, cloud state ---------------------------------

		private Task RunHeyexListAsync(int pageIndex, bool refreshIndex)
		{
			return RunHeyexListAsync(pageIndex, refreshIndex, quiet: false, mayRefresh: true);
		}

		private async Task RunHeyexListAsync(int pageIndex, bool refreshIndex, bool quiet, bool mayRefresh)
		{
			if (mHeyexBrowseInFlight)
			{
				// A listing is already running; mark the summary unfinished so it is fetched again.
				MarkHeyexUnsummarized();
				return;
			}

			mHeyexBrowseInFlight = true;
			// Any fetch, quiet or not, clears the stale mark that HeyexWindow_Click checks.
			mHeyexStale = false;
			// A manual press drops any background refresh still running and clears its mark.
			if (!quiet)
			{
				mHeyexBackgroundRefresh = null;
				mHeyexBackgroundRefreshLanded = false;
				mHeyexNoticeShown = false;
				SetHeyexAttention(false);
			}

			bool asked = false;
			UpdateHeyexBrowseEnabled();
			string message;
			IReadOnlyList<LORVIDEX.Core.Heidelberg.HeyexBrowseRow> rows = null;
			try
			{
				HeyexListRequest request = new HeyexListRequest
				{
					SearchText = txtHeyexSearch.Text ?? string.Empty,
					PageSize = cmbHeyexPageSize.SelectedIndex == 0 ? 10 : 20,
					Window = mHeyexWindow,
					RefreshIndex = refreshIndex,
					Quiet = quiet,
					HideImported = App.aHeyexHideImported,
					PageIndex = pageIndex
				};
				rows = await HeyexConnectorService.ListScansAsync(request);
				HeyexListResult list = HeyexConnectorService.LastListResult;

				// The service's last result carries a generation. If it differs from
				// mHeyexListGeneration, the rows are dropped and the screen is not touched.
				if (list != null && list.Generation != mHeyexListGeneration)
				{
					// A newer listing overtook this one while it read: these rows are stale.
					MarkHeyexUnsummarized();
					return;
				}

				RememberHeyexListPage(pageIndex);
				mHeyexRefreshWanted = false;
				ShowHeyexRowsInPlace(rows);
				// A background refresh is started only when the caller allows it. asked records
				// whether one really started, which AnnounceHeyexBackgroundRefresh is told.
				asked = mayRefresh && RefreshHeyexInBackground(request);
				await AnnounceHeyexBackgroundRefresh(asked);
				// An empty page reads the store's totals, so the message can say why nothing is
				// listed.
				if (rows.Count == 0)
				{
					var totals = await HeyexConnectorService.ReadListTotalsAsync();
					message = AnnounceHeyexEmptyList(totals);
				}
				else
				{
					message = string.Empty;
				}
				// The status line is set from the merged rows, after ShowHeyexRowsInPlace has
				// updated them.
				UpdateHeyexListStatus(checking: false);
			}
			catch (ArgumentException ex)
			{
				// A deliberate refusal: the user is told, not warned.
				IALog.Info("HEYEX list request refused", ex.Message);
				// An ArgumentException from the service is a refusal, so the rows are cleared and
				// its message is shown instead of a warning. Other exceptions pass to the caller.
				ClearHeyexRows();
				message = ex.Message;
			}
			finally
			{
				mHeyexBrowseInFlight = false;
				UpdateHeyexBrowseEnabled();
				// Say that a background check is still running.
				if (rows != null && !mayRefresh && MarkHeyexUnsummarized())
				{
					txtHeyexBrowseStatus.Text += " Background check still running\u2026";
				}
			}
			mHeyexBrowseInFlight = false;

			// Quiet listings never announce, so background re-reads stay silent.
			if (!quiet)
			{
				if (message.Length > 0)
				{
					await AnnounceToUser(message);
				}
			}
		}

		private async void AwaitHeyexBackgroundRefresh(Task<HeyexBrowseRefreshOutcome> refresh, bool asked)
		{
			HeyexBrowseRefreshOutcome outcome = null;
			try
			{
				// A failed refresh is logged and leaves outcome null, which is handled like
				// "nothing changed". Nothing escapes this async void method.
				outcome = await refresh;
			}
			catch (Exception ex)
			{
				IALog.Warn("HEYEX background refresh outcome could not be read", ex.Message);
			}
			// Cleared before any return, so UpdateHeyexListStatus stops saying a background read
			// is running.
			mHeyexBackgroundRefresh = null;

			// Nothing changed: leave the screen exactly as the press left it, with no announcement.
			if (outcome == null || outcome.Status == LORVIDEX.Core.Heidelberg.HeyexBrowseStatus.NothingChanged || !asked)
			{
				// When no refresh was asked for, the outcome is dropped without marking the check
				// done.
				if (asked)
				{
					await MarkHeyexBackgroundCheckDone();
				}
				return;
			}

			mHeyexBackgroundRefreshLanded = true;
			await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
			{
				// The scope may have changed while the probe was out: applying now would overwrite
				// whatever the user is looking at. Mark it for the next fetch.
				if (outcome.Window != mHeyexWindow)
				{
					// Setting stale instead of applying means the next tap on the current scope
					// button fetches it again.
					mHeyexStale = true;
					return;
				}

				// The page may have moved while Heyex was being asked; this older answer must not
				// overwrite the page now on screen.
				if (outcome.PageIndex != mHeyexPageIndex)
				{
					mHeyexStale = true;
					return;
				}

				ShowHeyexRowsInPlace(outcome.Rows);
				mHeyexRefreshWanted = false;
				ClearLegacySummaryUnfinished();
				UpdateHeyexListStatus(checking: false);
				// The count is added to the status just rebuilt. A NewRows of 3 adds " 3 new scans
				// since then.", and 0 or less adds " Nothing new.".
				txtHeyexBrowseStatus.Text += outcome.NewRows == 1
					? " 1 new scan since then."
					: outcome.NewRows > 1
						? " " + outcome.NewRows.ToString(CultureInfo.CurrentCulture) + " new scans since then."
						: " Nothing new.";
				AnnounceBrowseStatus();
			});
		}

		/// <summary>
		/// Updates the rows for the page on screen in place: a row Heyex did not change is left
		/// untouched, and only the rows this page did not have yet are added. Rows are matched by Heyex's
		/// identity, so the same scan keeps its place however a rebuild reorders the page.
		/// </summary>
		private void ShowHeyexRowsInPlace(IReadOnlyList<LORVIDEX.Core.Heidelberg.HeyexBrowseRow> rows)
		{
			// The Sids the fresh page wants; any held row whose Sid is missing is dropped.
			var wantSids = new HashSet<int>();
			foreach (var r in rows)
			{
				wantSids.Add(r.Entry.Sid);
			}

			// A row the list no longer has is removed first, so Move below only ever reorders rows
			// that answer the new listing — in particular, only one row can hold a given identity.
			var keep = new HashSet<int>();
			// The loop runs backwards so that RemoveAt does not shift rows still to be visited.
			// keep.Add fails on a repeated Sid, so only the last copy of a duplicate survives.
			for (int i = mHeyexRows.Count - 1; i >= 0; i--)
			{
				var held = mHeyexRows[i];
				if (!wantSids.Contains(held.Sid) || !keep.Add(held.Sid))
				{
					mHeyexRows.RemoveAt(i);
				}
			}

			var byId = new Dictionary<int, ConfigPage.HeyexRowVm>();
			foreach (var held in mHeyexRows)
			{
				byId[held.Sid] = held;
			}

			for (int i = 0; i < rows.Count; i++)
			{
				var fresh = rows[i];

				ConfigPage.HeyexRowVm existing;
				// existing stays null for a scan that this page did not hold before.
				byId.TryGetValue(fresh.Entry.Sid, out existing);

				// A replacement row must not reset a cloud state that the old row already proved.
				if (existing != null && existing.Row != null)
				{
					CarryHeyexCloud(existing.Row, fresh);
				}

				// A new view-model is built for every row; whether it replaces the old one is
				// decided by SameCells below.
				var vm = BuildHeyexRow(fresh);
				if (fresh.CloudPresence != LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Unknown
					&& fresh.CloudPresence != LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Checking)
				{
					ApplyHeyexCloud(vm);
				}

				bool alreadyCloud = fresh.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.InCloud;
				// Selection carries over only if the old row was selected and the new one is still
				// importable, not imported and not in the cloud.
				vm.IsSelected = existing != null && existing.IsSelected && vm.CanImport && !fresh.AlreadyImported && !alreadyCloud;

				int at = existing == null ? -1 : mHeyexRows.IndexOf(existing);
				if (at < 0)
				{
					// Inserting at min(i, count) builds the page in order. With only C held and
					// fresh rows A, B, C: A goes in at 0, B at 1, and C is already at 2.
					mHeyexRows.Insert(Math.Min(i, mHeyexRows.Count), vm);
				}
				else
				{
					if (at != i)
					{
						// Move keeps the same object at its new index, so a reordered scan keeps
						// its control state.
						mHeyexRows.Move(at, i);
					}
					if (existing.SameCells(vm))
					{
						// Untouched row: its text and its position stay; only state the cells
						// do not show is refreshed in place.
						existing.TakeStateFrom(vm);
					}
					else
					{
						// The position was fixed by Move above, so the new view-model replaces the
						// old one at index i.
						mHeyexRows[i] = vm;
					}
				}
			}

			// Anything past the fresh row count is trimmed from the end.
			while (mHeyexRows.Count > rows.Count)
			{
				mHeyexRows.RemoveAt(mHeyexRows.Count - 1);
			}
		}

		/// <summary>Carries proven cloud state from one row to its replacement.</summary>
		private static void CarryHeyexCloud(LORVIDEX.Core.Heidelberg.HeyexBrowseRow from, LORVIDEX.Core.Heidelberg.HeyexBrowseRow to)
		{
			// Unknown and Checking are not proven states, so they never overwrite the
			// replacement's values.
			if (from.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Unknown
				|| from.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Checking)
			{
				return;
			}

			to.CloudPresence = from.CloudPresence;
			to.CloudMatchLocal = from.CloudMatchLocal;
			to.CloudMatchSource = from.CloudMatchSource;
			to.CloudMatchDateOnly = from.CloudMatchDateOnly;
			to.CloudPatientId = from.CloudPatientId;
			to.CloudImageId = from.CloudImageId;
		}

		private void UpdateHeyexListStatus(bool checking)
		{
			// Rows with a null Row are counted in neither figure. Importable rows already present
			// are counted only in the first.
			int already = mHeyexRows.Count(r => r.Row != null && r.Row.InDradeZaAnySource);
			int toImport = mHeyexRows.Count(r => r.CanImport && r.Row != null && !r.Row.InDradeZaAnySource);
			// mHeyexLastScope leads the line, and the "(checking the cloud…)" and background-read
			// parts are added only while they apply.
			txtHeyexBrowseStatus.Text = mHeyexLastScope
				+ " This page: " + already.ToString(CultureInfo.CurrentCulture)
				+ " in DradeZa, " + toImport.ToString(CultureInfo.CurrentCulture) + " to import"
				+ (checking ? " (checking the cloud…)." : ".")
				+ (mHeyexBackgroundRefresh != null ? " Reading HEYEX again in the background…" : string.Empty);
		}

		/// <summary>
		/// Checks the listed rows against the cloud.
		/// </summary>
		private async Task RunHeyexCloudCheckAsync(IReadOnlyList<LORVIDEX.Core.Heidelberg.HeyexBrowseRow> rows, int generation, bool quiet)
		{
			// The flag is shared with RunHeyexProbeAsync, so a cloud check is skipped, not queued,
			// while a folder probe runs.
			if (mHeyexProbeInFlight)
			{
				IALog.Info("HEYEX cloud check skipped", "another HEYEX probe is still running");
				return;
			}

			if (!AlbeRo.Auth0.IsAccessTokenAccessible())
			{
				// Quiet checks give no sign-in hint and simply return.
				if (!quiet)
				{
					await AnnounceToUser("Sign in to DradeZa first, then press Refresh to compare this list with the cloud.");
				}
				return;
			}

			mHeyexProbeInFlight = true;

			try
			{
				// Only the versions this list is showing that still need verifying.
				IReadOnlyList<long> versions = await HeyexConnectorService.VerificationNeededVersionsAsync(rows);

				// A superseded listing stops here; its rows are not what anyone is looking at any more.
				if (generation != mHeyexListGeneration)
				{
					return;
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine("HEYEX cloud version check failed: " + ex.Message);
				if (!quiet)
				{
					// Only a non-quiet check tells the user. A quiet failure is just written to
					// the debug output.
					await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, () => AnnounceToUser("Could not reach the cloud this time. Press Refresh to try again."));
				}
			}
			finally
			{
				// Released in finally, so a failed check does not block later probes.
				mHeyexProbeInFlight = false;
			}
		}

		/// <summary>
		/// Opens the patient's views page with the scan's image when the cloud says which.
		/// </summary>
		private async void HeyexOpenPatient_Click(object sender, RoutedEventArgs e)
		{
			if (!AlbeRo.Auth0.IsAccessTokenAccessible())
			{
				await AnnounceToUser("Cannot reach the cloud right now — sign in on the DradeZa page.");
				return;
			}

			var button = sender as Button;
			var row = button == null ? null : button.DataContext as ConfigPage.HeyexRowVm;
			Guid? pid = null;
			// An empty Guid counts as no patient, the same as null.
			if (row != null && row.CloudMatchLocal != null && row.CloudMatchLocal.pid != null && row.CloudMatchLocal.pid.Value != default(Guid))
			{
				pid = row.CloudMatchLocal.pid;
			}
			Guid? imgId = null;
			// The image id is optional here; without one, OpenHeyexCloudLinkAsync is called with
			// null.
			if (row != null && row.CloudMatchLocal != null && row.CloudMatchLocal.imgId != null && row.CloudMatchLocal.imgId.Value != default(Guid))
			{
				imgId = row.CloudMatchLocal.imgId;
			}
			Guid? pidCap = pid;
			if (pidCap == null || pidCap.Value == default(Guid))
			{
				await AnnounceToUser("This scan is not linked to a cloud patient to open.");
				return;
			}

			await OpenHeyexCloudLinkAsync(pidCap.Value, imgId);
		}

		/// <summary>
		/// Opens the patient's views page on the scan's image.
		/// </summary>
		private async void HeyexOpenImage_Click(object sender, RoutedEventArgs e)
		{
			if (!AlbeRo.Auth0.IsAccessTokenAccessible())
			{
				await AnnounceToUser("Cannot reach the cloud right now — sign in on the DradeZa page.");
				return;
			}

			var button = sender as Button;
			var row = button == null ? null : button.DataContext as ConfigPage.HeyexRowVm;
			// Unlike HeyexOpenPatient_Click, both a patient and an image id must be present and
			// non-empty.
			if (row == null || row.CloudMatchLocal == null || row.CloudMatchLocal.pid == null || row.CloudMatchLocal.pid.Value == default(Guid)
				|| row.CloudMatchLocal.imgId == null || row.CloudMatchLocal.imgId.Value == default(Guid))
			{
				await AnnounceToUser("This scan has no image record to open.");
				return;
			}
			await OpenHeyexCloudLinkAsync(row.CloudMatchLocal.pid.Value, row.CloudMatchLocal.imgId.Value);
		}

		private async Task OpenHeyexCloudLinkAsync(Guid patientId, Guid? imgId)
		{
			// After ConfigureAwait(false) the code may run off the UI thread, so navigation below
			// goes through the dispatcher.
			string sid = await SignIn.GetOrFetchSubAsync().ConfigureAwait(false);
			if (string.IsNullOrWhiteSpace(sid))
			{
				// The service's failure reason is shown when there is one; otherwise a plain
				// not-signed-in message.
				await AnnounceToUser(SignIn.LastSubFailureMessage != null
					? "Cannot open in the cloud: " + SignIn.LastSubFailureMessage
					: "You are not signed in to DradeZa.");
				return;
			}

			try
			{
				// one page only: there is no search text, so this asks for just the one patient
				(PatientEntity pe, Guid peId) = await PageData.FindPatient(null, sid, patientId, 1);
				if (pe == null)
				{
					await AnnounceToUser("That patient is not yours any more. Load patients again and retry.");
					return;
				}

				// The page state is replaced with this patient and its filter reset before
				// navigating, so the image view opens on this patient.
				PatientViewsInfo.ReplaceWith(pe);
				PatientViewsInfo.nAttachmentsMoreThan2 = PageData.PatientViewsInfo.nAttachmentsMoreThan2;
				PatientViewsInfo.filterByStatus = Vm.SetFilterByStatusDefaultValue();
				Vm.InitializePatientViewsPageViewModels(null);
				bool navigated = false;
				await mDispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
				{
					bool moved = ((Frame)Window.Current.Content).Navigate(typeof(PatientViews_rightList_documentation_PatientViewsImageView));
					if (!moved)
					{
						// When Navigate returns false, the link is kept in HeyexPendingLinks
						// together with the image id.
						HeyexPendingLinks.Remember(patientId, imgId);
					}
					navigated = moved;
				});
				if (!navigated)
				{
					await AnnounceToUser("That window is showing another page. Choose the HEYEX folder page and try again.");
				}
			}
			catch (Exception ex)
			{
				// deliberately no exception text in the user's message
				IALog.Warn("Open patient in cloud failed", ex.Message);
				// The user gets a generic message while the log keeps the exception text.
				await AnnounceToUser("Cannot reach the cloud right now. Try again in a moment.");
			}
		}

		private static void ApplyHeyexCloud(ConfigPage.HeyexRowVm vm)
		{
			LORVIDEX.Core.Heidelberg.HeyexBrowseRow row = vm.Row;
			// A cloud answer of "not in the cloud" must not undo the local fact that the same scan was
			// already imported: the status stays, only the text changes. An exact local scan is never unchecked here.
			if (row.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.InCloud && !row.AlreadyImported)
			{
				ApplyHeyexStatus(vm, LORVIDEX.Core.Heidelberg.HeyexBrowseStatus.ImportedByDradeZa, DescribeHeyexInDradeZa(row));
				vm.IsSelected = false;
			}
			else
			{
				vm.StatusText = DescribeHeyexInDradeZa(row);
			}
			// RefreshCloud runs in both branches, so the row always redraws its cloud part.
			vm.RefreshCloud();
		}
	}
}
