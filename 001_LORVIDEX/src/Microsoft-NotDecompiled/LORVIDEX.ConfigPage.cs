using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using AlbeRo.Classes;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
namespace AlbeRo
{
	public sealed partial class ConfigPage : Page, IComponentConnector, IComponentConnector2
	{
		private static async Task<JObject> PickStudyAsync(JArray items)
		{
			ListView list = new ListView();
			list.SelectionMode = ListViewSelectionMode.Single;
			list.MaxHeight = 320.0;
			foreach (JObject row in items)
			{
				bool paused = row.Value<bool?>("enabled") == false;
				ListViewItem item = new ListViewItem();
				TextBlock label = new TextBlock();
				label.Text = row.Value<string>("studylabel") + (paused ? "  (paused)" : string.Empty);
				label.Opacity = paused ? 0.55 : 1.0;
				item.Content = label;
				item.Tag = row;
				list.Items.Add(item);
			}
			ContentDialog dialog = new ContentDialog();
			dialog.Title = "Which study?";
			dialog.Content = list;
			dialog.PrimaryButtonText = "Use these settings";
			dialog.CloseButtonText = "Cancel";
			dialog.DefaultButton = ContentDialogButton.Primary;
			list.SelectionChanged += (sender, e) => dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;
			dialog.IsPrimaryButtonEnabled = false;
			if (await dialog.ShowAsync() != ContentDialogResult.Primary)
			{
				return null;
			}
			return (list.SelectedItem as ListViewItem)?.Tag as JObject;
		}

		private async Task CheckOptosAdvanceIndexAsync()
		{
			if (txtOptosAdvanceIndex != null)
			{
				txtOptosAdvanceIndex.Text = "Checking OptosAdvance's database at " + App.aOptosAdvanceIndexServer + " / " + App.aOptosAdvanceIndexDatabase + "...";
				txtOptosAdvanceIndex.Foreground = new SolidColorBrush(Colors.Orange);
				txtOptosAdvanceIndex.Visibility = Visibility.Visible;
			}
			try
			{
				await InUiSection("ConfigPage.OptosAdvance.ProbeIndex", () => OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync());
				await RefreshOptosAdvanceUiAsync();
				await RefreshOptosAdvanceLookAsync();
			}
			catch
			{
			}
		}

		private async Task RankImageNet5DatabasesAsync(ImageNet5ConnectionSettings settings, List<string> names)
		{
			int generation = ++mImageNet5SchemaScanGeneration;
			string serverKey = ImageNet5ServerKey();
			int namedCount = names.Count(IsImageNetDatabaseName);
			string found = "Found " + names.Count.ToString(CultureInfo.CurrentCulture) + ((names.Count == 1) ? " database on " : " databases on ") + settings.Server + ". ";
			ImageNet5SchemaScan scan = null;
			try
			{
				scan = await Task.Run(() => ScanImageNet5SchemaAsync(settings, names));
			}
			catch (Exception)
			{
				scan = null;
			}
			if (generation != mImageNet5SchemaScanGeneration || txtImageNet5PickerHint == null || !string.Equals(serverKey, ImageNet5ServerKey(), StringComparison.Ordinal))
			{
				return;
			}
			for (int waited = 0; waited < 120 && cmbImageNet5Database != null && cmbImageNet5Database.IsDropDownOpen; waited++)
			{
				await Task.Delay(500);
			}
			if (generation != mImageNet5SchemaScanGeneration || !string.Equals(serverKey, ImageNet5ServerKey(), StringComparison.Ordinal))
			{
				return;
			}
			bool isDropDownOpen = cmbImageNet5Database != null && cmbImageNet5Database.IsDropDownOpen;
			using (App.EnterUiSection("ConfigPage.ImageNet.RankDatabases"))
			{
				string namedFirst = (namedCount > 0) ? "IMAGEnet-named ones are listed first. " : string.Empty;
				if (scan != null && isDropDownOpen)
				{
					txtImageNet5PickerHint.Text = found + namedFirst + ((scan.WithTables.Count > 0) ? ("With IMAGEnet's tables: " + string.Join(", ", scan.WithTables) + ". ") : string.Empty) + "Prefer picking from the lists; typing is the fallback.";
					return;
				}
				if (scan == null)
				{
					txtImageNet5PickerHint.Text = found + namedFirst + "Prefer picking from the lists; typing is the fallback.";
					return;
				}
				RefillImageNet5DatabaseList(names, scan.WithTables);
				int count = scan.WithTables.Count;
				string text;
				if (count > 0)
				{
					text = count.ToString(CultureInfo.CurrentCulture) + ((count == 1) ? " has IMAGEnet's tables and is listed first. " : " have IMAGEnet's tables and are listed first. ");
				}
				else if (scan.Complete)
				{
					text = "None of them has IMAGEnet's tables for this login: is this the IMAGEnet PC's SQL Server? " + namedFirst;
				}
				else
				{
					text = namedFirst;
				}
				if (!scan.Complete)
				{
					text = text + "(Looked at " + scan.Looked.ToString(CultureInfo.CurrentCulture) + " of them in the time allowed.) ";
				}
				txtImageNet5PickerHint.Text = found + text + "Prefer picking from the lists; typing is the fallback.";
			}
		}

