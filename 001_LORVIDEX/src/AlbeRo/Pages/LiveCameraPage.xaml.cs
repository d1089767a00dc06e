using System;
using AlbeRo.Classes;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>The fundus camera for the open capture series: opens the session (CameraMgr), snaps, and goes back to the gallery.</summary>
    public sealed partial class LiveCameraPage : Page
    {
        public LiveCameraPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(LiveCameraPage);
            await CameraMgr.Instance.SendCommand("OpenSession", null);
            comboCameras.ItemsSource = CameraMgr.Instance.Cameras;
            comboCameras.SelectedIndex = CameraMgr.Instance.CamerasSelectedIndex;
            btnSnap.IsEnabled = CameraMgr.Instance.CameraSessionIsOpen;
            txtStatus.Text = CameraMgr.Instance.StatusText;
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            await CameraMgr.Instance.SendCommand("CloseSession", null);
            base.OnNavigatedFrom(e);
        }

        private async void btnSnap_Click(object sender, RoutedEventArgs e)
        {
            btnSnap.IsEnabled = false;
            await CameraMgr.Instance.SendCommand("SnapPhoto", null);
            txtStatus.Text = CameraMgr.Instance.PhotoLoaded != null ? "Snapped. The picture arrives in the gallery." : CameraMgr.Instance.StatusText;
            btnSnap.IsEnabled = CameraMgr.Instance.CameraSessionIsOpen;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true);
        }
    }
}
