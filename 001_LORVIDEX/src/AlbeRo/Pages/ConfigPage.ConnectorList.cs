// The rows of the Connectors list (projects/uwp/LORVIDEX/Pages/ConfigPage.xaml.cs draws the groups):
// one row per connector with its switch, and the display-copy switches of the connectors in use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Connectors list

        /// <summary>How often the list reads the connectors again while it shows.</summary>
        private static readonly TimeSpan ConnectorsRefreshInterval = TimeSpan.FromSeconds(5);

        /// <summary>The list's text colours: titles, states, and the dimmed labels.</summary>
        private static readonly Color ConnFg1 = Color.FromArgb(0xFF, 0xF0, 0xF0, 0xF0);
        private static readonly Color ConnFg2 = Color.FromArgb(0xFF, 0xC8, 0xC8, 0xC8);
        private static readonly Color ConnFg3 = Color.FromArgb(0xFF, 0x9A, 0x9A, 0x9A);

        /// <summary>Connector id to where its software was found on this PC; null until the found checks ran.</summary>
        private Dictionary<string, string> mConnectorsFound;

        /// <summary>The connectors whose display copies can be kept lossless, by the name the connector reads the setting with.</summary>
        private static readonly Dictionary<string, string> DisplayCopyConnectors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ConnectorCatalog.OptosAdvance, "optos-advance" }
        };

        /// <summary>Turns a connector on or off from its row, through the same switch its tab title holds.</summary>
        private async Task SetConnectorFromListAsync(ConnectorCatalogEntry entry, bool on, ToggleSwitch listToggle)
        {
            if (mConnectorSwitchesById == null || !mConnectorSwitchesById.TryGetValue(entry.Id, out ConnectorSwitch part))
            {
                // No switch of its own here: open its tab, where it is set up.
                SetListSwitchQuietly(listToggle, IsConnectorOnNow(entry));
                mConnectorsOpenedThisVisit.Add(entry.Id);
                ApplyConnectorTabs();
                SelectConnectorTab(entry);
                return;
            }

            if (!on && !await ConfirmConnectorOffAsync(entry))
            {
                SetListSwitchQuietly(listToggle, true);
                await RefreshConnectorsSoon();
                return;
            }

            mConnectorFromList = true;
            try
            {
                if (on && part.PickFirst != null && !IsConnectorSetUpNow(entry))
                {
                    SetListSwitchQuietly(listToggle, false);
                    mConnectorsOpenedThisVisit.Add(entry.Id);
                    ApplyConnectorTabs();
                    SelectConnectorTab(entry);
                    await part.PickFirst();
                }
                else
                {
                    SetTitleSwitchQuietly(part.Toggle, on);
                    part.Apply(part.Toggle, new RoutedEventArgs());
                }
            }
            finally
            {
                mConnectorFromList = false;
            }
            await RefreshConnectorsSoon();
        }

        /// <summary>Draws one connector's row; returns it when it is one of the rows asked for, to bring into view.</summary>
        private FrameworkElement AddConnectorRow(ConnectorRow row)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var glyph = new TextBlock
            {
                Text = row.Entry.Glyph ?? string.Empty,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = ConnBrush(ConnFg2),
                Margin = new Thickness(0, 2, 12, 0)
            };
            grid.Children.Add(glyph);

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = row.Entry.Name, FontSize = 15, Foreground = ConnBrush(ConnFg1) });
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(row.Where) ? row.State : row.State + " \u00B7 " + row.Where,
                FontSize = 12,
                Foreground = ConnBrush(ConnFg3),
                TextWrapping = TextWrapping.WrapWholeWords
            });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            FrameworkElement control = null;
            if (row.Group == ConnectorGroup.Found && !row.IsOn && row.CanTurnOn)
            {
                var turnOn = new Button { Content = ConnectorList.TurnOn, Tag = row.Entry.Id, VerticalAlignment = VerticalAlignment.Center };
                turnOn.Click += ConnectorTurnOn_Click;
                control = turnOn;
            }
            else if (row.HasSwitch && row.CanTurnOn)
            {
                var toggle = new ToggleSwitch { IsOn = row.IsOn, Tag = row.Entry.Id, OnContent = string.Empty, OffContent = string.Empty, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
                toggle.Toggled += ConnectorListSwitch_Toggled;
                AutomationProperties.SetName(toggle, row.Entry.Name);
                control = toggle;
            }
            if (control != null)
            {
                Grid.SetColumn(control, 2);
                grid.Children.Add(control);
            }

            AutomationProperties.SetAutomationId(grid, "ConfigConnector_" + row.Entry.Id);
            panelConnectorsList.Children.Add(grid);
            return mConnectorsShown.Contains(row.Entry.Id) ? grid : null;
        }

        /// <summary>Under the list: for each connector in use that prepares display copies, whether they are kept lossless.</summary>
        private void AddDisplayCopySection(ConnectorListView view)
        {
            bool labelled = false;
            foreach (ConnectorRow row in view.InUse)
            {
                if (!DisplayCopyConnectors.TryGetValue(row.Entry.Id, out string connector))
                    continue;
                if (!labelled)
                {
                    AddConnectorGroupLabel("Display copies", "ConfigConnectorsDisplayCopies", first: false);
                    labelled = true;
                }
                var toggle = new ToggleSwitch
                {
                    Header = row.Entry.ShortName + ": keep the display copies lossless",
                    IsOn = App.LosslessDisplayCopyFor(connector),
                    Tag = connector
                };
                toggle.Toggled += (s, e) => App.SetLosslessDisplayCopyFor(connector, ((ToggleSwitch)s).IsOn);
                AutomationProperties.SetAutomationId(toggle, "ConfigDisplayCopy_" + row.Entry.Id);
                panelConnectorsList.Children.Add(toggle);
            }
        }

        #endregion
    }
}
