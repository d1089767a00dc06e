/*
 * Loads IMAGEnet image pages and checks Optos Advance folders and visits for the config page. The
 * IMAGEnet listing fills a bound collection from the connector service, sets the paging buttons
 * and status, and then starts a cloud check tagged with a new page generation. The folder check
 * reads the chosen folder off the UI thread under a time limit, keeps its verdict in fields keyed
 * by selection, and logs diagnostics and telemetry only when the answer changes. The visit check
 * marks rows as checking, refreshes each view model as progress arrives, and updates list status
 * only if its generation is still current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using AlbeRo.Classes;

using LORVIDEX.Core;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo {
    public sealed partial class ConfigPage : Page
    {
       
		/// <summary>
		/// Returns early while a search or import is running, or until a connection probe has
		/// succeeded; pageIndex is zero-based, so the page label adds one.
		/// </summary>
		private async Task RunImageNet5ListAsync(int pageIndex)
		{
			if (mImageNet5SearchInFlight || mImageNet5ImportInFlight || txtImageNet5Search == null)
				return;
			if (!mImageNet5LastProbeOk) {
				txtImageNet5BrowseStatus.Text = "Run Test connection first.";
				return;
			}
			var term = ImageNet5Search.Normalize(txtImageNet5Search.Text);
			var scope = ImageNet5ImageWindow.Label(mImageNet5Window);
			// For example, term "smith" gives the scope label followed by for "smith", while an
			// empty term uses the scope label alone.
			var scopeForMessage = term.Length == 0 ? scope : scope + " for \"" + term + "\"";
			// Set before the await so a repeated click hits the early return; the finally block
			// clears it on every exit path.
			mImageNet5SearchInFlight = true;
			mImageNet5ListLoadedOnce = true;
			UpdateImageNet5BrowseEnabled();
			// These stay disabled if the listing fails or throws, and are re-enabled only from a
			// successful result.
			btnImageNet5PrevPage.IsEnabled = false;
			btnImageNet5NextPage.IsEnabled = false;
			txtImageNet5BrowseStatus.Text = "Loading " + scopeForMessage + "…";
			try
			{
				// When no window is chosen, the Today window is used for the request.
				var result = await InUiSection(
					"ConfigPage.ImageNet.ListImages",
					() => ImageNet5ConnectorService.Instance.BrowseImagesAsync(term, mImageNet5Window ?? ImageNet5ImageWindow.Today, pageIndex));
				using (App.EnterUiSection("ConfigPage.ImageNet.ListImagesShow"))
				{
					// The list is cleared before the Ok check, so a failed listing shows an empty
					// list rather than the previous page.
					mImageNet5Images.Clear();
					UpdateImageNet5SelectionControls();
					if (!result.Ok) {
						txtImageNet5Page.Text = string.Empty;
						txtImageNet5BrowseStatus.Text = result.FailureSentence ?? "Listing IMAGEnet images failed.";
						return;
					}
					mImageNet5BrowsePageIndex = result.PageIndex;
					foreach (var item in result.Items)
						mImageNet5Images.Add(BuildImageNet5ImageRow(item));
					if (result.Total == 0)
					{
						txtImageNet5Page.Text = string.Empty;
						txtImageNet5BrowseStatus.Text = "No IMAGEnet images " + scopeForMessage + "." +
							(string.Equals(mImageNet5Window, "today", StringComparison.Ordinal)
								? " Try 7 days, or type a patient." : string.Empty);
					}
					else
					{
						// For example, PageIndex 0 with PageCount 3 shows "Page 1 of 3", disables
						// Prev and enables Next because 1 < 3.
						txtImageNet5Page.Text = "Page " + (result.PageIndex + 1).ToString(CultureInfo.CurrentCulture)
							+ " of " + result.PageCount.ToString(CultureInfo.CurrentCulture);
						UpdateImageNet5ListStatus(result.Total, scopeForMessage, true);
					}
					btnImageNet5PrevPage.IsEnabled = result.PageIndex > 0;
					btnImageNet5NextPage.IsEnabled = result.PageIndex + 1 < result.PageCount;
					// Each listing gets a new generation, which is passed to the cloud check. That
					// check is started without being awaited, so the browse flag clears while it
					// runs.
					var generation = ++mImageNet5PageGeneration;
					RunImageNet5CloudCheckAsync(result.Items, generation, result.Total, scopeForMessage);
				}
			}
			catch (Exception ex)
			{
				txtImageNet5BrowseStatus.Text =
					"Listing failed (" + ex.GetType().Name + "). Test connection above, then try again.";
			}
			finally
			{
				mImageNet5SearchInFlight = false;
				UpdateImageNet5BrowseEnabled();
			}
		}

		private async Task OptosAdvanceFolderCheckCoreAsync(Windows.Storage.StorageFolder folder, string key,
			string storeFolder, IReadOnlyList<string> newestPaths, string newest)
		{
			OptosAdvanceFolderLook look;
			try
			{
				// Task.Run moves the folder open and photo lookup onto the thread pool, away from
				// the caller's thread.
				var verdict = Task.Run(async () =>
				{
					var opened = await OpenHorizonFolderAsync(folder);
					var present = OptosAdvancePhotoFolder.HoldsEveryListedPhoto(
						opened.Path, newestPaths, App.aMirageDatabasePath);
					return new OptosAdvanceFolderLook { Lacks = !present, Tried = opened.Tried };
				});
				// If the delay finishes first, Lacks is null, which means no answer.
				var finished = await Task.WhenAny(verdict, Task.Delay(OptosAdvanceFolderCheckLimit));
				if (finished == verdict)
				{
					look = await verdict;
				}
				else
				{
					// The look may still be pending when this timeout wins. Observe
					// that abandoned verdict so a device that resolves it later does
					// not leave an unobserved failed Task.
					_ = verdict.ContinueWith(late => late.Exception,
						TaskContinuationOptions.OnlyOnFaulted);
					look = new OptosAdvanceFolderLook { Lacks = null, Tried = "timed out after 10 s" };
				}
			}
			catch (Exception ex)
			{
				look = new OptosAdvanceFolderLook { Lacks = null, Tried = ex.GetType().Name };
			}
			// The earlier verdict only counts when the key matches the last checked key (ignoring
			// case), so a new selection starts from false.
			var priorLacks = string.Equals(key, mOptosAdvanceFolderCheckKey, StringComparison.OrdinalIgnoreCase)
				&& mOptosAdvanceFolderLacksNewest;
			mOptosAdvanceFolderCheckKey = key;
			mOptosAdvanceFolderCheckNewest = newest;
			// A look that could not answer keeps the last known verdict, so a transient read
			// error on an unchanged selection does not flap the advice.
			mOptosAdvanceFolderLacksNewest = look.Lacks ?? priorLacks;
			// Diagnostics are written only when the key or the answer changes, so repeated
			// identical looks log once.
			var logKey = key + "|" + (look.Lacks.HasValue ? (look.Lacks.Value ? "lacks" : "holds") : "no-answer");
			if (!string.Equals(logKey, mOptosAdvanceFolderLookLogged, StringComparison.OrdinalIgnoreCase))
			{
				mOptosAdvanceFolderLookLogged = logKey;
				App.AppendSupportDiagnosticAsync("optos-advance-folder-look",
					"chosen=" + folder.Path + " store=" + storeFolder
					+ " answer=" + (look.Lacks.HasValue ? (look.Lacks.Value ? "lacks-newest" : "holds-newest") : "no-answer")
					+ " tried=" + (look.Tried ?? string.Empty));
			}

			// GetValueOrDefault treats no answer as false, so telemetry fires only on a fresh move
			// from not lacking to lacking.
			if (look.Lacks.GetValueOrDefault() && !priorLacks)
			{
				// Newly settled, not every revisit.
				var parameters = new Dictionary<string, string>
				{
					["chosenFolder"] = folder.Path,
					["storeFolder"] = storeFolder,
					["newestPaths"] = string.Join(" | ", newestPaths),
					["tried"] = look.Tried ?? string.Empty,
					["thisPcNames"] = mThisPcNames == null ? string.Empty : string.Join(",", mThisPcNames),
					["storeOnAnotherPc"] = OptosAdvanceCard.IsOnAnotherPc(storeFolder, mThisPcNames) ? "true" : "false"
				};
				App.LogTelemetry("OptosAdvanceFolderLacksNewestPhotos", null, parameters);
			}
		}

		
		private async Task HydrateOptosAdvanceVisitCloudPresenceAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows, int generation)
		{
			Dictionary<OptosAdvanceVisitBrowseRow, OptosAdvanceVisitVm> byRow;
			using (App.EnterUiSection("ConfigPage.OptosVisits.CloudCheck"))
			{
				byRow = mOptosAdvanceVisits
					.Where(vm => vm.Row != null)
					.ToDictionary(vm => vm.Row, vm => vm);
				// Only rows that can be imported and are not fully ledgered are marked as
				// checking.
				foreach (var vm in mOptosAdvanceVisits.Where(vm => vm.Row != null && vm.CanImport && !vm.Row.AllLedgered))
				{
					vm.Row.CloudPresence = OptosAdvanceCloudPresence.Checking;
					vm.StatusText = OptosAdvanceBrowse.StatusText(vm.Row);
				}
			}
			// Progress<T> runs this handler on the synchronization context captured at
			// construction, when there is one.
			var progress = new Progress<OptosAdvanceVisitBrowseRow>(row =>
			{
				App.LogDebug("Optos Advance cloud check landed: " + row.EvidenceKey + " " + row.CloudPresence);
				if (byRow.TryGetValue(row, out var vm))
				{
					vm.OnPropertyChanged(nameof(OptosAdvanceVisitVm.PatientLabel));
					vm.OnPropertyChanged(nameof(OptosAdvanceVisitVm.StatusText));
				}
			});
			try
			{
				await InUiSection("ConfigPage.OptosVisits.CloudCheck",
					() => OptosAdvanceCloudCheckService.VerifyInCloudAsync(
						rows,
						lookupPatientByRoot: App.ConnectorLookupPatientByRoot,
						progress: progress));
			}
			catch (Exception)
			{
			}
			// A later listing bumps the generation, so a slow check cannot overwrite that
			// listing's status or selection controls.
			if (generation == mOptosAdvancePageGeneration)
			{
				UpdateOptosAdvanceListStatus(false);
				UpdateOptosAdvanceSelectionControls();
			}
		}
    }
}
