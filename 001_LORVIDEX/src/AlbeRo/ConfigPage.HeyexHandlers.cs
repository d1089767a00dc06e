/*
 * Connects the configuration page's Heyex controls to app settings and the connector. On load it
 * fills the controls from saved settings, starts a one-second health timer, and then either lists
 * scans or looks for a server. The connector toggle saves its state, then stops the connector, or
 * asks for a root folder if none is set, or starts the connector. The timer refreshes status and
 * re-lists the current page when nothing else is running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Windows.System;
using Windows.System.UserProfile;


namespace AlbeRo {
	public sealed partial class ConfigPage: Page {
		/// <summary>
		/// Reuses the folder saved under the support token if it can still be opened; otherwise
		/// makes a new Downloads folder, uniquely renamed on a clash, and saves it under the token,
		/// replacing any stale entry.
		/// </summary>
		private static async Task<StorageFolder> SupportFolder()
		{
			StorageItemAccessList accessList = StorageApplicationPermissions.FutureAccessList;
			if (accessList.ContainsItem(SupportDownloadsFolderToken))
			{
				try
				{
					return await accessList.GetFolderAsync(SupportDownloadsFolderToken);
				}
				catch
				{
				}
			}
			StorageFolder folder = await DownloadsFolder.CreateFolderAsync("DradeZa-support", CreationCollisionOption.GenerateUniqueName);
			accessList.AddOrReplace(SupportDownloadsFolderToken, folder);
			return folder;
		}

		private async void base_Loaded(object sender, RoutedEventArgs e)
		{
			using (App.EnterUiSection("ConfigPage.Heyex.Hydrate"))
			{
				// While set, the toggle handler returns early, so the values set below don't save
				// settings or start or stop the connector.
				mHeyexHydrating = true;
				try
				{
					toggleHeyexConnector.IsOn = App.aHeyexConnectorEnabled;
					// "all" in any casing selects the second item; any other value, null included,
					// selects the first.
					cmbHeyexBackfill.SelectedIndex = string.Equals(App.aHeyexBackfillMode, "all", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
					listHeyexSeries.ItemsSource = mHeyexRows;
					chkHeyexNewOnly.IsChecked = false;
					ApplyHeyexWindowButtons();
					ShowRememberedHeyexProbe();
				}
				finally
				{
					mHeyexHydrating = false;
				}
				// The timer is built once so a repeated Loaded event doesn't attach a second Tick
				// handler.
				if (mHeyexHealthTimer == null)
				{
					mHeyexHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
					mHeyexHealthTimer.Tick += HeyexHealthTimer_Tick;
				}
				mHeyexHealthTimer.Start();
			}
			await RefreshHeyexUiAsync();
			UpdateHeyexBrowseEnabled();
			// With a root set, the first page is listed; with neither a root nor a saved root
			// grant, the server is searched for.
			if (mHeyexRootSet)
			{
				await RunHeyexListAsync(0, false);
			}
			else if (!ConfigService.HasHeyexRootGrant())
			{
				await AutoFindHeyexServerAsync();
			}
		}

		private async void chkHeyexEnabled_Toggled(object sender, RoutedEventArgs e)
		{
			if (mHeyexHydrating)
				return;
			App.aHeyexConnectorEnabled = toggleHeyexConnector.IsOn;
			mAppSettings.Values["heyexconnectorenabled"] = App.aHeyexConnectorEnabled ? "true" : "false";
			if (!App.aHeyexConnectorEnabled)
			{
				await InUiSection("ConfigPage.Heyex.Stop", () => ClientRuntimeCoordinator.StopHeyexConnectorAsync("ConfigPage.HeyexToggle"));
				await RefreshHeyexUiAsync();
				return;
			}
			StorageFolder root = null;
			bool rootFailed = false;
			try
			{
				// A null root asks the user to choose one and stops here; a thrown lookup still
				// goes on to start the connector.
				root = await Task.Run(() => ConfigService.GetHeyexRootFolder());
			}
			catch
			{
				rootFailed = true;
			}
			if (root == null && !rootFailed)
			{
				await ChooseHeyexRootAsync(true);
				return;
			}
			await EnsureHeyexConnectorStartedAsync("ConfigPage.HeyexToggle");
			await RefreshHeyexUiAsync();
		}

		private async void HeyexHealthTimer_Tick(object sender, object e)
		{
			// Does nothing while the window is hidden.
			if (!IsAppWindowVisible())
				return;
			await RefreshHeyexUiAsync();
			if (!App.aHeyexConnectorEnabled || !mHeyexListLoadedOnce || mHeyexBrowseInFlight || mHeyexQuietListInFlight || mHeyexImportInFlight)
				return;
			// Re-lists only when at least HeyexBrowseAutoRefreshInterval has passed since the last
			// browse refresh, both measured in ticks.
			if (DateTimeOffset.UtcNow.UtcDateTime.Ticks - mHeyexBrowseRefreshedUtcTicks < HeyexBrowseAutoRefreshInterval.Ticks)
				return;
			await RunHeyexListAsync(mHeyexPageIndex, false, true, false);
		}

		private async void ImportRow_Click(object sender, RoutedEventArgs e)
		{
			if (mHeyexImportInFlight)
			{
				txtHeyexImportStatus.Text = "An import is already running; this scan can go next.";
				return;
			}
			// The clicked element's DataContext gives the row; rows that can't import are ignored.
			HeyexRowVm row = (sender as FrameworkElement)?.DataContext as HeyexRowVm;
			if (row == null || !row.CanImport)
				return;
			await ImportHeyexRowsAsync(new List<HeyexRowVm> { row });
		}

		private async void btnHeyexImport_Click(object sender, RoutedEventArgs e)
		{
			if (mHeyexImportInFlight)
				return;
			List<HeyexRowVm> rows = HeyexSelectedRows();
			if (rows.Count == 0)
			{
				txtHeyexImportStatus.Text = "Tick at least one OCT scan.";
				return;
			}
			await ImportHeyexRowsAsync(rows);
		}

		private async void btnHeyexRefresh_Click(object sender, RoutedEventArgs e)
		{
			if (mHeyexHydrating)
				return;
			await RunHeyexListAsync(0, false);
		}

		private async void btnHeyexNext_Click(object sender, RoutedEventArgs e)
		{
			await RunHeyexListAsync(mHeyexPageIndex + 1, false);
		}

		private async void StepAccessionDisplay_Tapped(object sender, TappedRoutedEventArgs e)
		{
			HeyexRowVm row = (sender as FrameworkElement)?.DataContext as HeyexRowVm;
			// Both tap handlers need a cloud patient id; this one also passes the image id, while
			// the name tap passes null.
			if (row == null || row.Row == null || !row.Row.CloudPatientId.HasValue)
				return;
			await OpenHeyexCloudLinkAsync(row.Row.CloudPatientId.Value, row.Row.CloudImageId);
		}

		private async void StepPatientNameDisplay_Tapped(object sender, TappedRoutedEventArgs e)
		{
			HeyexRowVm row = (sender as FrameworkElement)?.DataContext as HeyexRowVm;
			if (row == null || row.Row == null || !row.Row.CloudPatientId.HasValue)
				return;
			await OpenHeyexCloudLinkAsync(row.Row.CloudPatientId.Value, null);
		}
	}
}
