/*
 * Acts as a settings panel whose buttons open an about panel, an options panel or a help web page.
 * The two child panels are built once in the constructor, and each button click shows the same
 * instance again. Pressing back hides this panel.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class AppSettingsFlyout : SettingsFlyout
    {
        private AboutFlyout aboutFlyout;
        private OptionsFlyout optionsFlyout;
        private Uri helpUrl = new Uri("https://support.example/hc/en-us");

        public AppSettingsFlyout()
        {
            aboutFlyout = new AboutFlyout();
            optionsFlyout = new OptionsFlyout();

            InitializeComponent();
            // Wires the back button to the handler below, which hides this panel.
            this.BackClick += new BackClickEventHandler(AppSettingsFlyout_BackClick);
        }

        void AppSettingsFlyout_BackClick(object sender, BackClickEventArgs e)
        {
            Hide();
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            aboutFlyout.Show();
        }

        private async void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help address with the system's default handler for that URI, and the
            // returned success flag is not checked.
            await Launcher.LaunchUriAsync(helpUrl);
        }
        public void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            optionsFlyout.Show();
        }
    }
}