		private static async Task<Dictionary<string, string>> FindInstalledConnectorsAsync()
		{
			Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (ConnectorCatalogEntry entry in ConnectorCatalog.All)
			{
				string check = entry.FoundCheck;
				string path = ConnectorFoundChecks.FileFor(check);
				if (path == null)
				{
					continue;
				}
				try
				{
					StorageFile file = await StorageFile.GetFileFromPathAsync(path);
					string text = null;
					if (ConnectorFoundChecks.NeedsText(check))
					{
						BasicProperties properties = await file.GetBasicPropertiesAsync();
						if (properties.Size > 4194304)
						{
							continue;
						}
						IBuffer buffer = await FileIO.ReadBufferAsync(file);
						text = Encoding.UTF8.GetString(buffer.ToArray());
					}
					if (ConnectorFoundChecks.IsFound(check, text))
					{
						found[entry.Id] = ConnectorFoundChecks.FolderFor(check);
					}
				}
				catch
				{
				}
			}
			return found;
		}

		private async Task RefreshCellChekCardAsync()
		{
			try
			{
				await RefreshCellChekUiAsync();
			}
			catch (Exception ex)
			{
				App.LogTelemetry("CellChek card refresh failed", ex, null, null);
			}
			await RunCellChekTableGateSafelyAsync();
		}

		private async Task RefreshCellChekTableAsync()
		{
			if (!mCellChekTableWired)
			{
				return;
			}
			CellChekConnectorService instance = CellChekConnectorService.Instance;
			UpdateCellChekBrowseEnabled();
			ApplyCellChekManualStates(instance);
			RunDueCellChekRechecks();
			if (mCellChekBrowseInFlight || mCellChekConfirmOpen)
			{
				return;
			}
			int snapshotVersion = instance.SnapshotVersion;
			if (snapshotVersion < 0)
			{
				string snapshotDropSentence = instance.SnapshotDropSentence;
				if (mCellChekPatients.Count > 0 || (snapshotDropSentence != null && mCellChekListLoadedOnce))
				{
					ClearCellChekRows(snapshotDropSentence ?? CellChekWaitingSentence());
				}
				return;
			}
			bool isRunning = instance.IsRunning;
			if (isRunning != mCellChekLoadedRunning)
			{
				mCellChekLoadedRunning = isRunning;
				mCellChekReloadWanted = mCellChekListLoadedOnce;
			}
			if (!mCellChekListLoadedOnce || mCellChekReloadWanted)
			{
				await RunCellChekListAsync(mCellChekPageIndex);
				return;
			}
			long ticks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
			if (snapshotVersion != mCellChekLoadedVersion && mCellChekChecksInFlight == 0 && ticks - mCellChekReloadUtcTicks >= CellChekReloadDebounce.Ticks)
			{
				await RunCellChekListAsync(mCellChekPageIndex);
			}
		}
	}
}
