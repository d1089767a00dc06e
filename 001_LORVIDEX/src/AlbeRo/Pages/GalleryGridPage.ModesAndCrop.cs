/*
 * Switches the camera between colour, FA and red-free shooting, and keeps the two autocrop pixel
 * settings in app settings. Each mode handler looks up the list index of a fixed ISO value and
 * picture style. It applies both through ISOSelected and then PictureStyleSelected, then sets the
 * action bar label and CameraMgr.Instance.ShootingMode. The FA timer is shown only for FA mode.
 * The crop handlers run when their text boxes lose focus: they store text that parses as an int,
 * and they store "0" for a blank box.
 */
using AlbeRo.Classes;
using System;
using System.Collections.Concurrent;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        // Change mode based on mode enum, and update menu buttons to reflect current mode.
        private async void CAM_Click()
        {
            // Both indexes are looked up before the list check but used only when both
            // CameraMgr.Instance lists have items; each is passed on as its decimal string.
            int iso = GetISOIndex("100");
            int picStyle = GetPictureStyleIndex("STANDARD");

            // If either list is empty, the mode falls back to None and the label is left
            // unchanged.
            if (CameraMgr.Instance.ISOList.Count > 0 && CameraMgr.Instance.PictureStyleList.Count > 0)
            {
                await ISOSelected(iso.ToString());
                await PictureStyleSelected(picStyle.ToString());
                btnActionBarCameraSettings.Label = "Color";
                CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.Color;
            }
            else
                CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.None;

            // The timer is hidden on both paths, so switching to colour always removes it.
            ShowFATimer(false);
        }

        // Change mode based on mode enum, and update menu buttons to reflect current mode.
        private async void FA_Click()
        {
            // Mode and timer are set here, before the check below, so the timer shows even when no
            // settings are applied.
            CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.FA;
            ShowFATimer(true);


            int iso = GetISOIndex("800");
            int picStyle = GetPictureStyleIndex("MONOCHROME");

            //Only if a camera connected.
            if (CameraMgr.Instance.ISOList.Count > 0 && CameraMgr.Instance.PictureStyleList.Count > 0)
            {
                await ISOSelected(iso.ToString());
                await PictureStyleSelected(picStyle.ToString());
                btnActionBarCameraSettings.Label = "FA";
                CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.FA;

                ShowFATimer(true);
            }
        }

        // Change mode based on mode enum, and update menu buttons to reflect current mode.
        private async void RF_Click()
        {
            // Red free uses ISO 400 with the same monochrome style that FA pairs with ISO 800.
            int iso = GetISOIndex("400");
            int picStyle = GetPictureStyleIndex("MONOCHROME");

            if (CameraMgr.Instance.ISOList.Count > 0 && CameraMgr.Instance.PictureStyleList.Count > 0)
            {
                await ISOSelected(iso.ToString());
                await PictureStyleSelected(picStyle.ToString());
                btnActionBarCameraSettings.Label = "Red Free";
                CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.RedFree;
            }
            else
                CameraMgr.Instance.ShootingMode = CameraMgr.ShootingModes.None;

            ShowFATimer(false);
        }

        /// <summary>
        /// Dropping a dragged image on this area hands the drag arguments to
        /// RemoveSelectedImgByDrag.
        /// </summary>
        private async void RemoveImageArea_Drop(object sender, DragEventArgs e)
        {
            await RemoveSelectedImgByDrag(sender, e);
        }

        private async void txtPixelsToCropX_LostFocus(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only box is saved as "0" rather than raising the error dialog.
            if (!string.IsNullOrWhiteSpace(txtPixelsToCropX.Text))
            {
                // int.TryParse rejects "12a", "1.5" and "3000000000", the last because it is
                // beyond Int32. The typed text is what gets saved, not the parsed number, so "-5"
                // is stored as typed.
                bool valid = int.TryParse(txtPixelsToCropX.Text, out _);
                if (valid)
                {
                    try
                    {
                        mAppSettings.Values["pixelstocropx"] = txtPixelsToCropX.Text;
                    }
                    catch
                    {
                        // A failure while writing the setting is reported with the same
                        // numeric-input message.
                        valid = false;
                    }
                }

                if (!valid)
                {
                    await Utils.ShowOKDialogAsync("Pixes to Autocrop accepts numeric values only", "Invalid Input");
                    // The box is cleared and refocused so the user retypes; the previously saved
                    // value stays until the box next loses focus.
                    txtPixelsToCropX.Text = string.Empty;
                    txtPixelsToCropX.Focus(FocusState.Programmatic);
                }
            }
            else
                mAppSettings.Values["pixelstocropx"] = "0";
        }

        private async void txtPixelsToCropY_LostFocus(object sender, RoutedEventArgs e)
        {
            // The Y box follows the same rules as the X box, writing to the "pixelstocropy" key.
            if (!string.IsNullOrWhiteSpace(txtPixelsToCropY.Text))
            {
                bool valid = int.TryParse(txtPixelsToCropY.Text, out _);
                if (valid)
                {
                    try
                    {
                        mAppSettings.Values["pixelstocropy"] = txtPixelsToCropY.Text;
                    }
                    catch
                    {
                        valid = false;
                    }
                }

                if (!valid)
                {
                    await Utils.ShowOKDialogAsync("Pixes to Autocrop accepts numeric values only", "Invalid Input");
                    txtPixelsToCropY.Text = string.Empty;
                    txtPixelsToCropY.Focus(FocusState.Programmatic);
                }
            }
            else
                mAppSettings.Values["pixelstocropy"] = "0";
        }
    }
}
