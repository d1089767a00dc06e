using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The gallery's image actions: export, save, delete, close; each hands on to ExportService, StorageMgr or ApiService.</summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>A number for the OCT overlay diagnostics: invariant, two decimals, "nan" for no value.</summary>
        private static string FormatDiagnosticNumber(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "nan"
                : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private List<Img> SelectedOrAllImgs()
        {
            return (mSelectedImgs != null && mSelectedImgs.Count > 0 ? mSelectedImgs : mImgs).ToList();
        }

        /// <summary>Exports the selected images (all when none is selected) of the patient in view to a folder the user picks.</summary>
        private async Task ExportSelected()
        {
            Patient patient = StorageMgr.Instance.CurrentPatient;
            List<Img> imgs = SelectedOrAllImgs();
            if (patient == null || imgs.Count == 0)
            {
                return;
            }

            var export = new ExportService(status => StatusTimeBarText = status);
            int written = await export.ExportImgsAsync(patient, imgs);
            if (written > 0)
            {
                StatusTimeBarText = $"{written} image(s) exported.";
            }
        }

        /// <summary>Save on the image actions: marks the selected images changed and opens SaveImgsPage, which saves them to the patient in view.</summary>
        private void ImageActionsSave_Click(object sender, RoutedEventArgs e)
        {
            List<Img> imgs = SelectedOrAllImgs();
            foreach (Img img in imgs)
            {
                StorageMgr.Instance.AddDirtyImg(img);
            }
            if (imgs.Count > 0)
            {
                GlobalHandlers.GlobalNavToPage(Frame, typeof(SaveImgsPage), true);
            }
        }

        /// <summary>Saves every changed image of the patient in view through StorageMgr.</summary>
        private async void SaveAll()
        {
            try
            {
                StatusTimeBarText = "Saving...";
                await StorageMgr.Instance.SaveImgsFile();
                StatusTimeBarText = "Saved.";
            }
            catch (Exception ex)
            {
                App.LogTelemetry("GalleryGridPage.SaveAll failed", ex);
                StatusTimeBarText = "Not all images could be saved: " + ex.Message;
            }
        }

        /// <summary>Closes every open image: clears the selection.</summary>
        private void CloseAll()
        {
            mSelectedImg = null;
            mSelectedImgs?.Clear();
            GalleryThumbnailGridView?.SelectedItems.Clear();
        }

        private void ImageActionsClose_Click(object sender, RoutedEventArgs e)
        {
            CloseAll();
        }

        /// <summary>
        /// Deletes one image as DeleteThumbnailImgAsync does: its serialized record (.SER), and in the cloud only when it
        /// was saved there (not dirty); then takes it out of the gallery.
        /// </summary>
        private async Task Delete(Img img)
        {
            if (img == null)
            {
                return;
            }
            try
            {
                await StorageMgr.Instance.DeleteSerializedImgFileAsync(img);
            }
            catch
            {
            }
            if (!img.IsDirty)
            {
                img.IsHidden = true;
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.DeleteImgAsync, new DataStoreMethodArgs { Img = img });
            }
            mSelectedImgs?.Remove(img);
            mImgs?.Remove(img);
            StorageMgr.Instance.Imgs?.Remove(StorageMgr.Instance.Imgs.FirstOrDefault(i => i.Id == img.Id));
            if (mSelectedImg == img)
            {
                mSelectedImg = null;
            }
        }
    }
}
