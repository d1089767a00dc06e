using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    // The import of chosen visits through the store folder (ImportVisitsAsync): the visits are read from the index
    // and their files copied from the folder by ImportStudiesAsync.
    public sealed partial class OptosAdvanceConnectorService
    {
        // Visits an import found already in DradeZa, by StudyDbId.
        private readonly HashSet<int> mHeldStudyIds = new HashSet<int>();

        /// <summary>The chosen visits an earlier import found already in DradeZa.</summary>
        private IEnumerable<int> CloudAlreadyHolds(IReadOnlyList<int> studyDbIds)
        {
            lock (mHeldStudyIds)
                return (studyDbIds ?? new int[0]).Where(mHeldStudyIds.Contains).ToList();
        }

        /// <summary>The study UID of a visit, from the index; null when it cannot be read.</summary>
        private static async Task<string> ReadStoreStudyUidAsync(int studyDbId)
        {
            try
            {
                using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader.OpenAsync(OptosAdvanceIndexConnectionSettings.FromApp()).ConfigureAwait(false))
                    return (await reader.ReadVisitFilesAsync(studyDbId).ConfigureAwait(false)).Select(row => row.StudyInstanceUid).FirstOrDefault(uid => !string.IsNullOrEmpty(uid));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the visits' files not yet in DradeZa from the store folder (all of them again when
        /// <paramref name="reimport"/>, the user's "Import again"). Visits found already imported are
        /// remembered.
        /// </summary>
        private async Task<OptosAdvanceImportSummary> ImportNeededFilesAsync(IReadOnlyList<int> studyDbIds, string rootPath, bool fromBackfill,
            IProgress<OptosAdvanceImportOutcome> progress, string storeFolderPath, HashSet<string> copiedKeys = null, bool reimport = false)
        {
            var outcomes = new List<OptosAdvanceImportOutcome>();
            OptosAdvanceImportSummary summary = await ImportStudiesAsync(studyDbIds ?? new int[0], reimport, new ImportWatch(outcomes, progress)).ConfigureAwait(false);
            summary.Requested = studyDbIds == null ? 0 : studyDbIds.Count;
            foreach (OptosAdvanceImportOutcome outcome in outcomes)
            {
                if (outcome.Result == OptosAdvanceImportResult.AlreadyImported)
                {
                    lock (mHeldStudyIds)
                        mHeldStudyIds.Add(outcome.StudyDbId);
                }
            }
            if (!summary.Ok)
                summary.FatalMessage = summary.FailureSentence;
            return summary;
        }

        /// <summary>A copy of the ledger as it stands.</summary>
        private async Task<OptosLocalSeenLedger> LoadLedgerSnapshotAsync()
        {
            await EnsureLedgerLoadedAsync().ConfigureAwait(false);
            string text;
            lock (mLedgerLock)
                text = mLedger == null ? null : mLedger.Serialize();
            OptosLocalSeenLedger copy;
            return text != null && OptosLocalSeenLedger.TryDeserialize(text, out copy) ? copy : new OptosLocalSeenLedger();
        }

        /// <summary>Whether a visit's photos taken from the store and those handed on agree in number.</summary>
        private static bool MatchesCopiedPhotoCount(int taken, int pushed, string storePath, string source)
        {
            return taken == pushed;
        }

        /// <summary>Whether the chosen folder is the store's own Database folder (not a folder above it).</summary>
        private bool MonacoSameFolder()
        {
            string root = Volatile.Read(ref mCurrentStorePath);
            return root != null && StoreLayoutKnownFor(root) && !mGrantAboveStore;
        }

        /// <summary>Hands each outcome on and keeps it for the summary.</summary>
        private sealed class ImportWatch : IProgress<OptosAdvanceImportOutcome>
        {
            private readonly List<OptosAdvanceImportOutcome> mOutcomes;
            private readonly IProgress<OptosAdvanceImportOutcome> mNext;

            internal ImportWatch(List<OptosAdvanceImportOutcome> outcomes, IProgress<OptosAdvanceImportOutcome> next)
            {
                mOutcomes = outcomes;
                mNext = next;
            }

            public void Report(OptosAdvanceImportOutcome value)
            {
                lock (mOutcomes)
                    mOutcomes.Add(value);
                if (mNext != null)
                    mNext.Report(value);
            }
        }
    }

    public sealed partial class OptosAdvanceImportOutcome
    {
        /// <summary>Left out because DradeZa already holds it.</summary>
        public bool Skipped;

        public string StudyInstanceUid;
    }

    public sealed partial class OptosAdvanceImportSummary
    {
        public int Requested;
        public int Reimported;
        public int Cancelled;

        /// <summary>Why the import stopped before the end, when it did.</summary>
        public string FatalMessage;
    }

    /// <summary>The index as an import source: the rows of one visit at a time.</summary>
    internal sealed class OptosAdvanceLocalIndexConnector : IDisposable
    {
        private readonly OptosAdvanceIndexReader mReader;

        private OptosAdvanceLocalIndexConnector(OptosAdvanceIndexReader reader)
        {
            mReader = reader;
        }

        internal static async Task<OptosAdvanceLocalIndexConnector> OpenSourceAsync()
        {
            return new OptosAdvanceLocalIndexConnector(await OptosAdvanceIndexReader.OpenAsync(OptosAdvanceIndexConnectionSettings.FromApp()).ConfigureAwait(false));
        }

        internal Task<List<OptosAdvanceIndexRow>> ReadStudyAsync(int studyDbId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return mReader.ReadVisitFilesAsync(studyDbId);
        }

        public void Dispose()
        {
            mReader.Dispose();
        }
    }

    /// <summary>The store an import copies from: a folder this PC reads, or (when it cannot) nothing to copy from.</summary>
    internal sealed class IndexImportSource
    {
        private IndexImportSource(string storePath, bool isFolder)
        {
            FolderRootPath = storePath;
            StoreDatabasePath = storePath;
            IsFolder = isFolder;
        }

        internal string FolderRootPath { get; private set; }

        internal string StoreDatabasePath { get; private set; }

        internal bool IsFolder { get; private set; }

        /// <summary>The store at the path: a folder when this PC can list it.</summary>
        internal static IndexImportSource Touch(string storePath)
        {
            bool isFolder = false;
            try
            {
                isFolder = !string.IsNullOrWhiteSpace(storePath) && System.IO.Directory.Exists(storePath);
            }
            catch
            {
            }
            return new IndexImportSource(storePath, isFolder);
        }

        /// <summary>
        /// Without a readable folder the visits' photos cannot be copied: each visit is read from the index and reported
        /// as not on this PC (a visit without photos as skipped).
        /// </summary>
        internal async Task<OptosAdvanceImportSummary> ImportBySourceIdAsync(IReadOnlyList<int> studyDbIds,
            Func<int, CancellationToken, Task<List<OptosAdvanceIndexRow>>> readStudy, Func<int, int, (int, bool)> countCopied,
            IProgress<OptosAdvanceImportOutcome> progress, CancellationToken ct)
        {
            var summary = new OptosAdvanceImportSummary { Requested = studyDbIds == null ? 0 : studyDbIds.Count };
            foreach (int id in studyDbIds ?? new int[0])
            {
                if (ct.IsCancellationRequested)
                {
                    summary.Cancelled++;
                    continue;
                }
                var outcome = new OptosAdvanceImportOutcome { StudyDbId = id };
                try
                {
                    List<OptosAdvanceIndexRow> rows = await readStudy(id, ct).ConfigureAwait(false);
                    outcome.Photos = rows.Count(row => row != null && !row.IsCompanion);
                    outcome.StudyInstanceUid = rows.Select(row => row.StudyInstanceUid).FirstOrDefault();
                    (int taken, bool matches) = countCopied(outcome.Photos, 0);
                    outcome.Result = taken == 0 ? OptosAdvanceImportResult.Skipped : OptosAdvanceImportResult.NotOnThisPc;
                    outcome.Detail = taken == 0 ? "no photos in this visit" : "the OptosAdvance folder (" + (StoreDatabasePath ?? "not chosen") + ") can't be read from this PC";
                    if (outcome.Result == OptosAdvanceImportResult.Skipped)
                        summary.Skipped++;
                    else
                        summary.NotOnThisPc++;
                }
                catch (Exception ex)
                {
                    outcome.Result = OptosAdvanceImportResult.Failed;
                    outcome.Detail = "import failed (" + ex.GetType().Name + ")";
                    summary.Failed++;
                }
                if (progress != null)
                    progress.Report(outcome);
            }
            summary.Ok = true;
            return summary;
        }
    }
}
