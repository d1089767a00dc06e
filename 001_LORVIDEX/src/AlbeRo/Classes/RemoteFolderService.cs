using System;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>Whether a folder on another PC could be opened, and where it is.</summary>
    public sealed class RemoteFolderResult
    {
        public bool Success { get; internal set; }
        /// <summary>The folder's path as Windows opened it; null when it could not be opened.</summary>
        public string FolderPath { get; internal set; }
        /// <summary>What to tell the user when it could not be opened.</summary>
        public string UserMessage { get; internal set; }
    }

    /// <summary>Opens a folder on another PC (a share path) within a time limit, so an absent PC cannot hang the page.</summary>
    public static class RemoteFolderService
    {
        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(20);

        /// <summary>Opens the folder; on failure the message says why, followed by <paramref name="whatToDo"/>.</summary>
        public static async Task<RemoteFolderResult> ValidateAsync(string path, string whatToDo)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return new RemoteFolderResult { UserMessage = "No folder was given. " + whatToDo };
            }
            string trimmed = path.Trim();
            try
            {
                StorageFolder folder = await CirrusGuard.RunAsync<StorageFolder>(
                    ct => StorageFolder.GetFolderFromPathAsync(trimmed).AsTask(ct),
                    OpenTimeout, "remote folder open", CancellationToken.None).ConfigureAwait(false);
                if (folder == null)
                {
                    return new RemoteFolderResult { UserMessage = trimmed + " cannot be opened. " + whatToDo };
                }
                return new RemoteFolderResult { Success = true, FolderPath = folder.Path };
            }
            catch (Exception ex)
            {
                string why;
                switch (CirrusIoFailure.Classify(ex))
                {
                    case CirrusIoFailureKind.NotAllowed:
                        why = "Windows does not let DradeZa open " + trimmed + ".";
                        break;
                    case CirrusIoFailureKind.NotAnswering:
                        why = trimmed + " did not answer within " + ((int)OpenTimeout.TotalSeconds).ToString() + " seconds.";
                        break;
                    case CirrusIoFailureKind.Gone:
                        why = "There is no folder at " + trimmed + ".";
                        break;
                    default:
                        why = trimmed + " cannot be reached.";
                        break;
                }
                return new RemoteFolderResult { UserMessage = why + " " + whatToDo };
            }
        }
    }
}
