/*
 * Computes a SHA-256 hex digest of a named picture in the pass's image folder, reusing a
 * per-instance cache keyed by file name and checked against size and modification time. Each
 * folder call is wrapped by GuardAsync with PictureReadTimeout and the pass token. Most failures
 * return null, while folder timeouts and cancellation of the pass propagate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        private async Task<string> GetPictureShaAsync(CellChekPassContext pass, string fileName)
        {
            try
            {
                if (pass == null || pass.ImageFolder == null || string.IsNullOrWhiteSpace(fileName)) return null;
                // Interlocked makes the 64-bit tick write atomic.
                Interlocked.Exchange(ref this.mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                var item = await GuardAsync(pass.ImageFolder.TryGetItemAsync(fileName), PictureReadTimeout, pass.Ct, "picture lookup").ConfigureAwait(false);
                var file = item as StorageFile;
                if (file == null) return null;
                BasicProperties before = await GuardAsync(file.GetBasicPropertiesAsync(), PictureReadTimeout, pass.Ct, "picture stat").ConfigureAwait(false);
                // Empty files and files over 32 MiB (33554432 bytes) are skipped, so no more than
                // 32 MiB is buffered.
                if (before.Size == 0 || before.Size > 33554432UL) return null;
                lock (this.mPictureShaLock)
                {
                    // A cache hit needs both size and modified time to match, so a rewrite that
                    // changes either forces a fresh hash.
                    if (this.mPictureShas.TryGetValue(fileName, out var cached) && cached.Size == before.Size && cached.Modified == before.DateModified)
                        return cached.Sha;
                }
                IBuffer buffer = await GuardAsync(FileIO.ReadBufferAsync(file), PictureReadTimeout, pass.Ct, "picture read").ConfigureAwait(false);
                CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
                // Reading the properties again after the read detects a file that changed
                // mid-read; a mismatch in length, size or timestamp returns null and caches
                // nothing.
                BasicProperties after = await GuardAsync(file.GetBasicPropertiesAsync(), PictureReadTimeout, pass.Ct, "picture stat").ConfigureAwait(false);
                if (bytes == null || bytes.Length != (long)before.Size || after.Size != before.Size || after.DateModified != before.DateModified) return null;
                string sha = Sha256Hex(bytes);
                lock (this.mPictureShaLock)
                {
                    this.mPictureShas[fileName] = new PictureSha { Size = before.Size, Modified = before.DateModified, Sha = sha };
                }
                return sha;
            }
            catch (OperationCanceledException)
            {
                // Cancellation not requested through pass.Ct is treated as a failed read and
                // returns null.
                if (pass != null && pass.Ct.IsCancellationRequested) throw;
                return null;
            }
            catch (CellChekFolderTimeoutException)
            {
                // Folder timeouts are rethrown rather than turned into null by the catch-all
                // below.
                throw;
            }
            catch
            {
                return null;
            }
        }
    }
}
