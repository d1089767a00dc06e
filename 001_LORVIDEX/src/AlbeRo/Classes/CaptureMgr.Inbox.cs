using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The inbox watch: the queries that tell a change in the inbox (and in the working folder), the round an
    /// inbox change starts, the move of one inbox file into the working folder, and the first-seen marks.
    /// </summary>
    public static partial class CaptureMgr
    {
        private const int INBOX_SCAN_READY_POLL_MS = 500;

        /// <summary>Set once every file already in the inbox has been marked as seen.</summary>
        private static volatile bool _inboxScanReady;

        /// <summary>
        /// Arms the inbox query on <see cref="mWatchFolder"/> (a query only reports changes after it has been run once)
        /// and the working-folder query, renewed after <see cref="WorkingWatchRenewAfter"/>; with
        /// <paramref name="startWatching"/> a new query starts a round for what the inbox already holds.
        /// </summary>
        private static async Task ArmWatchQueryAsync(bool startWatching)
        {
            StorageFolder watchFolder = mWatchFolder;
            if (watchFolder == null)
            {
                return;
            }

            StorageFileQueryResult query = newFileQuery;
            bool created = false;
            if (query == null || !string.Equals(query.Folder?.Path, watchFolder.Path, StringComparison.OrdinalIgnoreCase))
            {
                created = true;
                if (query != null)
                {
                    query.ContentsChanged -= WatchFolderContentsChanged;
                }
                query = watchFolder.CreateFileQueryWithOptions(BuildInboxQueryOptions());
                newFileQuery = query;
            }
            RewireInboxWatcher();
            await query.GetFilesAsync(0, 1);
            NoteInboxListed();

            await ArmWorkingWatchAsync();

            if (!_inboxScanReady)
            {
                await StampNewInboxAppearancesAsync();
            }

            // A new query starts a round for what the inbox already holds; after that, changes (the query's event)
            // and the timed sweep start the rounds, so a file a round had to leave is not tried again at once.
            if (startWatching && created)
            {
                StartInboxRoundFromEvent();
            }
        }

        /// <summary>The working-folder query that starts a pass when a file lands there; renewed when it has been armed for long.</summary>
        private static async Task ArmWorkingWatchAsync()
        {
            StorageFolder workingFolder = aWorkingFolder;
            if (workingFolder == null)
            {
                return;
            }

            long armedTicks = Interlocked.Read(ref sWorkingWatchArmedTicks);
            if (workingFileQuery != null && DateTimeOffset.UtcNow.UtcTicks - armedTicks < WorkingWatchRenewAfter.Ticks)
            {
                return;
            }

            DropWorkingWatch();
            StorageFileQueryResult query = workingFolder.CreateFileQueryWithOptions(new QueryOptions { FolderDepth = FolderDepth.Shallow });
            query.ContentsChanged += WorkingFolderContentsChanged;
            workingFileQuery = query;
            await query.GetFilesAsync(0, 1);
            Interlocked.Exchange(ref sWorkingWatchArmedTicks, DateTimeOffset.UtcNow.UtcTicks);
        }

        /// <summary>
        /// Called by the DICOM receiver before it hands a received exam to the working drain: the drain (the working-folder
        /// watch) is armed when it is not, so the exam is taken in as soon as it lands.
        /// </summary>
        internal static void EnsureExamHandlingAssignmentBeforeWorkingDrain()
        {
            if (workingFileQuery == null && aWorkingFolder != null && StorageMgr.CheckIfAuthenticated())
            {
                _ = Task.Run(ArmWorkingWatchAsync);
            }
        }

        /// <summary>An inbox change: one round is scheduled after <see cref="InboxEventCoalesce"/>, so a burst of changes starts one round.</summary>
        private static void StartInboxRoundFromEvent()
        {
            if (Interlocked.CompareExchange(ref sInboxRoundScheduled, 1, 0) != 0)
            {
                return;
            }
            _ = Task.Run(() => RunMoveDicomFilesToWatchFolderScheduledInboxSweep(InboxEventCoalesce));
        }

        /// <summary>Marks every file the inbox holds as seen, then sets <see cref="_inboxScanReady"/>; without an inbox nothing is marked.</summary>
        private static async Task StampNewInboxAppearancesAsync()
        {
            StorageFolder watchFolder = mWatchFolder;
            if (watchFolder == null)
            {
                return;
            }

            try
            {
                IReadOnlyList<StorageFile> files = await watchFolder.CreateFileQueryWithOptions(BuildInboxQueryOptions()).GetFilesAsync();
                foreach (StorageFile file in files)
                {
                    if (!sInboxArrivalMarks.Has(file.Name))
                    {
                        sInboxArrivalMarks.Mark(file.Name);
                    }
                }
                _inboxScanReady = true;
            }
            catch (Exception ex)
            {
                await AppendCapturePipelineDiagnosticAsync("watch-inbox-stamp-failed",
                    $"Marking the files already in the inbox threw; it is tried again. exceptionType={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
            }
        }

        /// <summary>Notes that <paramref name="workingFile"/> came in from the inbox, under its working name and the name it was asked to take.</summary>
        private static void TrackInboxWorkingFile(StorageFile workingFile, string requestedName)
        {
            if (workingFile != null)
            {
                sInboxArrivalMarks.Mark(workingFile.Name);
            }
            if (!string.IsNullOrEmpty(requestedName) && !string.Equals(requestedName, workingFile?.Name, StringComparison.OrdinalIgnoreCase))
            {
                sInboxArrivalMarks.Mark(requestedName);
            }
        }

        /// <summary>
        /// Moves one inbox file into the working folder (HandleFileSystemItemsFoundAsync) and records its outcome once:
        /// the round's count, the retry memory and the round's progress. A throw is written to the diagnostics and the
        /// file is tried again later.
        /// </summary>
        private static async Task<InboxFileOutcome> MoveInboxFileAsync(StorageFile newFile, DateTimeOffset watchFileSeenAtUtc, InboxRoundTally tally)
        {
            string filePath = newFile.Path;
            InboxFileOutcome outcome;
            Exception thrown = null;
            try
            {
                outcome = await HandleFileSystemItemsFoundAsync(newFile, watchFileSeenAtUtc.UtcDateTime, tally).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                thrown = ex;
                outcome = InboxFileOutcome.CopyFailed;
            }

            if (thrown != null)
            {
                await AppendCapturePipelineDiagnosticAsync("watch-move-exception",
                    $"Moving an incoming file threw; it is tried again later and the round goes on. exceptionType={thrown.GetType().Name} hresult=0x{thrown.HResult:X8} message={thrown.Message} file={filePath}");
            }

            if (outcome == InboxFileOutcome.Moved || outcome == InboxFileOutcome.DeleteRetried)
            {
                tally.FilesMoved++;
                tally.MovedCount++;
            }
            RecordInboxOutcome(newFile, filePath, outcome);
            NoteInboxRoundProgress(tally);
            return outcome;
        }
    }
}
