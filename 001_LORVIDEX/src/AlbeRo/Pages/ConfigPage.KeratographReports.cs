// The Keratograph section's load, unload and layout handlers the settings view names, as they stand in
// AlbeRo/ConfigPage.xaml.cs (that file is another version of the CellChek table and stays out of the
// build; see the exclude note).
using System;
using LORVIDEX.Core.Oculus;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>Below this width the Keratograph rows put each note under its value.</summary>
        private const double KeratographNarrowPanelWidth = 720;

        /// <summary>Whether the Keratograph rows are laid out narrow now.</summary>
        private bool mKeratographRowsNarrow;

        #region Keratograph reports

        private void KeratographConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.Hydrate"))
            {
                mKeratographHydrating = true;
                toggleKeratographConnector.IsOn = App.aKeratographConnectorEnabled;
                cmbKeratographBackfillWindow.SelectedIndex = KeratographCard.WindowIndexOf(App.aKeratographBackfillWindow);
                mKeratographHydrating = false;
            }
            if (mKeratographTimer == null)
            {
                mKeratographTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                mKeratographTimer.Tick += KeratographTimer_Tick;
            }
            mKeratographTimer.Start();
            RefreshKeratographUi();
        }

        private void KeratographConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            mKeratographTimer?.Stop();
        }

        private void KeratographConfigPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool narrow = e.NewSize.Width < KeratographNarrowPanelWidth;
            if (mKeratographRowsNarrow == narrow) return;
            mKeratographRowsNarrow = narrow;
            LayoutKeratographRow(gridKeratographDatabaseRow, txtKeratographDatabaseNote, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographNewRow, txtKeratographStateNote, narrow, 2, new Thickness(0));
            LayoutKeratographRow(gridKeratographOlderRow, panelKeratographOlderChoice, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographPrintRow, txtKeratographPrintNote, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographMapsRow, txtKeratographExportNote, narrow, 1, new Thickness(0, 0, 16, 0));
        }

        private static void LayoutKeratographRow(Grid row, FrameworkElement note, bool narrow, int wideSpan, Thickness wideMargin)
        {
            row.ColumnDefinitions[0].Width = new GridLength(narrow ? 140 : 180);
            row.ColumnDefinitions[1].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
            row.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            row.Padding = narrow ? new Thickness(0, 10, 0, 10) : new Thickness(0);
            Grid.SetRow(note, narrow ? 1 : 0);
            Grid.SetColumn(note, narrow ? 1 : 2);
            Grid.SetColumnSpan(note, narrow ? 2 : wideSpan);
            note.Margin = narrow ? new Thickness(0, 4, 16, 0) : wideMargin;
        }

        private void KeratographTimer_Tick(object sender, object e)
        {
            if (!IsAppWindowVisible()) return;
            RefreshKeratographUi();
        }

        #endregion
    }
}
