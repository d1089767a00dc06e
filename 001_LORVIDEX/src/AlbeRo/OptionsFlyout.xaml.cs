using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The Options entry of the app's settings charm: opens the settings page or the connections dashboard.</summary>
    public sealed partial class OptionsFlyout : SettingsFlyout
    {
        public OptionsFlyout()
        {
            InitializeComponent();
        }

        private void OptionsFlyout_BackClick(object sender, BackClickEventArgs e)
        {
            Hide();
        }

        private void btnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenPage(typeof(ConfigPage));
        }

        private void btnOpenConnections_Click(object sender, RoutedEventArgs e)
        {
            OpenPage(typeof(ConnectionsDashboardPage));
        }

        private void OpenPage(Type page)
        {
            Hide();
            (Window.Current.Content as Frame)?.Navigate(page);
        }
    }
}
