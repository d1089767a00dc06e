using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    /// <summary>Waiting for a file another program is still writing.</summary>
    public static class StorageFileSettleExtensions
    {
        private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// True once the file has a size, the same size and modified time on two reads half a second apart, and is not
        /// held open by its writer; false when that does not happen within <paramref name="timeout"/> or the file is gone.
        /// </summary>
        public static async Task<bool> WaitForWriteCompletionAsync(this StorageFile file, TimeSpan timeout)
        {
            DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
            ulong lastSize = 0;
            DateTimeOffset lastModified = DateTimeOffset.MinValue;
            bool haveLast = false;
            while (true)
            {
                try
                {
                    BasicProperties properties = await file.GetBasicPropertiesAsync();
                    bool steady = haveLast && properties.Size > 0 && properties.Size == lastSize && properties.DateModified == lastModified;
                    if (steady && !await Utils.IsFileOpenAsync(file))
                    {
                        return true;
                    }
                    lastSize = properties.Size;
                    lastModified = properties.DateModified;
                    haveLast = true;
                }
                catch (System.IO.FileNotFoundException)
                {
                    return false;
                }
                catch (Exception)
                {
                    haveLast = false;
                }

                if (DateTimeOffset.UtcNow + Poll > deadline)
                {
                    return false;
                }
                await Task.Delay(Poll).ConfigureAwait(false);
            }
        }
    }
}
