/*
 * Makes EyeSuite report previews on this PC and asks the connector service to send single reports,
 * all from buttons on the config page. The folder preview and the single-report preview both call
 * EyeSuiteConnectorService.Instance inside InUiSection and report the outcome in status text; a
 * single preview is then opened with the system launcher. The send button first checks
 * EyeSuiteSendBlockedAsync, asks for confirmation before a repeat send, then queues the request
 * with RequestSend and marks the row as queued. mEyeSuiteConfirmOpen and mEyeSuitePauseConfirmOpen
 * act as shared guards against sending while a confirmation is open, and mEyeSuitePreviewFolderCts
 * marks a folder preview in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using AlbeRo.Classes;
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
		private async void btnEyeSuitePreviewFolder_Click(object sender, RoutedEventArgs e)
		{
			// A non-null token source means a folder preview is already running, so the click is
			// ignored instead of starting a second run.
			if (mEyeSuitePreviewFolderCts != null) return;
			try
			{
				var picker = new FolderPicker();
				picker.FileTypeFilter.Add("*");
				var folder = await InUiSection<StorageFolder>("ConfigPage.EyeSuite.PreviewFolderPick", async () => await picker.PickSingleFolderAsync());
				// A cancelled picker gives null; returning here still runs the finally block,
				// which tolerates the null field and re-enables the button.
				if (folder == null) return;
				var cts = new System.Threading.CancellationTokenSource();
				// Storing the source in the field arms the guard at the top until the finally
				// block clears it.
				mEyeSuitePreviewFolderCts = cts;
				btnEyeSuitePreviewFolder.IsEnabled = false;
				btnEyeSuitePreviewFolderStop.Visibility = Visibility.Visible;
				barEyeSuitePreviewFolder.Value = 0;
				barEyeSuitePreviewFolder.Visibility = Visibility.Visible;
				ShowEyeSuitePreviewFolderText("Making previews in " + folder.Path + " (nothing is sent). The PDFs and the list hold patient names and birth dates, so choose a folder on this PC.");
				// Progress<T> is created on the UI thread, so its callbacks are posted back there
				// and may set the bar and text directly.
				var progress = new Progress<EyeSuitePreviewProgress>(p =>
				{
					// Math.Max keeps Maximum at least 1, so with Total 0 and Done 0 the bar still
					// shows an empty 0 of 1 instead of an invalid range.
					barEyeSuitePreviewFolder.Maximum = Math.Max(1, p.Total);
					barEyeSuitePreviewFolder.Value = p.Done;
					ShowEyeSuitePreviewFolderText(p.Sentence);
				});
				var result = await InUiSection<EyeSuitePreviewRunResult>("ConfigPage.EyeSuite.PreviewFolder", async () => await EyeSuiteConnectorService.Instance.PreviewToFolderAsync(folder, progress, cts.Token));
				ShowEyeSuitePreviewFolderText(result.Sentence);
			}
			catch (Exception ex)
			{
				App.LogTelemetry("EyeSuite preview to folder failed", ex);
				ShowEyeSuitePreviewFolderText("The preview could not run (" + ex.GetType().Name + "). Try again; if it stays, send support log.");
			}
			finally
			{
				// Runs after success, failure or cancellation; disposing and nulling the field
				// reopens the guard for the next click.
				mEyeSuitePreviewFolderCts?.Dispose();
				mEyeSuitePreviewFolderCts = null;
				btnEyeSuitePreviewFolder.IsEnabled = true;
				btnEyeSuitePreviewFolderStop.Visibility = Visibility.Collapsed;
				barEyeSuitePreviewFolder.Visibility = Visibility.Collapsed;
			}
		}

		private async void btnEyeSuiteReportPreview_Click(object sender, RoutedEventArgs e)
		{
			// The report row comes from the button's DataContext; a button not bound to a report
			// row does nothing.
			if (!(sender is FrameworkElement el) || !(el.DataContext is EyeSuiteReportVm row)) return;
			// Busy is set before the first await, so a second click on the same row during a
			// preview is dropped.
			if (row.Busy) return;
			row.Refusal = null;
			row.Busy = true;
			row.BusyText = "Making the preview…";
			row.Refresh();
			txtEyeSuiteReportsStatus.Text = "Making " + row.Label + " on this PC (nothing is sent)…";
			try
			{
				// CancellationToken.None means a single preview cannot be stopped once it starts.
				var outcome = await InUiSection<EyeSuitePreviewOutcome>("ConfigPage.EyeSuite.Preview", async () => await EyeSuiteConnectorService.Instance.PreviewAsync(mEyeSuiteReportsPatient, row.Choice, System.Threading.CancellationToken.None));
				if (!outcome.Ok)
				{
					row.Refusal = "Preview not made: " + outcome.Sentence;
					txtEyeSuiteReportsStatus.Text = row.Refusal;
					return;
				}
				// LaunchFileAsync gives false when no app opened the file; the status text then
				// shows the file path instead.
				var opened = await Launcher.LaunchFileAsync(outcome.File);
				txtEyeSuiteReportsStatus.Text = opened
					? "Opened the preview of " + row.Label + ". It was made on this PC and not sent."
					: "The preview was made but no PDF viewer opened it. It is " + outcome.File.Path + " (not sent).";
			}
			catch (Exception ex)
			{
				App.LogTelemetry("EyeSuite preview failed", ex);
				row.Refusal = "Preview not made (" + ex.GetType().Name + "). Try again.";
				txtEyeSuiteReportsStatus.Text = row.Refusal;
			}
			finally
			{
				// Cleared in finally so the row leaves its busy state even after a refusal or an
				// exception.
				row.Busy = false;
				row.BusyText = null;
				row.Refresh();
			}
		}

		private async void btnEyeSuiteReportOpenItem_Click(object sender, RoutedEventArgs e)
		{
			if (!(sender is FrameworkElement el) || !(el.DataContext is EyeSuitePatientVm row)) return;
			try
			{
				await ShowEyeSuiteReportsAsync(row.Key, row.Name, row.Dob);
			}
			catch (Exception ex)
			{
				App.LogTelemetry("EyeSuite reports panel failed", ex);
				txtEyeSuiteReportsStatus.Text = "The reports could not be listed just now (" + ex.GetType().Name + "). Try again.";
			}
		}

		private async void btnEyeSuitePreviousPage_Click(object sender, RoutedEventArgs e)
		{
			// Passes page index 0 in Navigate mode, while refresh passes the current
			// mEyeSuitePageIndex in Refresh mode.
			await RunEyeSuiteListAsync(0, EyeSuiteListMode.Navigate);
		}

		private async void btnEyeSuiteRefresh_Click(object sender, RoutedEventArgs e)
		{
			await RunEyeSuiteListAsync(mEyeSuitePageIndex, EyeSuiteListMode.Refresh);
		}

		private async void EyeSuiteReportSendButton_Click(object sender, RoutedEventArgs e)
		{
			if (!(sender is FrameworkElement el) || !(el.DataContext is EyeSuiteReportVm row)) return;
			// A row without a Key cannot be sent, and an open confirmation blocks further sends so
			// only one dialog is shown at a time.
			if (row.Key == null || mEyeSuiteConfirmOpen || mEyeSuitePauseConfirmOpen) return;
			var mode = row.SendMode;
			if (mode == EyeSuiteSendMode.None) return;
			row.Refusal = null;
			row.Refresh();
			try
			{
				var service = EyeSuiteConnectorService.Instance;
				var blocked = await EyeSuiteSendBlockedAsync(service);
				if (blocked != null)
				{
					RefuseEyeSuiteReport(row, blocked);
					return;
				}
				// Only a repeat send asks for confirmation; DefaultButton Close makes cancelling
				// the default choice.
				if (mode == EyeSuiteSendMode.Again)
				{
					mEyeSuiteConfirmOpen = true;
					try
					{
						var dialog = new ContentDialog
						{
							Title = "Send this report again?",
							Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = row.Label + " · " + row.Detail + ". It is already in DradeZa or was sent from this PC; sending again adds a second copy." },
							PrimaryButtonText = "Send again",
							CloseButtonText = "Cancel",
							DefaultButton = ContentDialogButton.Close
						};
						// Any result other than Primary, including closing the dialog, counts as
						// not sending.
						if (await dialog.ShowAsync() != ContentDialogResult.Primary)
						{
							txtEyeSuiteReportsStatus.Text = "Not sent again.";
							return;
						}
					}
					finally
					{
						// Reset in finally so a failed dialog cannot leave the send buttons
						// blocked.
						mEyeSuiteConfirmOpen = false;
					}
				}
				using (App.EnterUiSection("ConfigPage.EyeSuite.ReportSend"))
				{
					// RequestSend gives a refusal sentence, or null when the request was accepted.
					var refusal = service.RequestSend(row.Key, mode, false);
					if (refusal != null)
					{
						RefuseEyeSuiteReport(row, refusal);
						return;
					}
					// The row is marked as queued right away, so the user sees that the press was
					// accepted.
					row.Manual = new EyeSuiteManualSend(EyeSuiteManualSendState.Queued, "Waiting for its turn (after today's printouts)");
					row.Refresh();
					txtEyeSuiteReportsStatus.Text = (mode == EyeSuiteSendMode.Again ? "Send again" : "Send to chart") + " asked for " + row.Label + ". It goes after today's printouts, usually within a minute.";
				}
			}
			catch (Exception ex)
			{
				App.LogTelemetry("EyeSuite report send failed", ex);
				RefuseEyeSuiteReport(row, "Not sent: the request could not be made just now (" + ex.GetType().Name + "). Press the button again.");
			}
		}

		/// <summary>
		/// Why a report cannot be sent right by the button next to it, or null when it can be asked for.
		/// </summary>
		private async Task<string> EyeSuiteSendBlockedAsync(EyeSuiteConnectorService service)
		{
			// When the service's pause reason counts as a pause for today, the office must be
			// confirmed first; the confirm flag blocks other sends while that dialog is open.
			if (EyeSuiteSendLock.PausesToday(service.PauseReason))
			{
				mEyeSuiteConfirmOpen = true;
				try
				{
					if (!await ConfirmEyeSuiteOfficeAsync()) return "Not sent: the office is not confirmed. Press Send from this office next to the status line above.";
				}
				finally
				{
					mEyeSuiteConfirmOpen = false;
				}
			}
			var state = service.HealthState;
			// A failure health state blocks only when the connector is enabled and running;
			// otherwise null is returned and the request goes ahead.
			if (App.aEyeSuiteConnectorEnabled && service.IsRunning && EyeSuiteConnectorService.IsFailureState(state)) return "Not sent: " + EyeSuiteProblemSentence(service, state);
			return null;
		}
	}
}
