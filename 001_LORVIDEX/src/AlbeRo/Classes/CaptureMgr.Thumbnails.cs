/*
 * Makes PNG thumbnails and uniform crops with the Windows imaging codecs, and removes an inbox
 * file once its working-folder copy is proven. CreateThumbnailFileAsync reads a width stretch from
 * the original file and uses it to choose between a shaped two-stage resize and a plain rescale.
 * DeleteCopiedInboxFileAsync re-reads the file's stamp before deleting it. It uses the shared
 * sInboxCopyLedger to record a pending delete for retry, or to forget the entry once the path is
 * settled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Ingest;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        private static async Task CreateShapedThumbnailAsync(StorageFile sourceFile, StorageFile thumbnailFile, double widthStretch)
        {
            using var sourceStream = await sourceFile.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(sourceStream);
            // The decoder scales the full image to the shaped size first, so the encoder below
            // only has to shrink the already reshaped pixels down to thumbnail size.
            ShapedThumbnail.ShapedSize((int)decoder.PixelWidth, (int)decoder.PixelHeight, widthStretch,
                out int shapedWidth, out int shapedHeight);
            var transform = new BitmapTransform()
            {
                ScaledWidth = (uint)shapedWidth,
                ScaledHeight = (uint)shapedHeight,
                InterpolationMode = BitmapInterpolationMode.Linear
            };
            // EXIF orientation and color management are both ignored, so the pixels keep their
            // stored orientation and raw color values.
            using var pixels = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

            ShapedThumbnail.ThumbnailSize(shapedWidth, shapedHeight, out var thumbWidth, out var thumbHeight);
            using var thumbnailStream = await thumbnailFile.OpenAsync(FileAccessMode.ReadWrite);
            // Truncating to zero stops trailing bytes from a longer earlier thumbnail from staying
            // after the new, shorter PNG.
            thumbnailStream.Size = 0;
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, thumbnailStream);
            encoder.SetSoftwareBitmap(pixels);
            encoder.BitmapTransform.ScaledWidth = (uint)thumbWidth;
            encoder.BitmapTransform.ScaledHeight = (uint)thumbHeight;
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            await encoder.FlushAsync();
        }

        /// <summary>
        /// The crop offsets must leave a positive size. For example, a 1000x800 image with
        /// pixelsToCropX 50 and pixelsToCropY 40 keeps a 900x720 region starting at (50,40).
        /// </summary>
        private static async Task CropImageByPixelsAsync(StorageFile fullSizeImageFile, int croppedWidth, int pixelsToCropX, int croppedHeight, int pixelsToCropY)
        {
            using var stream = await fullSizeImageFile.OpenAsync(FileAccessMode.ReadWrite);

            // Create a decoder from the stream.  With the decoder, we can get  
            // the properties of the image. 
            var decoder = await BitmapDecoder.CreateAsync(stream);

            // The pixels of the original image.
            var softwareBmp = await decoder.GetSoftwareBitmapAsync();

            // The dimensions to crop the image to - uniformly on all sides
            croppedWidth = softwareBmp.PixelWidth - (pixelsToCropX * 2);
            // The croppedWidth and croppedHeight arguments are overwritten here, so whatever the
            // caller passes for them has no effect.
            croppedHeight = softwareBmp.PixelHeight - (pixelsToCropY * 2);

            // Transcoding into the same stream it was decoded from means the cropped result
            // replaces the full-size file.
            var encoder = await BitmapEncoder.CreateForTranscodingAsync(stream, decoder);

            // Hand the pixels to the encoder
            encoder.SetSoftwareBitmap(softwareBmp);

            // Update new image dimensions via BitmapTransform
            encoder.BitmapTransform.Bounds = new BitmapBounds()
            {
                X = (uint)pixelsToCropX,
                Y = (uint)pixelsToCropY,
                Height = (uint)croppedHeight,
                Width = (uint)croppedWidth
            };
            await encoder.FlushAsync();

            decoder = null;
            softwareBmp = null;
        }

        private static async Task CreateThumbnailFileAsync(StorageFile originalFile, StorageFile fullSizeImageFile, StorageFile thumbnailFile)
        {
            var thumbWidth = 160;
            var thumbHeight = 160;

            var widthStretch = await ReadThumbnailWidthStretchAsync(originalFile);
            // A stretch of exactly 1 means no reshaping, so the image is just rescaled with a
            // fixed 160 by 160 target.
            if (widthStretch != 1)
            {
                await CreateShapedThumbnailAsync(fullSizeImageFile, thumbnailFile, widthStretch);
            }
            else
            {
                await RescaleImage(fullSizeImageFile, thumbnailFile, thumbWidth, thumbHeight);
            }
        }

        private static async Task<InboxFileOutcome> DeleteCopiedInboxFileAsync(StorageFile newFile, InboxSourceStamp provenStamp, string workingName, bool deleteRetry)
        {
            var stampRead = await ReadInboxStampAsync(newFile).ConfigureAwait(false);
            // When the file has already vanished, the stamp checks are skipped and the delete
            // below is still attempted.
            if (!stampRead.Gone)
            {
                // If the stamp cannot be read, the delete is not risked, and the path is recorded
                // so that only the delete is retried later.
                if (!stampRead.Stamp.HasValue)
                {
                    sInboxCopyLedger.RecordCopiedNotDeleted(newFile.Path, provenStamp, workingName, DateTimeOffset.UtcNow);
                    return InboxFileOutcome.DeleteFailed;
                }

                var currentStamp = stampRead.Stamp.Value;
                // A different stamp means a new capture now has this name, so it is dropped from
                // the ledger and left for a later copy round.
                if (!currentStamp.Equals(provenStamp))
                {
                    sInboxCopyLedger.Forget(newFile.Path);
                    await AppendCapturePipelineDiagnosticAsync("watch-source-changed-before-delete",
                        string.Format("{0} changed after its copy was proven (copied as {1}: [{2}], now [{3}]): a new capture under the same name. It is kept and copied by a later round.",
                            newFile.Name, workingName, provenStamp, stampRead.Stamp.Value));
                    return SourceChangedOutcome(newFile);
                }
            }

            try
            {
                await newFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception ex)
            {
                // A missing file, or one of the two listed HResult values, counts as already
                // deleted and goes on to the success path.
                bool alreadyGone = ex is FileNotFoundException
                    || ex.HResult == unchecked((int)0x80070002)
                    || ex.HResult == unchecked((int)0x80070003);
                if (!alreadyGone)
                {
                    sInboxCopyLedger.RecordCopiedNotDeleted(newFile.Path, provenStamp, workingName, DateTimeOffset.UtcNow);
                    await AppendCapturePipelineDiagnosticAsync("watch-delete-failed",
                        string.Format("Failed deleting incoming file after a proven working-folder copy; only the delete is retried later. exceptionType={0} hresult=0x{1:X8} message={2} {3}",
                            ex.GetType().Name, ex.HResult, ex.Message, await BuildStorageFileDiagnosticAsync("incoming", newFile)));
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message, "Failed to delete file from watch folder");
                    App.LogSlack("Failed to delete file from watch folder: " + newFile.Name, "File System Error", null, null);
                    return InboxFileOutcome.DeleteFailed;
                }
            }

            sInboxCopyLedger.Forget(newFile.Path);
            NoteProductiveIngest();
            // deleteRetry tells a delayed retry of the delete apart from a first-time move in the
            // result the caller gets back.
            return deleteRetry ? InboxFileOutcome.DeleteRetried : InboxFileOutcome.Moved;
        }
    }
}
