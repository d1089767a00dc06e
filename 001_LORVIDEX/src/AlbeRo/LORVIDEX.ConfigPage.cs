/*
 * Manages part of a settings page: it shows a dialog for choosing one study from a JSON list,
 * checks an index database and refreshes the related display, finds which catalog connectors are
 * installed by reading files, and refreshes a status card. Each async step catches its own
 * failures, so a problem in one does not stop the page.
 */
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
	public sealed partial class ConfigPage : Page
	{
		private static async Task<JObject> PickStudyAsync(JArray items)
		{
			ListView list = new ListView();
			list.SelectionMode = ListViewSelectionMode.Single;
			list.MaxHeight = 320.0;
			foreach (JObject row in items)
			{
				// A row counts as paused only when "enabled" is explicitly false; a missing or
				// null value shows it as active.
				bool paused = row.Value<bool?>("enabled") == false;
				ListViewItem item = new ListViewItem();
				TextBlock label = new TextBlock();
				label.Text = row.Value<string>("studylabel") + (paused ? "  (paused)" : string.Empty);
				label.Opacity = paused ? 0.55 : 1.0;
				item.Content = label;
				// The Tag keeps the source row, so the chosen JObject is returned as is.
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
			// Primary starts disabled and the selection handler turns it on, so the dialog cannot
			// be confirmed without a selection.
			dialog.IsPrimaryButtonEnabled = false;
			// Cancel or any other close returns null.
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
				// A failed check skips both refreshes, and the exception is swallowed.
				await InUiSection("ConfigPage.OptosAdvance.ProbeIndex", () => OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync());
				await RefreshOptosAdvanceUiAsync();
				await RefreshOptosAdvanceLookAsync();
			}
			catch
			{
			}
		}

		private static async Task<Dictionary<string, string>> FindInstalledConnectorsAsync()
		{
			Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (ConnectorCatalogEntry entry in ConnectorCatalog.All)
			{
				string check = entry.FoundCheck;
				string path = ConnectorFoundChecks.FileFor(check);
				// Checks with no file path are skipped.
				if (path == null)
				{
					continue;
				}
				// A missing or unreadable file throws; the catch counts that entry as not
				// installed and moves on to the next.
				try
				{
					StorageFile file = await StorageFile.GetFileFromPathAsync(path);
					string text = null;
					if (ConnectorFoundChecks.NeedsText(check))
					{
						BasicProperties properties = await file.GetBasicPropertiesAsync();
						// Files over 4 MiB (4194304 bytes) are never read, so that entry is not
						// reported as found.
						if (properties.Size > 4194304)
						{
							continue;
						}
						IBuffer buffer = await FileIO.ReadBufferAsync(file);
						text = Encoding.UTF8.GetString(buffer.ToArray());
					}
					if (ConnectorFoundChecks.IsFound(check, text))
					{
						// Ids are matched ignoring case, so a later duplicate overwrites the
						// earlier folder.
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
				await RefreshCellChekStatus();
			}
			catch (Exception ex)
			{
				App.LogTelemetry("CellChek card refresh failed", ex, null, null);
			}
			// The table gate still runs after a failed, logged status refresh.
			await RunCellChekTableGateSafelyAsync();
		}
	}
}
