/*
 * Builds a read-only preview of the configured Optos local store, throttles how often outcome and
 * upload-size state is written to disk, and validates a Secondary image file before it is handed
 * on as a snapshot. The preview uses the running connector's live database adapter if there is
 * one, and otherwise inspects the .mdb files in the store's Database folder directly. The two
 * persist methods share the same time gating: a next-attempt tick pushed forward after a failure,
 * and a version or dirty flag that skips writes when nothing has changed. The Secondary read
 * decodes a copy of the bytes as a JPEG, checks the file against the earlier observation, and
 * hashes the same bytes it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.OptosLocal;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Returns null when no store is configured, the Database folder is missing, or any step
        /// throws, so callers treat null as "no preview" and never see the exception.
        /// </summary>
        public static async Task<StorePreview> TryGetStorePreviewAsync()
        {
            try
            {
                StorageFolder root = await Task.Run(() => ConfigService.GetOptosLocalStoreFolder()).ConfigureAwait(false);

                if (root == null || string.IsNullOrWhiteSpace(root.Path))
                {
                    return null;
                }

                string rootPath = root.Path;
                OptosLocalConnectorService connector = Instance;
                // The adapter is only used while the connector is running. Volatile.Read takes a
                // fresh read of the field rather than a cached value.
                VantageDatabaseAdapter live = connector.IsRunning ? Volatile.Read(ref connector.mDatabaseAdapter) : null;

                if (live != null)
                {
                    return await Task.Run(() => new StorePreview
                    {
                        RootPath = rootPath,
                        SchemaStatus = live.Capabilities.Detail ?? string.Empty
                    }).ConfigureAwait(false);
                }

                IStorageItem databaseItem = await root.TryGetItemAsync("Database");

                if (!(databaseItem is StorageFolder databaseFolder))
                {
                    return null;
                }

                IReadOnlyList<StorageFile> databaseFiles = await databaseFolder.GetFilesAsync();
                // Only .mdb files are kept, with the extension matched case-insensitively. They
                // are ordered by name so the inspector sees the same order on every call.
                List<StorageFile> databases = databaseFiles.Where(item => string.Equals(item.FileType, ".mdb",
                    StringComparison.OrdinalIgnoreCase)).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();

                return await Task.Run(() => new StorePreview
                {
                    RootPath = rootPath,
                    SchemaStatus = DatabaseSchemaInspector.Inspect(databases)?.Status ?? string.Empty
                }).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Nothing is written until the outcomes are both loaded and dirty. Writing before the load
        /// finishes would replace the stored outcomes with partial state.
        /// </summary>
        private async Task PersistOutcomesIfDueAsync()
        {
            if (!mOutcomesDirty || !mOutcomesLoaded)
            {
                return;
            }

            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

            // Two gates apply. The first is a back-off deadline that is only set after a failure.
            // The second is a minimum gap since the last success: with a 30 s interval and a
            // success at T, a call at T+10 s returns without writing.
            if (now < mNextOutcomesPersistAttemptUtcTicks
                || now - mLastOutcomesPersistUtcTicks < OutcomesPersistInterval.Ticks)
            {
                return;
            }

            try
            {
                await RestoreOutcomesAsync();
                // Only a successful call moves the last-persist time. A failure instead sets the
                // back-off below, so the next try waits one full interval.
                mLastOutcomesPersistUtcTicks = now;
            }
            catch (Exception exception)
            {
                mNextOutcomesPersistAttemptUtcTicks = now + OutcomesPersistInterval.Ticks;
                await RecordStageAsync("optos-local-outcomes-io-failed", "write " + exception.GetType().Name);
            }
        }

        private async Task PersistUploadSizesIfDueAsync()
        {
            await EnsureUploadSizesLoadedAsync();

            // Version equality means nothing has changed since the last successful save, so there
            // is nothing to write.
            if (!mUploadSizesLoaded || mUploadSizes.Version == mUploadSizesSavedVersion)
            {
                return;
            }

            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (now < mNextUploadSizesPersistUtcTicks)
            {
                return;
            }
            // The next allowed time is set before the write, so a successful save also blocks
            // further saves for one interval.
            mNextUploadSizesPersistUtcTicks = now + UploadSizesPersistInterval.Ticks;

            long cachedVersion;
            // Serialize reports the version the text was taken from. If entries change after this
            // point, the live version moves ahead of the saved one, and those changes are written
            // on a later call.
            string serialized = mUploadSizes.Serialize(out cachedVersion);

            try
            {
                // The data is written to a temporary file and then renamed over the real one. A
                // failed write therefore leaves the previous file in place rather than a truncated
                // one.
                StorageFile temporaryFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(UploadSizesTempFileName, CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(temporaryFile, serialized);
                await temporaryFile.RenameAsync(UploadSizesFileName, NameCollisionOption.ReplaceExisting);
                mUploadSizesSavedVersion = cachedVersion;
            }
            catch (Exception exception)
            {
                mNextUploadSizesPersistUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + OutcomesPersistInterval.Ticks;
                await RecordStageAsync("optos-local-upload-sizes-write-failed",
                    "The upload sizes file could not be written; it is tried again at the next save. exceptionType=" + exception.GetType().Name +
                    " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            }
        }

        private async Task<ValidatedSecondarySnapshot> ReadValidatedSecondaryAsync(StorageFile file, OptosLocalFileObservation observation)
        {
            IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
            try
            {
                // The single buffered read below takes a uint length, so larger files are rejected
                // here.
                if (stream.Size > uint.MaxValue)
                {
                    throw new IOException("Secondary payload exceeds the supported snapshot size.");
                }

                uint expectedSize = (uint)stream.Size;
                IBuffer buffer = await stream.ReadAsync(new Windows.Storage.Streams.Buffer(expectedSize), expectedSize, InputStreamOptions.None);

                // A short read means the file is incomplete or still being written.
                if (buffer.Length != stream.Size)
                {
                    throw new IOException("Secondary payload could not be read completely.");
                }

                byte[] payload;
                CryptographicBuffer.CopyToByteArray(buffer, out payload);

                // The return value shows whether the payload bytes were changed. Only in that case
                // is a new buffer built from the array, so the decode, the hash and the returned
                // payload all use the same bytes.
                bool headerRestored = OptosSecondaryHeader.TryRestoreJfifMarker(payload);
                IBuffer validationBuffer = headerRestored ? CryptographicBuffer.CreateFromByteArray(payload) : buffer;

                using (InMemoryRandomAccessStream snapshotStream = new InMemoryRandomAccessStream())
                {
                    await snapshotStream.WriteAsync(validationBuffer);
                    snapshotStream.Seek(0);

                    BitmapDecoder decoder = await BitmapDecoder.CreateAsync(snapshotStream);
                    if (decoder.DecoderInformation.CodecId != BitmapDecoder.JpegDecoderId)
                    {
                        throw new InvalidDataException("Secondary payload is not a JPEG image.");
                    }

                    // Decoding at one-eighth size proves the JPEG decodes without paying for full
                    // resolution. For example, 4000×3000 becomes 500×375, and a 5×5 image would
                    // give 0, so Math.Max keeps it at 1.
                    BitmapTransform transform = new BitmapTransform
                    {
                        ScaledWidth = Math.Max(1u, decoder.PixelWidth / 8u),
                        ScaledHeight = Math.Max(1u, decoder.PixelHeight / 8u),
                        InterpolationMode = BitmapInterpolationMode.NearestNeighbor
                    };

                    PixelDataProvider decodedPixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
                    byte[] pixelBytes = decodedPixels.DetachPixelData();

                    if (pixelBytes == null || pixelBytes.Length == 0)
                    {
                        throw new InvalidDataException("JPEG decode produced no pixels.");
                    }
                }

                BasicProperties properties = await file.GetBasicPropertiesAsync();
                // The file's size and modified time must still match the observation taken
                // earlier. Otherwise the bytes just read may not be the settled file.
                if (OptosLocalConnectorService.CheckedSize(properties.Size) != observation.SizeBytes ||
                    properties.DateModified.UtcDateTime.Ticks != observation.LastWriteUtcTicks)
                {
                    throw new IOException("The Secondary file changed during its final settle gate.");
                }

                HashAlgorithmProvider hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);
                // The hash is lowercase hex SHA-256 of the validated bytes, including any restored
                // header.
                string sha256 = CryptographicBuffer.EncodeToHexString(hashProvider.HashData(validationBuffer)).ToLowerInvariant();
                if (headerRestored)
                {
                    await RecordStageAsync("optos-local-header-restored", "file=" + file.Name + " the first four bytes were not a JPEG marker; FF D8 FF E0 restored in the app's copy");
                    App.LogTelemetry("OptosLocalHeaderRestored", null,
                        new System.Collections.Generic.Dictionary<string, string> { { "file", file.Name } },
                        new System.Collections.Generic.Dictionary<string, double>());
                }
                return new ValidatedSecondarySnapshot(payload, sha256);
            }
            finally
            {
                // Disposing in finally releases the file handle on every path, including each of
                // the throws above.
                stream.Dispose();
            }
        }
    }
}
