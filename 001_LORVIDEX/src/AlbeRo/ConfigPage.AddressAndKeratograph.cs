/*
 * Handles three settings-page actions. The first asks a background agent to pin or release this
 * PC's IPv4 address: it writes a request through NetworkFactsService and polls for the reply. The
 * second switches the Keratograph connector on or off and saves that choice, and a further handler
 * lists the connector's export steps. The third loads the location's devices and fills in missing
 * import folders and drive letters. The mKeepAddressBusy flag stops a second address request from
 * starting while one is running, and mKeratographHydrating makes the toggle handler ignore
 * changes.
 */
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Net;
using LORVIDEX.Core.Oculus;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
		/// <summary>
		/// Asks the always-on agent to make this PC's current address fixed ("fixed") or to let the
		/// router choose it again, and shows the agent's outcome.
		/// </summary>
		private async Task KeepAddressAsync(string action)
		{
			// A request is already running; the flag is cleared only in the finally block below.
			if (mKeepAddressBusy)
			{
				return;
			}
			var facts = NetworkFactsService.Current;
			// Without a current IPv4 there is no address to pin or release, so nothing is sent.
			if (facts == null || facts.Ipv4 == null)
			{
				txtKeepAddressStatus.Text = "Not changed: this PC has no network address right now.";
				return;
			}
			// Uses the cached result of the capability check; the message still gives the router
			// reservation as a manual alternative.
			if (!NetworkFactsService.AgentCanKeepAddressCached)
			{
				txtKeepAddressStatus.Text = "Not changed: " + NetworkFactsService.AgentCannotKeepAddressWhy
					+ " Site IT can do it instead: reserve " + facts.Ipv4 + " for network card " + (facts.Mac ?? "(see ipconfig /all)") + " on the router.";
				return;
			}
			// Only the exact, case-sensitive value "fixed" pins the address; any other action
			// value means going back to automatic.
			var makeFixed = string.Equals(action, "fixed", StringComparison.Ordinal);
			mKeepAddressBusy = true;
			// Redraws the card now that the busy flag is set.
			ShowKeepAddress(facts);
			try
			{
				var ask = new ContentDialog
				{
					Title = makeFixed ? ("Make " + facts.Ipv4 + " fixed on this PC?") : "Let the router choose this PC's address again?",
					Content = new TextBlock
					{
						TextWrapping = TextWrapping.Wrap,
						Text = makeFixed
							? ("Windows will ask for an administrator's approval. This PC then keeps " + facts.Ipv4
								+ " (mask " + (facts.SubnetMask ?? "?") + ", gateway " + (facts.Gateway ?? "?") + ", DNS " + string.Join(", ", facts.Dns.Where(d => NetworkFacts.CanonicalIpv4(d) != null))
								+ ") on network card " + (facts.AdapterName ?? "?") + ".\n\nThe router does not know about this: ask whoever runs it to reserve " + facts.Ipv4
								+ " for network card " + (facts.Mac ?? "?") + " (or keep it out of its address range), so it never gives " + facts.Ipv4 + " to another device.")
							: ("Windows will ask for an administrator's approval. The router then chooses this PC's address again, and it may be a different one: devices set up with "
								+ facts.Ipv4 + " would stop sending (the red banner then names them). If no address comes from the router within 30 seconds, the agent puts " + facts.Ipv4 + " back."),
					},
					PrimaryButtonText = makeFixed ? "Make it fixed" : "Back to automatic",
					CloseButtonText = "Cancel",
					DefaultButton = ContentDialogButton.Close,
				};
				ContentDialogResult answer;
				try
				{
					// ShowAsync throws if another ContentDialog is already open, which the catch
					// reports as a busy window.
					answer = await ask.ShowAsync();
				}
				catch (Exception)
				{
					txtKeepAddressStatus.Text = "Not changed: another window is open in DradeZa. Close it, then press again.";
					return;
				}
				if (answer != ContentDialogResult.Primary)
				{
					txtKeepAddressStatus.Text = "Not changed.";
					return;
				}
				// Format "N" gives 32 hex digits with no hyphens; the same id links the request,
				// its reply and both telemetry entries.
				var requestId = Guid.NewGuid().ToString("N");
				progressKeepAddress.IsActive = true;
				progressKeepAddress.Visibility = Visibility.Visible;
				txtKeepAddressStatus.Text = "Asking the always-on agent...";
				App.LogTelemetry("KeepAddress", null, new Dictionary<string, string>
				{
					{ "result", "requested" }, { "action", action }, { "ipv4", facts.Ipv4 }, { "mac", facts.Mac ?? string.Empty }, { "requestId", requestId },
				});
				await NetworkFactsService.WriteKeepAddressRequestAsync(requestId, action, facts.Ipv4, facts.AdapterId);
				KeepAddressAgentResponse response = null;
				var sent = DateTimeOffset.UtcNow;
				var waitedForUac = false;
				while (true)
				{
					// Polls once a second, waiting before the first read so the agent has time to
					// see the request.
					await Task.Delay(TimeSpan.FromSeconds(1));
					var reply = await Task.Run(() => ReadKeepAddressReply(requestId));
					// "prompt-shown" is an interim reply meaning the agent is waiting on the
					// Windows approval prompt; any other outcome is final and ends the loop.
					if (reply != null && reply.Outcome != "prompt-shown")
					{
						response = reply;
						break;
					}
					// The approval hint is set only once, on the first interim reply.
					if (reply != null && !waitedForUac)
					{
						waitedForUac = true;
						txtKeepAddressStatus.Text = "Windows is asking for an administrator's approval on this PC's screen. If you do not see it, click the blinking shield on the taskbar.";
					}
					var elapsed = DateTimeOffset.UtcNow - sent;
					// The pick-up timeout applies only while no reply has come. If the request
					// file can still be deleted, it is withdrawn and the loop stops. If it cannot
					// be deleted, waitedForUac is set so this check is skipped and polling goes on
					// until KeepAddressPromptWait.
					if (!waitedForUac && elapsed > KeepAddressPickUpWait)
					{
						var removed = await Task.Run(() => NetworkFactsService.DeleteKeepAddressRequest());
						if (removed)
						{
							response = null;
							txtKeepAddressStatus.Text = "Not changed: the always-on agent did not pick up the request within two minutes (is it running?).";
							break;
						}
						waitedForUac = true;
					}
					// This is the overall limit. The loop ends with no response and leaves this
					// text in place rather than overwriting it.
					if (elapsed > KeepAddressPromptWait)
					{
						txtKeepAddressStatus.Text = "No answer from the agent yet. If the Windows prompt is still open, answer it; this card updates by itself.";
						response = null;
						break;
					}
				}
				// Response is null after either timeout; in that case the status text has already
				// been set.
				if (response != null)
				{
					txtKeepAddressStatus.Text = KeepAddressAgentChannel.DescribeOutcome(response.Outcome, response.Detail);
					App.LogTelemetry("KeepAddress", null, new Dictionary<string, string>
					{
						{ "result", response.Outcome }, { "detail", response.Detail ?? string.Empty }, { "action", action }, { "ipv4", facts.Ipv4 }, { "requestId", requestId },
					});
				}
			}
			catch (Exception ex)
			{
				// Covers failures in writing the request, reading the reply or describing the
				// outcome.
				txtKeepAddressStatus.Text = "Not changed: " + ex.Message;
				App.LogTelemetry("KeepAddress failed", ex);
			}
			finally
			{
				progressKeepAddress.IsActive = false;
				progressKeepAddress.Visibility = Visibility.Collapsed;
				mKeepAddressBusy = false;
				// The finally block also runs on the early returns after the dialog. It asks for
				// fresh network facts and redraws with the current facts, or with those captured
				// at the start if none are available.
				NetworkFactsService.RequestSoon("keep-address");
				ShowKeepAddress(NetworkFactsService.Current ?? facts);
			}
		}

		private async void toggleKeratographConnector_Toggled(object sender, RoutedEventArgs e)
		{
			// While mKeratographHydrating is set, toggle changes are ignored, so nothing is saved,
			// started or stopped.
			if (mKeratographHydrating)
			{
				return;
			}
			try
			{
				App.aKeratographConnectorEnabled = toggleKeratographConnector.IsOn;
				// Stored as the string "true" or "false", not as a bool.
				mAppSettings.Values["keratographconnectorenabled"] = App.aKeratographConnectorEnabled ? "true" : "false";
				if (!App.aKeratographConnectorEnabled)
				{
					await InUiSection("ConfigPage.Keratograph.Stop",
						() => ClientRuntimeCoordinator.StopKeratographConnectorAsync("ConfigPage.KeratographToggle"));
				}
				else
				{
					// Without a root-folder grant, the default root is tried first and the user is
					// asked to pick one only if that returns null. The connector start is
					// attempted in either case.
					if (!ConfigService.HasKeratographRootGrant())
					{
						var Adopted = await InUiSection("ConfigPage.Keratograph.Adopt",
							() => ConfigService.TryAdoptDefaultKeratographRootAsync());
						if (Adopted == null)
						{
							await PickKeratographRootAsync();
						}
					}
					await EnsureKeratographConnectorStartedAsync("ConfigPage.KeratographToggle");
				}
			}
			catch (Exception Ex)
			{
				App.LogTelemetry("Keratograph switch failed", Ex);
				txtKeratographStateNote.Text = "Could not switch just now. Switch it off and on again.";
			}
			// Runs after both success and failure, so the card matches the real state.
			RefreshKeratographUi();
		}

		private async void btnKeratographExportSteps_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var Panel = new StackPanel();
				// Numbers the steps from one, so index 0 is shown as "1.  " followed by the step
				// text.
				for (var I = 0; I < KeratographCard.ExportSteps.Length; I++)
				{
					Panel.Children.Add(new TextBlock
					{
						Text = (I + 1).ToString(CultureInfo.InvariantCulture) + ".  " + KeratographCard.ExportSteps[I],
						TextWrapping = TextWrapping.Wrap,
						Margin = new Thickness(0, 0, 0, 10),
						FontSize = 14,
					});
				}
				// MaxHeight 420 makes a long list scroll inside the dialog instead of growing it.
				var Dialog = new ContentDialog
				{
					Title = "Send Keratograph maps to Unified",
					Content = new ScrollViewer
					{
						Content = Panel,
						MaxHeight = 420,
					},
					CloseButtonText = "Close",
				};
				await Dialog.ShowAsync();
			}
			catch (Exception Ex)
			{
				// A failure, for example while another dialog is open, is only logged.
				App.LogTelemetry("Keratograph export steps failed", Ex);
			}
		}

		private async Task LoadAppSettings()
		{
			await InUiSection("ConfigPage.Devices.Fetch", () => StorageMgr.Instance.LoadDevicesAsync(App.aLocationId, true));

			using (App.EnterUiSection("ConfigPage.Devices.Bind"))
			{
				if (StorageMgr.Instance.Devices != null)
				{
					// Sorts the devices by Name into a new collection that replaces mDevices, then
					// reapplies the current filter.
					var lQuery = from lDevice in StorageMgr.Instance.Devices orderby lDevice.Name select lDevice;
					mDevices = new ObservableCollection<Device>(lQuery);
					ApplyDeviceListFilter();
				}
			}

			// Creates the inbox subfolders before reading the inbox root.
			await InUiSection("ConfigPage.Devices.CreateFolders", () => ConfigService.SetInboxSubFolders());
			var lInboxRootFolder = await InUiSection("ConfigPage.Devices.InboxRoot", () => ConfigService.GetInboxRootFolder());

			using (App.EnterUiSection("ConfigPage.Devices.ApplyPaths"))
			{
				if (StorageMgr.Instance.Devices != null)
				foreach (var lDevice in StorageMgr.Instance.Devices)
				{
					// Only devices with an empty import path get the inbox root; set paths are
					// kept, and a null root leaves them empty.
					if (string.IsNullOrEmpty(lDevice.ImportFolderPath) && lInboxRootFolder != null)
					{
						lDevice.ImportFolderPath = lInboxRootFolder.Path;
					}
					// Uses the saved drive letter for this device after normalizing it, and falls
					// back to "U" when normalizing returns null.
					lDevice.DriveLetter = DeviceShareSetupScript.NormalizeDriveLetter(UserSettingsHelper.GetDeviceDriveLetter(lDevice.Id)) ?? "U";
				}
				txtDriveUser.PlaceholderText = ConfigService.GetComputerName() + "\\unified";
				txtDriveUser.Text = UserSettingsHelper.GetDeviceShareUser();
				RefreshDeviceSharingAsync();
			}
		}
	}
}
