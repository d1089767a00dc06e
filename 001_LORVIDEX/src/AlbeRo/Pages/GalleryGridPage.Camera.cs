using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// The camera panel's state on the gallery page: whether a camera is connected and how, the shooting mode tab,
    /// the folder snapped photos go to, and the keyboard shortcuts of the camera and the grid.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private bool mShowCamera;
        private string mShootViaBTText = "Please connect camera via WiFi hotspot.";
        private bool mSettingShootingModeTab;

        /// <summary>The eye preset (OD / OS buttons) is shown.</summary>
        private bool presetEye;

        /// <summary>The camera is to be connected over Bluetooth (photos go to remote storage).</summary>
        private bool ShootViaBT { get; set; }

        /// <summary>The shooting manager a Bluetooth session uses; none for the cable.</summary>
        private CameraMgr.ShootingManager bluetoothShootingManager
        {
            get { return ShootViaBT ? CameraMgr.Instance.CreateShootingManager(viaBluetooth: true) : null; }
        }

        /// <summary>Bits per pixel of the selected shooting mode (Color 10, FA 7, Red-free 16).</summary>
        private int MaxShootingMode { get; set; }

        /// <summary>The picture style is "Bracket": several snaps at once.</summary>
        private bool ExpandBracketisChecked { get; set; }

        /// <summary>The camera controls show once a session is open.</summary>
        private bool ShowCamera
        {
            get { return mShowCamera; }
            set
            {
                mShowCamera = value;
                if (gridCameraControls != null)
                {
                    gridCameraControls.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>How the camera is connected, shown on the connect button.</summary>
        private string ShootViaBTText
        {
            get { return mShootViaBTText; }
            set
            {
                mShootViaBTText = value ?? string.Empty;
                if (btnConnect != null)
                {
                    ToolTipService.SetToolTip(btnConnect, mShootViaBTText);
                }
            }
        }

        /// <summary>The status line of the camera panel.</summary>
        private string StatusBarText
        {
            get { return StatusTimeBarText; }
            set { StatusTimeBarText = value; }
        }

        /// <summary>The access token of the folder snapped photos are saved in (null until one is chosen).</summary>
        private string tokenDownloadsFolder
        {
            get { return mAppSettings.Values.TryGetValue("tokendownloadsfolder", out object token) ? token as string : null; }
        }

        /// <summary>The panel's bound values put on its controls again (after a session opened or closed).</summary>
        private PageBindings Bindings
        {
            get { return new PageBindings(this); }
        }

        private sealed class PageBindings
        {
            private readonly GalleryGridPage mPage;

            public PageBindings(GalleryGridPage page)
            {
                mPage = page;
            }

            public void Update()
            {
                mPage.ShowCamera = mPage.mShowCamera;
                mPage.ShootViaBTText = mPage.mShootViaBTText;
                if (mPage.txtStatus != null)
                {
                    mPage.txtStatus.Text = CameraMgr.Instance.StatusText ?? string.Empty;
                }
            }
        }

        /// <summary>Checks the tab of shooting mode <paramref name="index"/> (0 Color, 1 FA, 2 Red-free); the large Start FA button shows for FA.</summary>
        private void SetShootingModeTab(int index)
        {
            if (mSettingShootingModeTab)
            {
                return;
            }
            mSettingShootingModeTab = true;
            try
            {
                radioShootingModesColor.IsChecked = index == 0;
                radioShootingModesFA.IsChecked = index == 1;
                radioShootingModesRedFree.IsChecked = index == 2;
                btnLargeStartFA.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                mSettingShootingModeTab = false;
            }
        }

        /// <summary>The camera sent no image during an FA series: the FA timer stops and the FA controls are put away.</summary>
        private Task FutureAccessTabHideMode()
        {
            ShowFATimer(false);
            SetShootingModeTab(0);
            return Task.CompletedTask;
        }

        /// <summary>Space: snap a photo with the connected camera, or open the camera settings when none is.</summary>
        private void btnMainCamera_Click(object sender, RoutedEventArgs e)
        {
            if (CameraMgr.Instance.CameraSessionIsOpen)
            {
                btnSnapPhoto_Click(sender, e);
            }
            else
            {
                flyoutCameraSettings.ShowAt(btnActionBarCameraSettings);
            }
        }

        /// <summary>C: exposure back to automatic (no exposure compensation).</summary>
        private void btnCameraAutoExposureMode_Click(object sender, RoutedEventArgs e)
        {
            if (comboExposureCompensation != null && comboExposureCompensation.Items.Count > 0)
            {
                comboExposureCompensation.SelectedIndex = 0;
            }
            StatusTimeBarText = "Automatic exposure.";
        }

        /// <summary>F: switches between live autofocus and quick (single point) autofocus.</summary>
        private async void btnCameraAutoFocusMode_Click(object sender, RoutedEventArgs e)
        {
            CameraMgr.ShootingManager shooting = CameraMgr.Instance.shootingManager;
            bool simple = !shooting.SimpleAFMode;
            await shooting.SetSimpleAFMode(simple ? "true" : "false");
            StatusTimeBarText = simple ? "Quick autofocus." : "Live autofocus.";
        }

        /// <summary>T: white balance back to automatic.</summary>
        private void btnCameraAutoWhiteBalanceMode_Click(object sender, RoutedEventArgs e)
        {
            if (comboWhiteBalance != null && comboWhiteBalance.Items.Count > 0)
            {
                comboWhiteBalance.SelectedIndex = 0;
            }
            StatusTimeBarText = "Automatic white balance.";
        }

        /// <summary>G: orders the open images by capture time and fits the layout to their number.</summary>
        private void BtnGalleryAutoGridSort_Click(object sender, RoutedEventArgs e)
        {
            ReorderDisplayedImgs(mSelectedImgs.OrderBy(i => i.CaptureDate).ToList());
            ApplyThumbnailPairLayoutForCount(mSelectedImgs.Count);
            RefreshViewerStateAfterPaneReorder(nameof(BtnGalleryAutoGridSort_Click));
        }
    }
}
