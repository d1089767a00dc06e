/*
 * Shows and hides one top-of-window popup reporting a network address change, running all UI work
 * on the main view's dispatcher. UpdateAsync is the entry point: null text hides the popup and
 * clears the close suppression, while other text records the old address, builds the popup on
 * first use, sets the message, positions it and opens it. The static fields are shared by
 * UpdateAsync and the Close handler, which copies the shown address into sClosedFor so later
 * updates for that address stay hidden until a null update resets it. Position places the band
 * below ScheduledUpdateService's visible banner height and reruns on every window resize.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;

namespace AlbeRo.Classes
{
    // Slim top strip announcing that this PC's network address changed while the
    // app was running. A plain XAML Popup rather than a modal dialog, so it never
    // blocks whatever the user is doing.
    internal static class AddressChangeBanner
    {
        /// <summary>
        /// Built once by Build and reused; a null value also tells UpdateAsync that a hide request
        /// has nothing to act on.
        /// </summary>
        private static Popup sPopup;
        private static TextBlock sMessage;
        /// <summary>
        /// Old address behind the text last shown; the Close handler copies it into sClosedFor.
        /// </summary>
        private static string sShownFor;
        /// <summary>
        /// Address the user dismissed the banner for. Example: closed for X, a later update for X
        /// is skipped, an update for Y shows, and a null update clears this so X can show again.
        /// </summary>
        private static string sClosedFor;

        // Shows the banner with the given text, or hides it when text is null.
        // Once closed by the user, it stays closed for the same old address.
        public static async Task UpdateAsync(string text, string oldAddress)
        {
            // Skips dispatcher work for a hide that arrives before anything was ever shown.
            if (text == null && sPopup == null)
            {
                return; // Never shown; nothing to clear and no UI to touch.
            }
            CoreDispatcher dispatcher = TryGetMainDispatcher();
            if (dispatcher == null)
            {
                return; // No main window; nothing to show.
            }
            try
            {
                // Every read and write of the static fields and the popup happens inside this
                // callback on the UI thread, at low priority.
                await dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
                {
                    try
                    {
                        if (text == null)
                        {
                            sClosedFor = null;
                            if (sPopup != null && sPopup.IsOpen)
                            {
                                sPopup.IsOpen = false;
                            }
                            return;
                        }
                        // A null oldAddress never matches here, so text without an address shows
                        // even after a close.
                        if (oldAddress != null && string.Equals(oldAddress, sClosedFor, StringComparison.Ordinal))
                        {
                            return; // The user closed the banner for this address; keep it closed.
                        }
                        sShownFor = oldAddress;
                        if (sPopup == null)
                        {
                            sPopup = Build();
                        }
                        sMessage.Text = text;
                        Position();
                        // Telemetry is logged only when the popup goes from closed to open;
                        // updates while it is visible just replace the text.
                        if (!sPopup.IsOpen)
                        {
                            sPopup.IsOpen = true;
                            App.LogTelemetry("LocalAddressBanner", null, new Dictionary<string, string>
                            {
                                { "result", "shown" },
                                { "text", text }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogTelemetry("LocalAddressBanner failed", ex);
                    }
                    return;
                });
            }
            catch
            {
                // Detached UI: nothing to show.
            }
        }

        private static Popup Build()
        {
            sMessage = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                IsTextSelectionEnabled = true,
                Margin = new Thickness(14, 10, 12, 10)
            };
            AutomationProperties.SetAutomationId(sMessage, "AddressChangeBannerText");

            Button open = new Button
            {
                Content = "This PC on the network",
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(open, "AddressChangeBannerOpen");
            open.Click += (s, e) =>
            {
                // Records the interaction time on App before navigating to the network section of
                // ConfigPage.
                App.aLastUserInteractionUtc = DateTimeOffset.UtcNow;
                try
                {
                    (Window.Current.Content as Frame)?.Navigate(typeof(ConfigPage), "network");
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("LocalAddressBanner failed", ex);
                }
            };

            Button close = new Button
            {
                Content = "Close",
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(close, "AddressChangeBannerClose");
            close.Click += async (s, e) =>
            {
                App.aLastUserInteractionUtc = DateTimeOffset.UtcNow;
                // Set before the await, so an update for the same address that the dispatcher runs
                // while CloseBanner is in progress is already suppressed.
                sClosedFor = sShownFor;
                // CloseBanner runs on a thread-pool thread to keep the UI responsive; the popup is
                // hidden only after it finishes.
                await Task.Run(() => NetworkFactsService.CloseBanner());
                if (sPopup != null)
                {
                    sPopup.IsOpen = false;
                }
            };

            Grid grid = new Grid();
            // The star column gives the message the leftover width so it wraps, while the two
            // button columns size to their content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(open, 1);
            Grid.SetColumn(close, 2);
            grid.Children.Add(sMessage);
            grid.Children.Add(open);
            grid.Children.Add(close);

            Border band = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(242, 168, 30, 30)),
                Child = grid
            };
            AutomationProperties.SetAutomationId(band, "AddressChangeBanner");
            AutomationProperties.SetName(band, "This PC's network address changed");

            Popup popup = new Popup
            {
                IsLightDismissEnabled = false,
                Child = band
            };
            // Build runs only while sPopup is null, so this handler is subscribed once and never
            // removed.
            Window.Current.SizeChanged += (s, e) => Position();
            return popup;
        }

        private static void Position()
        {
            if (sPopup == null)
            {
                return;
            }
            // Stretch the band across the window, below any visible update banner.
            ((Border)sPopup.Child).Width = Window.Current.Bounds.Width;
            sPopup.HorizontalOffset = 0;
            // Offsetting by the update banner's visible height stacks this band directly beneath
            // it instead of covering it.
            sPopup.VerticalOffset = ScheduledUpdateService.Instance.VisibleBannerHeight;
        }

        private static CoreDispatcher TryGetMainDispatcher()
        {
            try
            {
                CoreApplicationView view = CoreApplication.MainView;
                // Yields null when there is no main window, and the catch maps exceptions to null
                // too, so UpdateAsync simply returns.
                return view?.CoreWindow != null ? view.CoreWindow.Dispatcher : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
