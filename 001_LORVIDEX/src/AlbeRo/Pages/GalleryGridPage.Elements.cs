using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The gallery's open images on screen: the element showing one, and scrolling to a newly opened one.</summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>The Image element ("galleryImage") of the gallery cell showing <paramref name="img"/>; null when it is not realised.</summary>
        private Image GetGalleryImageElement(Img img)
        {
            if (img == null || GalleryGridView == null)
            {
                return null;
            }
            DependencyObject container = GalleryGridView.ContainerFromItem(img);
            return container == null ? null : FindChildControl<Image>(container, "galleryImage") as Image;
        }

        /// <summary>Scrolls the gallery to the open image at <paramref name="index"/> (the one just opened).</summary>
        private void ScrollToImg(int index)
        {
            if (GalleryGridView == null || index < 0 || index >= mSelectedImgs.Count)
            {
                return;
            }
            GalleryGridView.UpdateLayout();
            GalleryGridView.ScrollIntoView(mSelectedImgs[index]);
        }
    }
}
