/*
 * Connects the worklist setup buttons on the connections dashboard to the page's ViewModel. Each
 * click handler awaits one asynchronous ViewModel call and adds no logic of its own, so saving
 * rules and presets, testing or querying the worklist, writing the readiness summary and changing
 * cached rows all happen in the ViewModel, the only state the handlers share.
 */
using System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppExtensions;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage : Page
    {
        /// <summary>
        /// Handlers are async void so they match the RoutedEventHandler signature; the click
        /// returns to XAML at the await while the call finishes on the UI context.
        /// </summary>
        private async void SaveMwlCallingAeRule_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveMwlCallingAeRuleAsync();
        }

        private async void SaveMwlPreset_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveMwlPresetAsync();
        }

        private async void TestWorklistQuery_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.TestMwlQueryAsync();
        }

        private async void WriteWorklistSetupReadinessSummary_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.WriteWorklistSetupReadinessSummaryAsync();
        }

        private async void QueryRemoteWorklistCandidates_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.QueryRemoteWorklistAsync();
        }

        private async void RemoveSelectedWorklistRow_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RemoveSelectedWorklistCachedRowAsync();
        }

        /// <summary>
        /// No argument is passed, so the ViewModel's own state decides which candidate the rule
        /// applies to.
        /// </summary>
        private async void ApplySelectedRemoteWorklistCandidatePullRule_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ApplyRemoteWorklistCandidatePullRuleAsync();
        }
    }
}
