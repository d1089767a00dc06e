using System.Runtime.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Newtonsoft.Json;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Entities
{
    /// <summary>An OCT's frames as the gallery's frame viewer steps through them.</summary>
    public sealed class OctViewer
    {
        public OctViewer(List<OctFrameMetadata> frames)
        {
            Frames = frames ?? new List<OctFrameMetadata>();
        }

        public List<OctFrameMetadata> Frames { get; }
    }

    /// <summary>What the gallery asks of an image: its reference line taken off, its OCT frames, its thumbnail loaded.</summary>
    public partial class Img
    {
        /// <summary>The frame viewer a user left this OCT in (kept while the image stays open).</summary>
        [JsonIgnore, IgnoreDataMember]
        public OctViewer SavedOctViewer { get; set; }

        /// <summary>The frame viewer over this image's OCT frame metadata; null when it has none.</summary>
        [JsonIgnore, IgnoreDataMember]
        public OctViewer OctViewer
        {
            get { return OctFrames == null || OctFrames.Count == 0 ? null : new OctViewer(OctFrames); }
        }

        /// <summary>Loading this image's pictures.</summary>
        [JsonIgnore, IgnoreDataMember]
        public ImgDataAccess DataAccess
        {
            get { return new ImgDataAccess(this); }
        }

        /// <summary>Takes the OCT reference line off this image.</summary>
        public void ClearReferenceLine()
        {
            HasReferenceLine = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>An image's thumbnail, loaded and sized for the gallery.</summary>
    public sealed class ImgDataAccess
    {
        private readonly Img mImg;

        public ImgDataAccess(Img img)
        {
            mImg = img;
        }

        /// <summary>Loads the thumbnail (from the local cache, else the cloud).</summary>
        public Task LoadThumbAsync()
        {
            return new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(mImg, true);
        }

        /// <summary>The thumbnail decoded at <paramref name="width"/> pixels wide; null when it is not loaded.</summary>
        public BitmapImage GetScaledBitmapToFit(int width)
        {
            BitmapImage thumbnail = mImg.ThumbnailBitmap;
            if (thumbnail != null && width > 0)
            {
                thumbnail.DecodePixelWidth = width;
            }
            return thumbnail;
        }
    }
}
