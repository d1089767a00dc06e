using System;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>The single-image viewer; <see cref="Instance"/> is the one on screen, redrawn when an image's display window changes.</summary>
    public sealed partial class MainPage : Page
    {
        public static MainPage Instance { get; private set; }

        private Img mImg;

        public MainPage()
        {
            InitializeComponent();
            Instance = this;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(MainPage);
            Instance = this;
            if (e.Parameter is Img img)
            {
                RefreshImgViewer(img, gammaAndOrInvert: false, prefocus: true);
            }
        }

        /// <summary>Shows <paramref name="img"/>'s HD bitmap (its thumbnail until that is loaded); <paramref name="prefocus"/> puts the keyboard focus on the viewer.</summary>
        public void RefreshImgViewer(Img img, bool gammaAndOrInvert, bool prefocus)
        {
            if (img == null)
            {
                return;
            }
            // a redraw after a display-window change (gammaAndOrInvert) applies only to the image on screen
            if (gammaAndOrInvert && mImg != null && mImg.Id != img.Id)
            {
                return;
            }
            mImg = img;
            pageTitle.Text = img.Name ?? string.Empty;
            imgViewer.Source = (Windows.UI.Xaml.Media.ImageSource)img.HdBitmap ?? img.ThumbnailBitmap;
            if (prefocus)
            {
                btnBack.Focus(FocusState.Programmatic);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true);
        }
    }
}
