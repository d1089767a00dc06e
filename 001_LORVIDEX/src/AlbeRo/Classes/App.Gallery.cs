using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo
{
    /// <summary>What the gallery asks of the app: the window's size and key events, and a picture from a local file.</summary>
    public sealed partial class App
    {
        /// <summary>The app window changed size (Window.Current.SizeChanged).</summary>
        public static event WindowSizeChangedEventHandler OnViewportResized
        {
            add { Window.Current.SizeChanged += value; }
            remove { Window.Current.SizeChanged -= value; }
        }

        /// <summary>A key went down in the app window (CoreWindow.KeyDown).</summary>
        public static event TypedEventHandler<CoreWindow, KeyEventArgs> OnCoreWindowKeyDown
        {
            add { Window.Current.CoreWindow.KeyDown += value; }
            remove { Window.Current.CoreWindow.KeyDown -= value; }
        }

        /// <summary>The picture in the local file <paramref name="path"/>; null when there is no such file or it is not a picture.</summary>
        public static async Task<BitmapImage> LoadBitmapAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                var bitmap = new BitmapImage();
                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
                {
                    await bitmap.SetSourceAsync(stream);
                }
                return bitmap;
            }
            catch (Exception ex)
            {
                LogTelemetry("App.LoadBitmapAsync failed", ex);
                return null;
            }
        }
    }
}
