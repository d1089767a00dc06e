/*
 * Runs the EyeSuite photo side of the configuration page. It rechecks patients whose photo state
 * was booked for another look, opens patients, visits and photos in OptosAdvance, and applies the
 * "also send images" and photo device settings. It also tests the shared Images folder and keeps
 * each patient's photo list in step with the connector's reading. RunDueEyeSuiteRechecks reads and
 * trims the due-time and look-count dictionaries, then hands the due patients to
 * RunEyeSuiteCloudCheckAsync. FillEyeSuitePhotos reports when a photo newly became Sent or Failed,
 * so its caller can book the next recheck. Refusals are stored per photo key in mEyeSuiteRefusals
 * and read back through RefusalFor whenever rows are updated or rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using AlbeRo.Entities;
using AlbeRo.Classes;
using Windows.UI.Xaml.Documents;
using Windows.UI;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using AlbeRo.Models;
using System.Diagnostics;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
		/// <summary>
		/// Works through the booked rechecks whose due time has passed. Each due booking is removed
		/// and then either dropped along with its look count, skipped, or turned into one patient
		/// in a single batched cloud check. Times are compared as UTC ticks, so a booking made for
		/// a given UTC moment fires on the first call at or after it.
		/// </summary>
		private void RunDueEyeSuiteRechecks()
		{
			// While a browse is in flight nothing is touched, so the bookings stay and are picked
			// up by a later call.
			if (mEyeSuiteRecheckDue.Count == 0 || mEyeSuiteBrowseInFlight)
				return;
			long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
			// The due keys are copied into a list first because the loop below removes entries
			// from mEyeSuiteRecheckDue, and changing a dictionary while enumerating it throws.
			List<string> dueKeys = mEyeSuiteRecheckDue
				.Where(pair => pair.Value <= nowUtcTicks)
				.Select(pair => pair.Key)
				.ToList();
			if (dueKeys.Count == 0)
				return;
			List<LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowsePatient> due = new List<LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowsePatient>();
			foreach (string patientKey in dueKeys)
			{
				// Removed before any check, so each booking fires at most once; a further look
				// needs a new booking.
				mEyeSuiteRecheckDue.Remove(patientKey);
				EyeSuitePatientVm vm = FindEyeSuitePatient(patientKey);
				int looks;
				// The chain ends, with its look count forgotten, when the patient is no longer on
				// the card, has no usable identity, has no look count, or AsksAgain declines given
				// the patient's cloud state and whether a sent photo is not yet showing.
				if (vm == null || !vm.Patient.HasUsableIdentity ||
				    !mEyeSuiteRecheckLooks.TryGetValue(patientKey, out looks) ||
				    !EyeSuiteTableRecheck.AsksAgain(vm.Patient.Cloud, EyeSuitePhotoSentNotShowing(vm)))
				{
					mEyeSuiteRecheckLooks.Remove(patientKey);   // came right, or nothing to check against
					continue;
				}
				// Book the next recheck FIRST, so a throw in the check below
				// cannot re-run this one at once and count it as two looks.
				mEyeSuiteRecheckLooks[patientKey] = looks + 1;
				// The look is already counted here even when it is skipped, so a patient whose
				// check is still running does not get a second one queued.
				if (mEyeSuiteCheckingPatients.Contains(patientKey))
					continue;                                    // a check for them is already out
				// Called for each patient before they join the batch, keyed by last name, first
				// name and date of birth.
				AlbeRo.Classes.OptosAdvanceConnectorService.Instance
					.InvalidatePersonCloud(vm.Patient.LastName, vm.Patient.FirstName, vm.Patient.DateOfBirth);
				due.Add(vm.Patient);
			}
			if (due.Count > 0)
			{
				// The page token source is created on first need and its token goes with the
				// current page generation. The call is not awaited, so this method returns before
				// the check finishes.
				if (mEyeSuitePageCts == null)
					mEyeSuitePageCts = new CancellationTokenSource();
				RunEyeSuiteCloudCheckAsync(due, mEyeSuitePageGeneration,
					false, mEyeSuitePageCts.Token);
			}
		}

		private async void EyeSuiteOpenPatient_Click(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext carries the patient row. A missing row or unusable
			// identity only shows the EyeSuiteSentLotNo message.
			EyeSuitePatientVm vm = (sender as FrameworkElement)?.DataContext as EyeSuitePatientVm;
			if (vm == null || !vm.Patient.HasUsableIdentity)
			{
				SayEyeSuiteSent(EyeSuiteSentLotNo);
				return;
			}
			// A null image id opens the patient's chart without aiming at any photo.
			await OpenEyeSuitePatientAsync(vm, imgId: null);
		}
		// A photo has no chart of its own, so the patient's chart is opened at that photo.
		private async void EyeSuiteOpenPrintout_Click(object sender, RoutedEventArgs e)
		{
			// The element's Tag holds the photo key, which TryFindOwnPhotoLine must resolve to one
			// of this PC's photo lines. Only the resolved image id is passed on; the visit and
			// line are not needed here.
			EyeSuitePatientVm pvm = (sender as FrameworkElement)?.DataContext as EyeSuitePatientVm;
			System.Guid imgId; EyeSuiteImageVisit visit; EyeSuiteImageLine line;
			if (pvm == null || !pvm.Patient.HasUsableIdentity ||
			    !TryFindOwnPhotoLine((sender as FrameworkElement)?.Tag as string, out imgId, out visit, out line))
			{
				SayEyeSuiteSent(EyeSuiteSentLotNo);
				return;
			}
			await OpenEyeSuitePatientAsync(pvm, imgId);
		}

		/// <summary>
		/// Forwards to the three-argument overload, passing null as its last argument.
		/// </summary>
		private Task OpenEyeSuitePatientAsync(EyeSuitePatientVm vm, Guid? imgId)
			=> OpenEyeSuitePatientAsync(vm, imgId, null);

		// One plain brush, shared by every photo line on the screen.
		private static SolidColorBrush EyeSuiteImagesPlainBrush =>
			sEyeSuiteImagesPlainBrush ?? (sEyeSuiteImagesPlainBrush = new SolidColorBrush(Colors.LightGray));

		/// <summary>
		/// Copies the saved settings into the two check boxes, shows or hides the panels, and fills
		/// the device list. The Changed handlers below return while mEyeSuiteHydrating is set,
		/// which keeps this copy from writing the same values straight back.
		/// </summary>
		private void HydrateEyeSuiteImages()
		{
			chkEyeSuiteAlsoSendImages.IsChecked = EyeSuiteConnectorService.AlsoSendImages;
			chkEyeSuiteImagesSavedOnThisPc.IsChecked = EyeSuiteConnectorService.ImagesSavedOnThisPc;
			ShowEyeSuiteImagesPanels(EyeSuiteConnectorService.AlsoSendImages);
			FillEyeSuiteImageDevices();
		}
		private void ShowEyeSuiteImagesPanels(bool on)
		{
			// The main and advanced panels always follow the same single flag.
			panelEyeSuiteImages.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
			panelEyeSuiteImagesAdvanced.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
		}
		private void EyeSuiteImagesSavedOnThisPc_Changed(object sender, RoutedEventArgs e)
		{
			if (mEyeSuiteHydrating)
				return;
			// IsChecked is a nullable bool; comparing with true turns an unset box into false.
			bool asked = chkEyeSuiteImagesSavedOnThisPc.IsChecked == true;
			// The setting is written inside a named App.EnterUiSection scope, which is disposed
			// right after the single assignment.
			using (App.EnterUiSection("ConfigPage.EyeSuite.ImagesSavedOnThisPc"))
				EyeSuiteConnectorService.ImagesSavedOnThisPc = asked;
			// Saved: name the way the drive paths are read. Not saved: there are none to read - say so
			// plainly (a person may then see pictures that do not arrive).
			SetEyeSuiteCardNote(asked
				? "Every PC that takes photos saves them on this PC: drive paths EyeSuite stored (C:\\...) are read from this PC's drive. Press Test photos to check."
				: "Drive paths EyeSuite stored (C:\\...) are not read on this PC. Choose the shared photos folder if photos are saved on another PC.");
		}
		private async void EyeSuiteAlsoSendImages_Changed(object sender, RoutedEventArgs e)
		{
			if (mEyeSuiteHydrating)
				return;
			// Turning sending on also refreshes the images UI; turning it off only hides the
			// panels.
			bool on = chkEyeSuiteAlsoSendImages.IsChecked == true;
			using (App.EnterUiSection("ConfigPage.EyeSuite.AlsoSendImages"))
				EyeSuiteConnectorService.AlsoSendImages = on;
			ShowEyeSuiteImagesPanels(on);
			if (on)
				await RefreshEyeSuiteImagesUiAsync(watching: false);
		}

		private void FillEyeSuiteImageDevices()
		{
			// This flag makes EyeSuiteImageDevice_SelectionChanged ignore the changes caused by
			// Items.Clear and SelectedIndex below. The finally block resets it even if filling
			// throws, so later user picks are not ignored.
			mEyeSuiteImageDeviceFilling = true;
			try
			{
				// An empty saved choice matches the Automatic entry, whose Tag is an empty string.
				string current = EyeSuiteConnectorService.ImageDeviceChoice;
				cmbEyeSuiteImageDevice.Items.Clear();
				cmbEyeSuiteImageDevice.Items.Add(new ComboBoxItem
				{
					Content = "Automatic (EyeSuite's device name, else Slit lamp)",
					Tag = string.Empty
				});
				// The clinic's own devices (Octopus excluded) - only ever from the loaded list.
				List<string> names = new List<string>();
				try
				{
					// Names are taken only when the device list is loaded for the current
					// location. Nulls, blank names and any name containing Octopus in any case are
					// dropped, the rest are trimmed, made distinct ignoring case and sorted. For
					// example, "Slit Lamp" and "slit lamp " end up as a single entry.
					if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId) && StorageMgr.Instance.Devices != null)
						names = StorageMgr.Instance.Devices
							.Where(device => device != null && !string.IsNullOrWhiteSpace(device.Name) && device.Name.IndexOf("Octopus", StringComparison.OrdinalIgnoreCase) < 0)
							.Select(device => device.Name.Trim())
							.Distinct(StringComparer.OrdinalIgnoreCase)
							.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
				}
				catch
				{
					// Any failure while reading the list leaves only Automatic plus the saved
					// choice.
					names = new List<string>();
				}
				// A saved choice that is missing from the list, for instance because the list is
				// not loaded, is put first so the selection is kept rather than silently falling
				// back to Automatic.
				if (!string.IsNullOrEmpty(current) && !names.Contains(current, StringComparer.OrdinalIgnoreCase))
					names.Insert(0, current);
				// Index 0 is Automatic. Each name's index is read after it is added, so with names
				// A and B, choosing B selects index 2.
				int selectedIndex = 0;
				for (int i = 0; i < names.Count; i++)
				{
					string name = names[i];
					cmbEyeSuiteImageDevice.Items.Add(new ComboBoxItem { Content = name, Tag = name });
					if (string.Equals(name, current, StringComparison.OrdinalIgnoreCase))
						selectedIndex = cmbEyeSuiteImageDevice.Items.Count - 1;
				}
				cmbEyeSuiteImageDevice.SelectedIndex = selectedIndex;
			}
			finally
			{
				mEyeSuiteImageDeviceFilling = false;
			}
		}
		private void EyeSuiteImageDevice_DropDownOpened(object sender, object e)
		{
			// A list holding only Automatic is refilled when opened, which picks up a device list
			// that loaded after the page was filled.
			if (cmbEyeSuiteImageDevice.Items.Count <= 1)
				FillEyeSuiteImageDevices();
		}
		private void EyeSuiteImageDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Changes made while hydrating or filling are not user choices and must not be saved.
			if (mEyeSuiteHydrating || mEyeSuiteImageDeviceFilling)
				return;
			// The Tag, not the shown text, is what gets saved; no selection saves an empty string,
			// which means automatic.
			string chosen = (cmbEyeSuiteImageDevice.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
			EyeSuiteConnectorService.ImageDeviceChoice = chosen;
			string choiceNote = null;
			// For a named device, DeviceReplacedNote may return a note built from the current
			// device names. An InvalidOperationException there falls back to the plain note naming
			// the chosen device.
			if (chosen.Length > 0)
			{
				try
				{
					List<string> devices = StorageMgr.Instance.Devices == null
						? new List<string>()
						: StorageMgr.Instance.Devices.Where(device => device != null).Select(device => device.Name).ToList();
					choiceNote = EyeSuiteImageIdentity.DeviceReplacedNote(null, chosen, devices);
				}
				catch (InvalidOperationException)
				{
					choiceNote = null;
				}
			}
			SetEyeSuiteCardNote(chosen.Length == 0
				? "Photos go to EyeSuite's own device name (or 'Slit lamp' when EyeSuite has none). Press Test photos to see the name used."
				: (choiceNote ?? "Photos go to the device '" + chosen + "'."));
		}

		private async void ChooseEyeSuiteImages_Click(object sender, RoutedEventArgs e)
		{
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.ChooseImagesFolder", ChooseEyeSuiteImagesAsync);
		}

		private async void ClearEyeSuiteImages_Click(object sender, RoutedEventArgs e)
		{
			// The text box is cleared on the UI thread first, and the rest of the clearing runs on
			// a pool thread.
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.ClearImagesFolder", async () =>
			{
				txtEyeSuiteImagesPhotosFolder.Text = string.Empty;
				await Task.Run(async () =>
				{
					try
					{
						// The token must be read here, before it is emptied below, or its
						// recently-used entry could not be removed. A refused removal is ignored
						// so that the settings are still cleared.
						if (EyeSuiteConnectorService.ImagesFolderToken.Length > 0)
							StorageApplicationPermissions.MostRecentlyUsedList
								.Remove(EyeSuiteConnectorService.ImagesFolderToken);
					}
					catch (UnauthorizedAccessException)
					{
						;   // best effort
					}
					using (App.EnterUiSection("ConfigPage.EyeSuite.ClearImagesFolder.Save"))
					{
						await "clear".BeRunOnAwaitAsync();
						// The token and folder path are cleared, the settings saved and then
						// loaded again, all inside one named UI section.
						EyeSuiteConnectorService.ImagesFolderToken = string.Empty;
						EyeSuiteConnectorService.Instance.ClearImagesFolderPath();
						EyeSuiteConnectorService.SaveSettings();
						await EyeSuiteConnectorService.LoadAsync();
					}
				});
				// Back on the calling context after the background work, so the images UI shows
				// the cleared state.
				await RefreshEyeSuiteImagesUiAsync(watching: false);
			});
		}

		// Is the shared Images folder reachable right now, and is its shape as expected?
		// Never sends anything, never writes anywhere.
		private async void EyeSuiteTestImages_Click(object sender, RoutedEventArgs e)
		{
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.TestImagesFolder", async () =>
			{
				// Any earlier result is hidden before the new test starts.
				ShowEyeSuiteImagesTest(string.Empty);
				await Task.Run(async () =>
				{
					string folder = EyeSuiteConnectorService.Instance.ImagesFolderPath;
					EyeSuiteConnectionSettings connection = RemoveTrailingSlash(CurrentEyeSuiteConnectionSettings());
					// The device name is taken from the connection's folder path after its
					// trailing slash is removed.
					string name = EyeSuiteTransfer.DeviceName(connection.FolderPath);
					EyeSuiteImageFolderReading read = null;
					string result;
					// With no folder set, only the no-folder line is shown and read stays null, so
					// the timed pass further down is skipped.
					if (string.IsNullOrWhiteSpace(folder))
						result = EyeSuiteImagesTestNoFolderLine;
					else
					{
						read = EyeSuiteConnectorService.ReadImageFolderState(name);
						// A reachable folder gives the readable or no-dated line, then either the
						// empty period or the seeing prefix with the dated folder names, e.g. "A,
						// B.". One suffix follows, chosen in order: the folder itself looks dated,
						// patient files sit directly in it, or it is dated and has a matching jpg
						// folder. Otherwise no suffix is added. An unreachable folder gives only
						// the cannot-read line.
						string line = read.Reachable
							? ((read.Dated ? EyeSuiteImagesTestReadableLine : EyeSuiteImagesTestNoDatedLine) +
								(read.DatedFolders.Count == 0
									? EyeSuiteEmptyPeriod
									: EyeSuiteImagesTestSeeingPrefix + string.Join(", ", read.DatedFolders) + ".") +
								((LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageFolder.FolderIsNotDated(folder, name))
									? EyeSuiteImagesTestLooksLikeDatedFolderSuffix
									: (read.PatientFilesHere
										? EyeSuiteImagesTestPatientFilesHereSuffix
										: ((read.Dated && EyeSuiteImagesPatientFolderTable.HasMatchingJpgFolder(folder))
											? EyeSuiteImagesTestMatchingFoldersSuffix
											: string.Empty))))
							: EyeSuiteImagesTestCannotReadLine;
						// The recheck line is added to every result except the no-folder one.
						result = line + EyeSuiteImagesTestRecheckLine;
					}
					// This code runs on a pool thread, so the text is set through the dispatcher.
					await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => ShowEyeSuiteImagesTest(result));
					if (read == null || !read.Reachable)
						return;
					// Only the search for the most recent folder is timed. The seconds are shown
					// with one decimal, so 2.345 s reads "2.3".
					Stopwatch first = Stopwatch.StartNew();
					string firstFolder = EyeSuiteImageFolder.MostRecentFolderContaining(folder);
					double firstSeconds = first.Elapsed.TotalSeconds;
					// A count of 1 gets the singular suffix; any other count is written out
					// between the plural prefix and the suffix.
					int shown = EyeSuiteImageFolder.MostRecentImages(firstFolder).Count;
					string quick = EyeSuiteImagesTestQuickPrefix + firstSeconds.ToString("F1") +
						EyeSuiteImagesTestQuickSecondsSuffix +
						EyeSuitePhotosTestLooksAtSuffix +
						Path.GetFileName(firstFolder) + (string.IsNullOrEmpty(firstFolder)
							? EyeSuiteEmptyPeriod
							: (shown == 1
								? EyeSuiteImagesTestQuickFirstSuffix
								: EyeSuiteImagesTestQuickPluralPrefix + shown + EyeSuiteImagesTestQuickFirstSuffix)) +
						EyeSuitePhotosTestCheckingLine;
					await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => ShowEyeSuiteImagesTest(quick));
				});
				// The images UI is refreshed after the background test, and the connection photo
				// line is added last.
				await RefreshEyeSuiteImagesUiAsync(watching: false);
				// A supplementary line, last and never blocking the line above.
				await AddEyeSuiteConnectionPhotoLineAsync(CurrentEyeSuiteConnectionSettings(), null);
			});
		}

		private void ShowEyeSuiteImagesTest(string text)
		{
			// A null or empty text hides the block rather than leaving an empty line on screen.
			txtEyeSuiteImagesTest.Text = text ?? string.Empty;
			txtEyeSuiteImagesTest.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
		}
		private static async Task<string> EyeSuiteConnectionPhotoLineAsync(EyeSuiteConnectionSettings settings)
		{
			// A line is given only when the current settings match the saved ImagesConnection.
			if (!EyeSuiteImagesConnectionSettingsMatch(settings, EyeSuiteConnectorService.ImagesConnection))
				return null;   // untested against THIS setup (or never tested) - keep the sentence out
			return await Task.Run(() =>
			{
				// A null single-facility answer is passed on as true together with an empty
				// string.
				string one = EyeSuiteConnectorService.ImagesSavedOnSingleFacility();
				return LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageFolder.ShapedForTransfer(
					EyeSuiteConnectorService.Instance.ImagesFolderPath, one == null, one ?? string.Empty);
			});
		}
		// Adds one plain line about the shared Images folder to the connection message.
		private async Task AddEyeSuiteConnectionPhotoLineAsync(EyeSuiteConnectionSettings settings, string sentence)
		{
			// Nothing is added when there is no line, when the page is no longer live, or when the
			// message is empty, so this line only ever extends a message that is already shown.
			string line = await EyeSuiteConnectionPhotoLineAsync(settings);
			if (line == null)
				return;
			await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
			{
				if (!IsLiveOnPage() || string.IsNullOrEmpty(txtEyeSuiteMessage.Text))
					return;
				// The optional sentence goes on a new line after the photo line.
				txtEyeSuiteMessage.Text = txtEyeSuiteMessage.Text + " " + line +
					(sentence == null ? string.Empty : Environment.NewLine + sentence);
			});
		}

		// The button under the work list: saves the chart folder shown above it and shows what
		// that now makes of the spot-check.
		private async void EyeSuiteImagesFix_Click(object sender, RoutedEventArgs e)
		{
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.TestConnection.ImagesFix", async () =>
			{
				// The chart folder shown above the work list belongs to whichever route the list shows.
				string folderPath = TextOf(mEyeSuiteImagesSpotCheckShowsEmr ? txtEyeSuiteEmrFolder.Text : txtEyeSuiteOptosFolder.Text);
				// The connection settings are captured before the path is saved, and the
				// spot-check then runs with them.
				EyeSuiteConnectionSettings settings = RemoveTrailingSlash(CurrentEyeSuiteConnectionSettings());
				using (App.EnterUiSection("ConfigPage.EyeSuite.TestConnection.ImagesFix.Save"))
				{
					await folderPath.BeRunOnAwaitAsync();
					EyeSuiteConnectorService.SavePath(folderPath);
				}
				await RunEyeSuiteImagesSpotCheckAsync(settings);
			});
		}

		// Opens the most recent photo in OptosAdvance.
		private async void EyeSuiteImagesFirstSentOpen_Click(object sender, RoutedEventArgs e)
		{
			// The note is copied to a local at click time, so the open uses that note even if the
			// field changes while awaiting.
			AlbeRo.Classes.EyeSuiteFirstPhotoNote note = mEyeSuiteFirstPhoto;
			if (note == null)
			{
				SayEyeSuiteFirstPhoto(EyeSuiteFirstPhotoNoPhotoLine);
				return;
			}
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.TestConnection.FirstPhotoOpen", () =>
				OpenEyeSuiteFirstPhotoAsync(note));
		}
		private async void EyeSuiteImagesFirstSentGotIt_Click(object sender, RoutedEventArgs e)
		{
			AlbeRo.Classes.EyeSuiteFirstPhotoNote note = mEyeSuiteFirstPhoto;
			if (note == null)
			{
				SayEyeSuiteFirstPhoto(null);
				return;
			}
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.TestConnection.FirstPhotoGotIt", async () =>
			{
				EyeSuiteConnectionSettings connection = RemoveTrailingSlash(CurrentEyeSuiteConnectionSettings());
				EyeSuiteConnectionSettings images = EyeSuiteConnectorService.ImagesConnection;
				// Place is null unless the images connection is in Optos mode. In that mode it is
				// the connection folder when no Images folder path is set, and otherwise the
				// images connection's own folder.
				string place = images == null || images.Mode != EyeSuiteCloudMode.Optos ? null :
					(string.IsNullOrWhiteSpace(EyeSuiteConnectorService.Instance.ImagesFolderPath) ? connection.FolderPath : images.FolderPath);
				// Runs on a pool thread with the note's exam key, key, device name and local
				// recorded time. A null result means there was nothing to ignore.
				string ignored = await Task.Run(() => LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageFolder.IgnoreMovedSentence(
					place, note.ExamKey, note.Key, EyeSuiteConnectorService.DeviceName, note.Recorded.LocalDateTime));
				await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
					SayEyeSuiteFirstPhoto(ignored == null
						? EyeSuiteFirstPhotoNothingToIgnoreLine
						: EyeSuiteFirstPhotoIgnoredLine));
				await RefreshEyeSuiteImagesUiAsync(watching: false);
			});
		}
		// The page's note on the most recent photo.
		private void SayEyeSuiteFirstPhoto(string text)
		{
			// A null or empty text clears the note and collapses it.
			txtEyeSuiteImagesFirstSentStatus.Text = text ?? string.Empty;
			txtEyeSuiteImagesFirstSentStatus.Visibility =
				string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
		}

		// Fills one person's photo list on the card. Returns true when a photo has newly become
		// sent or refused - the caller then books a recheck (EyeSuiteTableRecheck).
		private bool FillEyeSuitePhotos(EyeSuitePatientVm vm, LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowsePatient patient,
			IReadOnlyDictionary<string, LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSend> manual)
		{
			// Expansion state and the previous status of each photo are snapshotted from the
			// existing rows before anything is cleared, so rebuilt visits keep their expansion and
			// status changes can still be detected.
			LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagePatientPhotos photos = patient.Photos;
			Dictionary<string, LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus> statuses = new Dictionary<string, LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus>(StringComparer.OrdinalIgnoreCase);
			HashSet<uint> expanded = new HashSet<uint>();
			foreach (EyeSuitePhotoVisitVm visitVm in vm.PhotoVisits)
			{
				if (visitVm.Expanded)
					expanded.Add(visitVm.ExamKey);
				foreach (EyeSuitePhotoLineVm lineVm in visitVm.Photos)
					statuses[lineVm.Key] = lineVm.Line.Status;
			}
			if (photos == null)
			{
				// With no photos, the rows are cleared and no recheck is asked for.
				if (vm.PhotoVisits.Count > 0)
					vm.PhotoVisits.Clear();                  // the photos left this PC's log
				return false;
			}
			// One pass: every photo's manual-send note, and whether any photo has changed to sent or
			// refused since the last fill.
			bool still = false;
			foreach (LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageLine line in photos.Lines)
			{
				LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSend item;
				// The manual-send note is set on the line objects before the shape test, so it
				// reaches both the in-place update and the rebuilt rows.
				if (manual != null && manual.TryGetValue(line.Key, out item))
					line.ManualSend = item;
				LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus was;
				// Counts only a photo that already had a row whose status was neither Sent nor
				// Failed and is now Sent or Failed. Sent changing to Failed, or a photo with no
				// earlier row, does not count.
				if ((line.Status == EyeSuiteImageStatus.Sent || line.Status == EyeSuiteImageStatus.Failed) &&
					statuses.TryGetValue(line.Key, out was) && was != EyeSuiteImageStatus.Sent &&
					was != EyeSuiteImageStatus.Failed)
					still = true;
			}
			// Same visits and the same photos? NO rebuild - the rows stay, their Line object
			// is updated in place (Refresh re-reads the row and raises PropertyChanged), so the
			// list does not jump back to the top on every refresh.
			// Photos that left or changed fall through to the rebuild.
			bool sameShape = vm.PhotoVisits.Count == photos.Visits.Count;
			// The shape matches only when the visit counts agree, each visit's ExamKey is equal in
			// order, and each visit's photo keys are equal in order, ignoring case. Any reordering
			// forces a rebuild.
			for (int v = 0; sameShape && v < photos.Visits.Count; v++)
			{
				EyeSuitePhotoVisitVm visitVm = vm.PhotoVisits[v];
				sameShape = visitVm.ExamKey == photos.Visits[v].ExamKey &&
					visitVm.Photos.Count == photos.Visits[v].Photos.Count;
				for (int p = 0; sameShape && p < visitVm.Photos.Count; p++)
					sameShape = string.Equals(visitVm.Photos[p].Key, photos.Visits[v].Photos[p].Key, StringComparison.OrdinalIgnoreCase);
			}
			if (sameShape)
			{
				for (int v = 0; v < photos.Visits.Count; v++)
				{
					EyeSuitePhotoVisitVm visitVm = vm.PhotoVisits[v];
					visitVm.Visit = photos.Visits[v];
					for (int p = 0; p < visitVm.Photos.Count; p++)
					{
						// In-place updates swap in the new line, re-read the photo's refusal text,
						// and then refresh the visit.
						visitVm.Photos[p].Line = photos.Visits[v].Photos[p];
						visitVm.Photos[p].Refusal = RefusalFor(visitVm.Photos[p].Key);
					}
					visitVm.Refresh();
				}
				return still;
			}
			// A rebuild restores expansion by ExamKey from the snapshot, so a visit that is still
			// present stays open.
			vm.PhotoVisits.Clear();
			foreach (LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageVisit visit in photos.Visits)
			{
				EyeSuitePhotoVisitVm visitVm = new EyeSuitePhotoVisitVm
				{
					Owner = vm,
					Visit = visit,
					Expanded = expanded.Contains(visit.ExamKey)
				};
				foreach (LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageLine line in visit.Photos)
					visitVm.Photos.Add(new EyeSuitePhotoLineVm { Owner = vm, Line = line, Refusal = RefusalFor(line.Key) });
				vm.PhotoVisits.Add(visitVm);
			}
			return still;
		}
		// The refusal noted for a photo, or null.
		private string RefusalFor(string key)
		{
			EyeSuiteRefusal refusal;
			// Returns only the stored text; the stored until-time is not looked at here.
			return mEyeSuiteRefusals.TryGetValue(key, out refusal) ? refusal.Text : null;
		}
		private void EyeSuitePhotoVisitToggle_Click(object sender, RoutedEventArgs e)
		{
			EyeSuitePhotoVisitVm visitVm = (sender as FrameworkElement)?.DataContext as EyeSuitePhotoVisitVm;
			// Only the bound visit's flag is flipped.
			if (visitVm != null)
				visitVm.Expanded = !visitVm.Expanded;
		}
		private async void EyeSuitePhotoVisitOpen_Click(object sender, RoutedEventArgs e)
		{
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.OpenPhotoVisit", async () =>
			{
				EyeSuitePhotoVisitVm visitVm = (sender as FrameworkElement)?.DataContext as EyeSuitePhotoVisitVm;
				System.Guid id;
				string error = null;
				// The visit is opened at its first photo that has an image id, and that photo's
				// key must resolve through TryFindOwnPhotoLine. A visit with no such photo gets
				// the EyeSuiteSentLotNo message.
				if (visitVm == null || !visitVm.Owner.Patient.HasUsableIdentity || !TryFindOwnPhotoLine(
					visitVm.Images().FirstOrDefault(line => line.ImageId != null)?.Key, out id, out _, out _))
					SayEyeSuiteSent(EyeSuiteSentLotNo);
				else if ((await AlbeRo.Classes.EyeSuiteConnectorService.OpenPatientInOptosAdvanceAsync(
					FinalLinkTarget(), visitVm.Owner.Patient.LastName, visitVm.Owner.Patient.FirstName, visitVm.Owner.Patient.DateOfBirth, id, RemoveTrailingSlash(CurrentEyeSuiteConnectionSettings()))).Success)
					SayEyeSuiteSent("Opened that visit's photo in OptosAdvance.");
				else
					SayEyeSuiteSent(error ?? "Could not open OptosAdvance to that visit's photo.");
			});
		}

		private async void EyeSuitePhotoOpen_Click(object sender, RoutedEventArgs e)
		{
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.OpenPhoto", async () =>
			{
				EyeSuitePhotoLineVm photoVm = (sender as FrameworkElement)?.DataContext as EyeSuitePhotoLineVm;
				System.Guid id;
				string error = null;
				// Messages are shown against the photo's key through SayEyeSuitePhotoHere; a
				// missing row passes a null key.
				if (photoVm == null || !photoVm.Owner.Patient.HasUsableIdentity || !TryResolveOwnPhotoId(photoVm, out id))
					SayEyeSuitePhotoHere(EyeSuiteSentLotNo, photoVm?.Key);
				else if ((await AlbeRo.Classes.EyeSuiteConnectorService.OpenPatientInOptosAdvanceAsync(
					FinalLinkTarget(), photoVm.Owner.Patient.LastName, photoVm.Owner.Patient.FirstName, photoVm.Owner.Patient.DateOfBirth, id, RemoveTrailingSlash(CurrentEyeSuiteConnectionSettings()))).Success)
					SayEyeSuitePhotoHere("Opened that photo in OptosAdvance.", photoVm.Key);
				else
					SayEyeSuitePhotoHere(error ?? "Could not open OptosAdvance to that photo.", photoVm.Key);
			});
		}

		private async void EyeSuitePhotoSend_Click(object sender, RoutedEventArgs e)
		{
			// The row is read before SendEyeSuiteAsync. A missing row passes null lines with
			// EyeSuiteSendMode.None, and a single photo never counts any photos as already there.
			EyeSuitePhotoLineVm photoVm = (sender as FrameworkElement)?.DataContext as EyeSuitePhotoLineVm;
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.SendPhoto", () =>
				RequestEyeSuitePhotosAsync(photoVm == null ? null : new[] { photoVm }, photoVm == null ? EyeSuiteSendMode.None : photoVm.SendMode, chartHeld: false, visitLine: false, alreadyThere: 0));
		}
		private async void EyeSuitePhotoVisitSend_Click(object sender, RoutedEventArgs e)
		{
			// A visit send passes all of the visit's photos, marks the request as a visit line,
			// and passes the visit's already-there count for sending again.
			EyeSuitePhotoVisitVm visitVm = (sender as FrameworkElement)?.DataContext as EyeSuitePhotoVisitVm;
			await SendEyeSuiteAsync("ConfigPage.EyeSuite.SendPhotoVisit", () =>
				RequestEyeSuitePhotosAsync(visitVm == null ? null : visitVm.Photos, visitVm == null ? EyeSuiteSendMode.None : visitVm.SendMode, chartHeld: false, visitLine: true, alreadyThere: visitVm == null ? 0 : visitVm.Visit.VisitSendAgainAlreadyThere));
		}

		private void RefuseEyeSuitePhotos(IEnumerable<EyeSuitePhotoLineVm> lines, string text)
		{
			// Kept per photo, so the same note returns after EyeSuite is asked again, until
			// EyeSuiteRefusalShownFor has passed.
			long until = DateTimeOffset.UtcNow.UtcDateTime.Ticks + EyeSuiteRefusalShownFor.Ticks;
			foreach (EyeSuitePhotoLineVm lineVm in lines)
			{
				// A later refusal for the same key replaces the earlier one. Each row is refreshed
				// at once, and the status text shows this refusal.
				mEyeSuiteRefusals[lineVm.Key] = new EyeSuiteRefusal { Text = text, UntilUtcTicks = until };
				lineVm.Refusal = text;
				lineVm.Refresh();
			}
			txtEyeSuiteSendStatus.Text = text;
		}
	}
}
