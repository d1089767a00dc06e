using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What the working pass asks of the settings side: hand a connector's file back to its intake, clear an unsent mark.</summary>
    public static partial class ConfigService
    {
        /// <summary>
        /// A working file a connector handed off (ConnectorHandoffRegistry holds its extracted data) that is still in the
        /// working folder after its pass: it is taken in with the data its connector gave. False when it is no connector's
        /// file, is gone, or its data was already taken.
        /// </summary>
        public static async Task<bool> TryDispatchFileToConnectorAsync(StorageFile workingFile)
        {
            if (workingFile == null || !File.Exists(workingFile.Path))
            {
                return false;
            }

            string key = WorkingFileKey.Of(workingFile.Name);
            if (!ConnectorHandoffRegistry.Has(key))
            {
                return false;
            }

            Dictionary<string, string> extracted = ConnectorHandoffRegistry.TryTake(key);
            if (extracted == null)
            {
                return false;
            }

            await CaptureMgr.HandleNewImgFileAsync(workingFile, new Dictionary<int, Dictionary<string, string>> { { 1, extracted } });
            return true;
        }

        /// <summary>Forgets the resend count kept for an unsent working image (its retry key).</summary>
        public static Task<bool> TryClearUnsentRetryMarkAsync(string retryKey)
        {
            CaptureMgr.ForgetUnsentRetryMark(retryKey);
            return Task.FromResult(!string.IsNullOrWhiteSpace(retryKey));
        }
    }
}
