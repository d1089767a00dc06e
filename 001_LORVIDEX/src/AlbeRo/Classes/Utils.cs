using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Helpers the whole app shares: the error log, the standard dialogs, file-name and key
    /// helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>Where an error written by <see cref="WriteErrorLogAsync"/> came from.</summary>
        public enum ErrorCategory
        {
            Annotations,
            AutoSave,
            AzureMobile,
            Camera,
            Config,
            FileSystem,
            Image,
            Network,
            Print,
            Render,
            Save
        }

        /// <summary>How <see cref="GenerateSequentialUuid"/> orders the time part of the Guid.</summary>
        public enum SequentialGuidType
        {
            SequentialAsString,
            SequentialAsBinary,
            SequentialAtEnd
        }

        /// <summary>The outcome of <see cref="CaptureImgFileDimensions"/>.</summary>
        public sealed class ImgFileDimensions
        {
            public bool Success { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        private static readonly SemaphoreSlim sDialogGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Records an error in the support log and in telemetry. Never throws: error logging must
        /// not become a second failure.
        /// </summary>
        public static async Task WriteErrorLogAsync(string category, string message, string description)
        {
            try
            {
                string safeCategory = string.IsNullOrWhiteSpace(category) ? "General" : category.Trim();
                await App.AppendSupportDiagnosticAsync(
                    "ErrorLog",
                    "errorCategory=" + safeCategory + " description=" + (description ?? string.Empty) + " error=" + (message ?? string.Empty)).ConfigureAwait(false);
                App.LogTelemetry("ErrorLog " + safeCategory, null, new Dictionary<string, string>
                {
                    { "category", safeCategory },
                    { "message", message ?? string.Empty },
                    { "description", description ?? string.Empty }
                }, null);
            }
            catch
            {
            }
        }

        /// <summary>Shows a message with a single Close button.</summary>
        public static Task ShowSimpleDialogAsync(string message, string title = null)
        {
            return ShowDialogAsync(message, title, null, null, "Close");
        }

        /// <summary>Shows a message with a single OK button.</summary>
        public static Task ShowOKDialogAsync(string message, string title = null)
        {
            return ShowDialogAsync(message, title, null, null, "OK");
        }

        /// <summary>Asks Continue or Cancel; true when the user chose Continue.</summary>
        public static async Task<bool> ShowContinueDialogAsync(string message, string title)
        {
            ContentDialogResult result = await ShowDialogAsync(message, title, "Continue", null, "Cancel");
            return result == ContentDialogResult.Primary;
        }

        /// <summary>Asks Continue, Save or Cancel; returns "continue", "save" or "cancel".</summary>
        public static async Task<string> ShowContinueSaveDialogAsync(string message, string title)
        {
            ContentDialogResult result = await ShowDialogAsync(message, title, "Continue", "Save", "Cancel");
            switch (result)
            {
                case ContentDialogResult.Primary:
                    return "continue";
                case ContentDialogResult.Secondary:
                    return "save";
                default:
                    return "cancel";
            }
        }

        /// <summary>
        /// Offers two named choices; returns "1" for the first, "2" for the second and "0" when the
        /// dialog was cancelled or closed.
        /// </summary>
        public static async Task<string> ShowCustomChoiceDialogAsync(string message, string title, string firstChoice, string secondChoice, bool showCancelButton)
        {
            ContentDialogResult result = await ShowDialogAsync(message, title, firstChoice, secondChoice, showCancelButton ? "Cancel" : null);
            switch (result)
            {
                case ContentDialogResult.Primary:
                    return "1";
                case ContentDialogResult.Secondary:
                    return "2";
                default:
                    return "0";
            }
        }

        /// <summary>
        /// One ContentDialog at a time, on the UI thread whatever thread asks.
        /// </summary>
        private static async Task<ContentDialogResult> ShowDialogAsync(string message, string title, string primary, string secondary, string close)
        {
            await sDialogGate.WaitAsync();
            try
            {
                CoreDispatcher dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
                if (dispatcher.HasThreadAccess)
                {
                    return await BuildDialog(message, title, primary, secondary, close).ShowAsync();
                }

                var shown = new TaskCompletionSource<ContentDialogResult>();
                await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        shown.TrySetResult(await BuildDialog(message, title, primary, secondary, close).ShowAsync());
                    }
                    catch (Exception ex)
                    {
                        shown.TrySetException(ex);
                    }
                });
                return await shown.Task;
            }
            finally
            {
                sDialogGate.Release();
            }
        }

        private static ContentDialog BuildDialog(string message, string title, string primary, string secondary, string close)
        {
            var dialog = new ContentDialog
            {
                Title = title ?? string.Empty,
                Content = new ScrollViewer
                {
                    Content = new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap }
                }
            };
            if (!string.IsNullOrEmpty(primary))
            {
                dialog.PrimaryButtonText = primary;
                dialog.DefaultButton = ContentDialogButton.Primary;
            }
            if (!string.IsNullOrEmpty(secondary))
            {
                dialog.SecondaryButtonText = secondary;
            }
            if (!string.IsNullOrEmpty(close))
            {
                dialog.CloseButtonText = close;
            }
            return dialog;
        }

        /// <summary>
        /// A part of a watch-folder file name. Working names carry their device between "_-" and
        /// "-_" (see LORVIDEX.Core.Ingest.WatchFolderWorkingNames): "device" is that tag, "fileid"
        /// what precedes it. Any other part is a marker ("spool", "size", "error", "debug" ...):
        /// it is returned when the name carries it as its extension or as a '_'/'.'-separated
        /// token, and string.Empty otherwise.
        /// </summary>
        public static string GetFileNamePart(string fileName, string part)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(part))
            {
                return string.Empty;
            }

            string name = Path.GetFileName(fileName);
            int tagStart = name.IndexOf("_-", StringComparison.Ordinal);
            int tagEnd = tagStart < 0 ? -1 : name.IndexOf("-_", tagStart + 2, StringComparison.Ordinal);

            if (string.Equals(part, "device", StringComparison.OrdinalIgnoreCase))
            {
                return tagEnd > tagStart ? name.Substring(tagStart + 2, tagEnd - tagStart - 2) : string.Empty;
            }

            if (string.Equals(part, "fileid", StringComparison.OrdinalIgnoreCase))
            {
                return tagStart > 0 ? name.Substring(0, tagStart) : Path.GetFileNameWithoutExtension(name);
            }

            foreach (string token in name.Split(new[] { '_', '.', '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(token, part, StringComparison.OrdinalIgnoreCase))
                {
                    return part;
                }
            }

            return string.Empty;
        }

        /// <summary>True while the key is held down in the app's window.</summary>
        public static bool IsKeyDown(VirtualKey key)
        {
            CoreWindow window = Window.Current?.CoreWindow ?? CoreWindow.GetForCurrentThread();
            return window != null && (window.GetKeyState(key) & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down;
        }

        /// <summary>The file name of a blob URL, without its query (the SAS token).</summary>
        public static string GetQuerylessBlobFilename(string blobUrl)
        {
            if (string.IsNullOrWhiteSpace(blobUrl))
            {
                return string.Empty;
            }

            if (Uri.TryCreate(blobUrl, UriKind.Absolute, out Uri uri))
            {
                return Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
            }

            string path = blobUrl;
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>Reads an image file's pixel size from its header.</summary>
        public static ImgFileDimensions CaptureImgFileDimensions(string path)
        {
            var dimensions = new ImgFileDimensions();
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    SixLabors.ImageSharp.IImageInfo info = SixLabors.ImageSharp.Image.Identify(path);
                    if (info != null)
                    {
                        dimensions.Width = info.Width;
                        dimensions.Height = info.Height;
                        dimensions.Success = info.Width > 0 && info.Height > 0;
                    }
                }
            }
            catch
            {
                dimensions.Success = false;
            }
            return dimensions;
        }

        /// <summary>True while another process still holds the file (it cannot be opened for writing).</summary>
        public static async Task<bool> IsFileOpenAsync(StorageFile file)
        {
            if (file == null)
            {
                return false;
            }

            try
            {
                using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite, StorageOpenOptions.None))
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070020) || ex.HResult == unchecked((int)0x80070021))
            {
                // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
                return true;
            }
        }

        /// <summary>
        /// The size, { width, height }, that fits the image into the requested box keeping its
        /// aspect ratio; an image already inside the box keeps its size.
        /// </summary>
        public static int[] CalculateSampleSize(long width, long height, long requestedWidth, long requestedHeight)
        {
            if (width <= 0 || height <= 0 || requestedWidth <= 0 || requestedHeight <= 0)
            {
                return new[] { (int)Math.Max(0, width), (int)Math.Max(0, height) };
            }

            double scale = Math.Min(1.0, Math.Min((double)requestedWidth / width, (double)requestedHeight / height));
            return new[]
            {
                Math.Max(1, (int)Math.Round(width * scale)),
                Math.Max(1, (int)Math.Round(height * scale))
            };
        }

        /// <summary>
        /// A Guid whose time part makes successive values sort in creation order: the time is in
        /// the first bytes for string and binary order, and in the last six bytes (the order SQL
        /// Server uses) for <see cref="SequentialGuidType.SequentialAtEnd"/>.
        /// </summary>
        public static Guid GenerateSequentialUuid(SequentialGuidType type)
        {
            byte[] randomBytes = Guid.NewGuid().ToByteArray();
            long timestamp = DateTime.UtcNow.Ticks / 10000L;
            byte[] timestampBytes = BitConverter.GetBytes(timestamp);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(timestampBytes);
            }

            byte[] guidBytes = new byte[16];
            switch (type)
            {
                case SequentialGuidType.SequentialAsString:
                case SequentialGuidType.SequentialAsBinary:
                    Buffer.BlockCopy(timestampBytes, 2, guidBytes, 0, 6);
                    Buffer.BlockCopy(randomBytes, 0, guidBytes, 6, 10);
                    if (type == SequentialGuidType.SequentialAsString && BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(guidBytes, 0, 4);
                        Array.Reverse(guidBytes, 4, 2);
                    }
                    break;
                default:
                    Buffer.BlockCopy(randomBytes, 0, guidBytes, 0, 10);
                    Buffer.BlockCopy(timestampBytes, 2, guidBytes, 10, 6);
                    break;
            }
            return new Guid(guidBytes);
        }

        /// <summary>True when the network reports internet access.</summary>
        public static bool IsConnectedToInternet()
        {
            return App.IsConnectedToInternet();
        }
    }
}
