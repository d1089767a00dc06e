/*
 * Drives the connector parts of the config page. It shows or hides the two Optos sections on the
 * Devices tab, moves the config Pivot to a built-in tab or to a connector's own tab for a named
 * route, and draws the Connectors list from catalog entries. A route that finds no tab on the
 * Pivot falls back to ShowConnectorRows, which records the requested ids, unfolds the More group
 * and asks for a refresh. A DispatcherTimer runs from the list's Loaded event to its Unloaded
 * event and asks for refreshes only while the window is visible and the Connectors tab is
 * selected. ReadConnectorFacts gathers each connector's state, and DrawConnectors rebuilds the
 * list panel from a ConnectorListView in three groups.
 */
using System;
using System.Collections.Generic;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using LORVIDEX.Core.Connectors;

// Help: https://go.microsoft.com/fwlink/?LinkId=234238

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        #region Optos connector cards (Devices tab)
        // Shows the section of each Optos connector that is on, or was opened on this
        // visit; when neither is, both sections show so they can be set up.
        private void ApplyOptosSections()
        {
            // Only the two title grids are checked here; the captions and cards are used without
            // their own null checks.
            if (gridOptosLocalTitle == null || gridOptosAdvanceTitle == null) return;
            // A section is wanted when its connector is on now or was opened during this visit, so
            // a connector turned off mid-visit keeps its section.
            bool local = IsConnectorOnNow(ConnectorCatalog.Find("optoslocal"))
                || mConnectorsOpenedThisVisit.Contains("optoslocal");
            bool advance = IsConnectorOnNow(ConnectorCatalog.Find("optosadvance"))
                || mConnectorsOpenedThisVisit.Contains("optosadvance");
            if (!local && !advance)
                local = advance = true; // neither on: show both sections, empty, for setup
            var localVis = local ? Visibility.Visible : Visibility.Collapsed;
            var advVis = advance ? Visibility.Visible : Visibility.Collapsed;
            gridOptosLocalTitle.Visibility = localVis;
            txtOptosLocalCaption.Visibility = localVis;
            cardOptosLocal.Visibility = localVis;
            gridOptosAdvanceTitle.Visibility = advVis;
            txtOptosAdvanceCaption.Visibility = advVis;
            cardOptosAdvance.Visibility = advVis;
            // The gap above the advance title applies only when the local section shows above it:
            // local hidden gives a top margin of 0, local shown gives 22.
            gridOptosAdvanceTitle.Margin = new Thickness(0, local ? 22 : 0, 0, 0);
        }
        #endregion

        // Selects the connector's own tab, if it has one and that tab is on the Pivot.
        private void SelectConnectorTab(ConnectorCatalogEntry entry)
        {
            // A null entry or an entry without a tab leaves the selection unchanged.
            if (entry == null || !entry.HasTab) return;
            if (mConnectorTabs == null
                || !mConnectorTabs.TryGetValue(entry.Tab, out var item)
                || item == null) return;
            // The map can hold items that are not currently on the Pivot, so membership is checked
            // before selecting.
            if (!pivotConfigWorkspace.Items.Contains(item)) return;
            pivotConfigWorkspace.SelectedItem = item;
        }

        private void ConfigWorkspace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while mApplyingConnectorTabs is true are ignored, so
            // changes made while tabs are being applied do not queue another pass.
            if (mApplyingConnectorTabs) return;
            // The Pivot animates to the picked tab and settles after this returns, so
            // the tabs are reapplied on a later pass instead of synchronously.
            Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
            {
                // The queued pass can run after the page has been left, and
                // mConnectorsNavigatedAway stops it then.
                if (mConnectorsNavigatedAway) return;
                ApplyConnectorTabs(false);
                // The list is refreshed as well only when the Connectors tab is the one that ends
                // up selected.
                if (pivotConfigWorkspace.SelectedItem == pivotConnectors)
                    RefreshConnectorsSoon();
            });
        }

        /// <summary>
        /// Brings the config pivot to a named destination (tool launcher / Connectors list).
        /// Built-in tabs first, then the tab of a catalog connector for that route; a
        /// connector without a tab on the Pivot is shown as rows in the Connectors list.
        /// Unknown routes return false so the caller can fall back.
        /// </summary>
        private bool ShowConfigRoute(string route)
        {
            if (string.IsNullOrWhiteSpace(route) || pivotConfigWorkspace == null) return false;
            // Matching uses the trimmed route with an ordinal, case-insensitive compare, so "
            // Devices " selects the Devices tab.
            var key = route.Trim();

            // Stable built-in tabs (never driven by the connector list).
            if (string.Equals(key, "support", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "network", StringComparison.OrdinalIgnoreCase))
            {
                // Both "support" and "network" lead to the support tab.
                pivotConfigWorkspace.SelectedItem = pivotSupport;
                return true;
            }
            if (string.Equals(key, "devices", StringComparison.OrdinalIgnoreCase))
            {
                pivotConfigWorkspace.SelectedItem = pivotDevices;
                return true;
            }
            if (string.Equals(key, "connectors", StringComparison.OrdinalIgnoreCase))
            {
                pivotConfigWorkspace.SelectedItem = pivotConnectors;
                return true;
            }

            // Open the first connector for the route whose tab is on the Pivot.
            var routed = ConnectorCatalog.ForRoute(key);
            // A route with no catalog entries counts as unknown and returns false without touching
            // the selection.
            if (routed.Count == 0) return false;
            // Entries are tried in the order ForRoute returns them. The first one whose tab item
            // is mapped, non-null and on the Pivot wins.
            foreach (var entry in routed)
            {
                if (entry.HasTab && mConnectorTabs != null
                    && mConnectorTabs.TryGetValue(entry.Tab, out var item)
                    && item != null
                    && pivotConfigWorkspace.Items.Contains(item))
                {
                    pivotConfigWorkspace.SelectedItem = item;
                    return true;
                }
            }

            // No tab — show their rows in the Connectors list instead.
            pivotConfigWorkspace.SelectedItem = pivotConnectors;
            // Every routed entry is passed, including entries that have a tab that is not on the
            // Pivot.
            ShowConnectorRows(routed);
            return true;
        }

        private void ShowConnectorRows(IEnumerable<ConnectorCatalogEntry> entries)
        {
            // A new request replaces the previous set of shown ids instead of adding to it, and
            // null entries are skipped.
            mConnectorsShown.Clear();
            foreach (var entry in entries)
                if (entry != null) mConnectorsShown.Add(entry.Id);
            // The rows asked for must be on screen, not folded away.
            if (mConnectorsShown.Count > 0)
                mConnectorsMoreOpen = true;
            // The signature is reset to null whenever the requested rows or the fold state change,
            // before RefreshConnectorsSoon is called.
            mConnectorsSignature = null;
            if (pivotConfigWorkspace != null)
                pivotConfigWorkspace.SelectedItem = pivotConnectors;
            RefreshConnectorsSoon();
        }

        private void ConnectorListSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignores Toggled events raised while SetListSwitchQuietly is changing IsOn.
            if (mConnectorListQuiet) return;
            var toggle = sender as ToggleSwitch;
            // The switch's Tag holds the catalog id. A sender that is not a switch, a Tag that is
            // not a string, or an unknown id ends here.
            var entry = toggle == null ? null : ConnectorCatalog.Find(toggle.Tag as string);
            if (entry == null) return;
            // The switch itself is passed on together with its new state.
            SetConnectorFromListAsync(entry, toggle.IsOn, toggle);
        }

        private void ConnectorTurnOn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var entry = button == null ? null : ConnectorCatalog.Find(button.Tag as string);
            if (entry == null) return;
            // A Turn on button can only turn a connector on, and it passes no switch.
            SetConnectorFromListAsync(entry, true, null);
        }

        // Sets a list switch without running its Toggled handler.
        private void SetListSwitchQuietly(ToggleSwitch toggle, bool on)
        {
            // Returns early when the switch already shows the wanted state, so no Toggled event is
            // raised at all.
            if (toggle == null || toggle.IsOn == on) return;
            // The finally block clears the flag even if setting IsOn throws, so later toggles by
            // the user are not ignored for good.
            mConnectorListQuiet = true;
            try
            {
                toggle.IsOn = on;
            }
            finally
            {
                mConnectorListQuiet = false;
            }
        }

        private void ConnectorsList_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer is created once and reused across loads, so its Tick handler is attached a
            // single time and later loads only restart it.
            if (mConnectorsTimer == null)
            {
                mConnectorsTimer = new DispatcherTimer();
                mConnectorsTimer.Interval = ConnectorsRefreshInterval;
                mConnectorsTimer.Tick += ConnectorsTimer_Tick;
            }
            mConnectorsTimer.Start();
            // A refresh is requested straight away instead of waiting for the first tick.
            RefreshConnectorsSoon();
        }

        private void ConnectorsList_Unloaded(object sender, RoutedEventArgs e)
        {
            StopConnectorsTimer();
        }

        private void StopConnectorsTimer()
        {
            // Null-safe in case the list unloads before the timer has been created.
            if (mConnectorsTimer != null) mConnectorsTimer.Stop();
        }

        private void ConnectorsTimer_Tick(object sender, object e)
        {
            if (!IsAppWindowVisible() || pivotConfigWorkspace.SelectedItem != pivotConnectors)
                return;     // the Config is not up, off the Connectors tab, or minimised
            RefreshConnectorsSoon();
        }

        // What the page knows about each connector in the catalog.
        private Dictionary<string, ConnectorListFacts> ReadConnectorFacts()
        {
            // Connector ids are looked up case-insensitively.
            var result = new Dictionary<string, ConnectorListFacts>(StringComparer.OrdinalIgnoreCase);
            // When nothing has been found, no connector is marked as found.
            var found = mConnectorsFound ?? new Dictionary<string, string>();
            foreach (var entry in ConnectorCatalog.All)
            {
                var facts = new ConnectorListFacts();
                try
                {
                    facts.IsOn = IsConnectorOnNow(entry);
                    // The setting's string form is compared to "true" ignoring case, so a missing
                    // setting reads as false.
                    facts.InDevelopmentShown = string.Equals(ReadLocalSettingValue(entry.InDevelopmentKey)?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                    if (found.TryGetValue(entry.Id, out var foundWhere))
                    {
                        facts.IsFound = true;
                        facts.FoundWhere = foundWhere;
                    }
                    if (mConnectorProbes != null
                        && mConnectorProbes.TryGetValue(entry.Id, out var probe))
                    {
                        // A probe without an IsSetUp check counts as set up, and so does a
                        // connector with no probe at all.
                        facts.IsSetUp = probe.IsSetUp == null || probe.IsSetUp();
                        facts.Where = probe.Where == null ? null : probe.Where();
                        // Only read while the connector is on.
                        if (facts.IsOn && probe.IsRunning != null) facts.IsRunning = probe.IsRunning();
                    }
                    else
                    {
                        facts.IsSetUp = true;
                    }
                }
                catch
                {
                    // Takes away one reading, not the others.
                }
                // Facts are stored even when a reading threw. Fields read before the exception
                // keep their values and the rest stay at their defaults.
                result[entry.Id] = facts;
            }
            return result;
        }

        private static SolidColorBrush ConnBrush(Color color) => new SolidColorBrush(color);

        private void DrawConnectors(ConnectorListView view)
        {
            if (panelConnectorsList == null) return;
            panelConnectorsList.Children.Clear();
            // The fold state comes from the view only while it is still null. After that, the
            // state set by the More button or by a route request is kept.
            if (mConnectorsMoreOpen == null)
                mConnectorsMoreOpen = !view.MoreStartsFolded;

            FrameworkElement bringIntoView = null;

            // The in-use label is drawn every time, even when that group has no rows.
            AddConnectorGroupLabel("In use on this PC", "ConfigConnectorsInUse", first: true);
            foreach (var row in view.InUse)
                bringIntoView = AddConnectorRow(row) ?? bringIntoView;

            if (view.Found.Count > 0)
            {
                AddConnectorGroupLabel("Found on this PC", "ConfigConnectorsFound", first: false);
                foreach (var row in view.Found)
                    bringIntoView = AddConnectorRow(row) ?? bringIntoView;
            }

            if (view.More.Count > 0)
            {
                // The More header is drawn whenever that group has rows, folded or not, but its
                // rows are drawn only while it is open.
                AddMoreConnectorsHeader(view.More.Count, mConnectorsMoreOpen == true);
                if (mConnectorsMoreOpen == true)
                    foreach (var row in view.More)
                        bringIntoView = AddConnectorRow(row) ?? bringIntoView;
            }

            AddDisplayCopySection(view);

            // Bring the row asked for into view on a later pass, once the Pivot has settled.
            if (bringIntoView != null)
            {
                var t = bringIntoView;
                Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
                {
                    // Errors from bringing the row into view are swallowed so that they do not
                    // escape the queued callback.
                    try { t.StartBringIntoView(); } catch { }
                });
            }
        }

        private void AddConnectorGroupLabel(string text, string automationId, bool first)
        {
            var label = new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = ConnBrush(ConnFg3),
                Margin = new Thickness(0, first ? 10 : 18, 0, 8)
            };
            AutomationProperties.SetAutomationId(label, automationId);
            panelConnectorsList.Children.Add(label);
        }

        private void AddMoreConnectorsHeader(int count, bool open)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // The first text is an icon glyph that differs between the open and folded states.
            content.Children.Add(new TextBlock
            {
                Text = open ? "\uE70D" : "\uE76C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                Foreground = ConnBrush(ConnFg3),
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = ConnectorList.MoreLabel(count),
                FontSize = 13,
                Foreground = ConnBrush(ConnFg3),
                VerticalAlignment = VerticalAlignment.Center
            });

            var button = new Button
            {
                Content = content,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 4, 8, 4),
                Margin = new Thickness(0, 14, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                MinHeight = 0
            };
            // Transparent pointer-over and pressed backgrounds keep the header looking like plain
            // text when it is hovered or clicked.
            button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
            button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Colors.Transparent);
            AutomationProperties.SetAutomationId(button, "ConfigConnectorsMore");
            AutomationProperties.SetName(button, ConnectorList.MoreLabel(count));
            button.Click += (s, e) =>
            {
                // A null state counts as folded, so the first click opens the group.
                mConnectorsMoreOpen = !mConnectorsMoreOpen.GetValueOrDefault();
                mConnectorsSignature = null;
                RefreshConnectorsSoon();
            };
            panelConnectorsList.Children.Add(button);
        }
    }
}
