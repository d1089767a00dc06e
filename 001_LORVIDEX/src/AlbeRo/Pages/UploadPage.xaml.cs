using System;
using AlbeRo.Classes;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>What waits to reach the cloud: unsaved images, images being transferred, changed images; and a button that saves the changed ones now.</summary>
    public sealed partial class UploadPage : Page
    {
        public UploadPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(UploadPage);
            ShowCounts();
        }

        private void ShowCounts()
        {
            txtUnsavedCount.Text = $"Unsaved images: {StorageMgr.Instance.UnsavedImgs.Count}";
            txtTransferCount.Text = $"Being transferred: {StorageMgr.Instance.TransferImgs.Count}";
            btnSaveAll.IsEnabled = StorageMgr.Instance.ContainsUnsaved();
        }

        private async void btnSaveAll_Click(object sender, RoutedEventArgs e)
        {
            btnSaveAll.IsEnabled = false;
            txtStatus.Text = "Uploading...";
            try
            {
                await StorageMgr.Instance.SaveImgsFile();
                txtStatus.Text = "Done.";
            }
            catch (Exception ex)
            {
                App.LogTelemetry("UploadPage.SaveAll failed", ex);
                txtStatus.Text = "Not all images could be uploaded: " + ex.Message;
            }
            ShowCounts();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
