using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media.Imaging;
using PhotoSize = AlbeRo.BasePage.PhotoSize;

namespace AlbeRo
{
    /// <summary>Layout constants of the gallery's dialogs and printouts.</summary>
    public static class UIHelpers
    {
        /// <summary>Seconds after the gallery was last used during which leaving it asks about unsaved images.</summary>
        public const double NAVIGATE_AWAY_DIALOG_TIMEOUT = 900;

        /// <summary>Width of the border drawn round each printed image.</summary>
        public const double PRINT_IMAGE_GRID_BORDER_EXPECTED_WIDTH = 1.0;
    }

    /// <summary>Printed captions: at the top of a full page, under the image for photo sizes.</summary>
    public sealed class CaptionRowAlignTop : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return parameter is PhotoSize size && size == PhotoSize.psFullPage ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Printed captions: left on a full page, centred under the image for photo sizes.</summary>
    public sealed class CaptionRowAlignLeft : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return parameter is PhotoSize size && size == PhotoSize.psFullPage ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A printed page's width for the photo size (96 DPI: 4x6 384, 5x7 480, 8x10 768); a full page takes the paper's.</summary>
    public sealed class PageWidthAdjuster : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            switch (parameter is PhotoSize size ? size : PhotoSize.psFullPage)
            {
                case PhotoSize.ps4x6: return 384.0;
                case PhotoSize.ps5x7: return 480.0;
                case PhotoSize.ps8x10: return 768.0;
                default: return double.NaN;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A printed photo sits half an inch below the top of the paper; a full page starts at the top.</summary>
    public sealed class PageTopAdjuster : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return parameter is PhotoSize size && size != PhotoSize.psFullPage ? new Thickness(0, 48, 0, 0) : new Thickness(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A full printed page aligns left; a photo size is centred on the paper.</summary>
    public sealed class PrintAlignLeft : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return parameter is PhotoSize size && size != PhotoSize.psFullPage ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Writeable bitmaps for the printouts: an empty one, and one decoded from a picture stream.</summary>
    public static class BitmapFactory
    {
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(Math.Max(1, pixelWidth), Math.Max(1, pixelHeight));
        }

        /// <summary>The picture in <paramref name="stream"/> as a new writeable bitmap (the given one only stands for the factory).</summary>
        public static async Task<WriteableBitmap> FromStream(this WriteableBitmap bitmap, Stream stream)
        {
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var result = new WriteableBitmap((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
            byte[] data = pixels.DetachPixelData();
            using (Stream target = result.PixelBuffer.AsStream())
            {
                await target.WriteAsync(data, 0, data.Length);
            }
            return result;
        }
    }
}
