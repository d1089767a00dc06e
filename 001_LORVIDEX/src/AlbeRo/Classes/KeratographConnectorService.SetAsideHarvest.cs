/*
 * Restores stored Keratograph map sets and tracks which exam rows have already been seen.
 * HarvestSetAsideAsync groups a folder's files by base name and handles each meta, PNG and XML
 * triple in one of three ways. A readable, unexpired triple is loaded into mMaps, an expired one
 * is deleted, and an incomplete or unreadable one is moved to a "set-aside" subfolder; a summary
 * stage is then recorded. PersistKnownKeysAsync compares the Keratograph exam keys seen now
 * against a list held in local storage. It queues keys that appear later and are not yet ledgered
 * into mArrivals and mLedger, then rewrites the list by writing a temporary file and renaming it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System.Threading;
using LORVIDEX.Core.Oculus;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        private async Task HarvestSetAsideAsync()
        {
            // A null folder means there is nothing to harvest, so the method returns without
            // recording a stage.
            StorageFolder lRoot = await StoredMapsFolderAsync(false).ConfigureAwait(false);
            if (lRoot == null)
            {
                return;
            }
            IReadOnlyList<StorageFile> lFiles = await lRoot.GetFilesAsync();
            # region pairing

            // Files are grouped by name without extension, ignoring case, so "abc.meta", "ABC.png"
            // and "abc.xml" form one set whose key is "abc".
            IEnumerable<IGrouping<string, StorageFile>> lGroups = lFiles
                .GroupBy(
                    file => Path.GetFileNameWithoutExtension(file.Name),
                    StringComparer.OrdinalIgnoreCase);
            DateTimeOffset lWhen = DateTimeOffset.UtcNow;
            long lNowTicks = lWhen.UtcDateTime.Ticks;
            int lLoaded = 0;
            int lRemoved = 0;
            int lSetAside = 0;
            foreach (IGrouping<string, StorageFile> lGroup in lGroups)
            {
                // Once mMaps holds 500 entries, the remaining groups are left on disk as they are:
                // they are neither deleted nor moved, and are seen again on the next harvest.
                if (mMaps.Count >= 500)
                {
                    break;
                }
                // If one group has two files with the same extension, only the first is read, but
                // every file in the group is deleted or moved with it.
                StorageFile lMetaFile = lGroup.FirstOrDefault(
                    file => string.Equals(file.FileType, ".meta", StringComparison.OrdinalIgnoreCase));
                StorageFile lPngFile = lGroup.FirstOrDefault(
                    file => string.Equals(file.FileType, PictureStageSuffix, StringComparison.OrdinalIgnoreCase));
                StorageFile lXmlFile = lGroup.FirstOrDefault(
                    file => string.Equals(file.FileType, ".xml", StringComparison.OrdinalIgnoreCase));

                PendingMap lPending = null;
                // The outcome starts as "bad", so any set that is neither loaded, expired nor
                // failed is set aside. That covers a missing file, a malformed meta line, an
                // unreadable export and a key mismatch.
                string lOutcome = "bad";
                try
                {
                    if (lMetaFile != null && lPngFile != null && lXmlFile != null)
                    {
                        string[] lParts = (await FileIO.ReadTextAsync(lMetaFile)).Split('|');
                        long lFirstSeen = 0;
                        long lWrite = 0;
                        // The meta text is pipe-separated: field 0 must be "v1", field 1 holds the
                        // first-seen ticks and field 3 the write ticks. Fields 2 and 4 are "1"
                        // flags, field 5 is the source file and field 6 is the map name, so at
                        // least seven fields are needed.
                        bool lShape = lParts.Length >= 7 && lParts[0] == "v1"
                            && long.TryParse(lParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out lFirstSeen)
                            && long.TryParse(lParts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out lWrite);
                        // Only a well-formed set can be judged expired. A first-seen time later
                        // than now gives a negative age, so that set counts as fresh.
                        if (lShape && lNowTicks - lFirstSeen < StoredMapKeep.Ticks)
                        {
                            byte[] lSidecar = await ReadWholeFileAsync(lXmlFile);
                            byte[] lPng = await ReadWholeFileAsync(lPngFile);
                            string lMapName = lParts[6];
                            // The reader receives the PNG bytes only when it asks for the name
                            // stored in field 6; any other name gets null.
                            KeratographExportRead lRead = KeratographExports.Read(
                                lSidecar,
                                name => string.Equals(name, lMapName, StringComparison.OrdinalIgnoreCase) ? lPng : null);
                            if (lRead.IsRead)
                            {
                                string lPngSha = Sha256Hex(lRead.Package.MapPng);
                                string lKey = MapKeyOf(lRead.Package, lPngSha);
                                // The key rebuilt from the package and its PNG hash must equal the
                                // file base name. A set that was renamed or whose content changed
                                // is therefore set aside instead of loaded under the wrong key.
                                if (string.Equals(lKey, lGroup.Key, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A write tick value of zero or less is stored as a null local
                                    // write time.
                                    lPending = new PendingMap
                                    {
                                        Key = lKey,
                                        Package = lRead.Package,
                                        Xml = lSidecar,
                                        MapSha = lPngSha,
                                        SourceFile = lParts[5],
                                        Flat = lParts[4] == "1",
                                        FirstSeenUtcTicks = lFirstSeen,
                                        WrittenLocal = lWrite > 0 ? new DateTime(lWrite) : null,
                                        InBaseline = lParts[2] == "1",
                                        Stored = true,
                                    };
                                }
                            }
                        }
                        else if (lShape)
                        {
                            lOutcome = "expired";
                        }
                    }
                }
                // a stored map that fails to read back is kept and retried next time
                catch (Exception)
                {
                    // Clearing the map here stops a half-checked set from being loaded after an
                    // exception.
                    lPending = null;
                    lOutcome = "keep";
                }
                if (lPending != null)
                {
                    // The indexer replaces any entry with the same key instead of throwing.
                    mMaps[lPending.Key] = lPending;
                    lLoaded++;
                }
                else if (lOutcome != "keep")
                {
                    if (lOutcome == "expired")
                    {
                        // past the keep period — drop it
                        foreach (StorageFile lFile in lGroup)
                        {
                            try
                            {
                                // Each delete failure is ignored, so the set is counted as removed
                                // even if some of its files remain.
                                await lFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        lRemoved++;
                    }
                    else
                    {
                        // incomplete or unreadable sets go to the set-aside folder
                        try
                        {
                            // If a move fails partway through, the count is not raised, and the
                            // unmoved files stay in the root folder to be examined on the next
                            // harvest.
                            StorageFolder lSetAsideFolder = await lRoot.CreateFolderAsync("set-aside", CreationCollisionOption.OpenIfExists);
                            foreach (StorageFile lFile in lGroup)
                            {
                                // ReplaceExisting overwrites an older set-aside copy that has the
                                // same file name.
                                await lFile.MoveAsync(lSetAsideFolder, lFile.Name, NameCollisionOption.ReplaceExisting);
                            }
                            lSetAside++;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            # endregion

            // A stage is recorded only when at least one set was loaded, removed or set aside.
            if (lLoaded > 0 || lRemoved > 0 || lSetAside > 0)
            {
                await RecordStageAsync(
                    "keratograph-export-store-loaded",
                    "Keratograph maps waiting from before: loaded=" + lLoaded.ToString(CultureInfo.InvariantCulture)
                    + " removed=" + lRemoved.ToString(CultureInfo.InvariantCulture)
                    + " setAside=" + lSetAside.ToString(CultureInfo.InvariantCulture))
                    .ConfigureAwait(false);
            }
        }

        /// <summary>Keeps the list of Keratograph exam row keys already seen for a
        /// database. The list is read from local storage the first time, or when the
        /// database path changes. Keys not in the list are new arrivals: those not
        /// already in the ledger are remembered there and queued. The list is
        /// rewritten when the set changes, at most once per persist interval unless
        /// new keys appeared.</summary>
        private async Task PersistKnownKeysAsync(string databasePath, IReadOnlyList<KeratographExam> exams)
        {
            try
            {
                if (!mKnownLoaded || !string.Equals(mKnownDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is set before the file is read. If reading throws, mKnownKeys stays
                    // null and the next call treats its scan as the first one, without reading the
                    // file again.
                    mKnownLoaded = true;
                    mKnownDatabasePath = databasePath;
                    mKnownKeys = null;
                    // The list file's name combines KnownFilePrefix with mStateScope. When the
                    // file is missing, the keys stay null.
                    if (await ApplicationData.Current.LocalFolder.TryGetItemAsync(KnownFilePrefix + mStateScope + ".txt") is StorageFile lFile)
                    {
                        string lText = await FileIO.ReadTextAsync(lFile);
                        mKnownKeys = KeratographArrivals.TryParse(lText, databasePath);
                    }
                }
                // Only exams flagged as Keratograph are counted, and the comparison is ordinal, so
                // keys that differ only in case are kept apart.
                HashSet<string> lFound = new HashSet<string>(exams.Where(
                        exam => exam.IsKeratograph).Select(KeratographTransferItem.KeyOf),
                    StringComparer.Ordinal);
                // This is captured before mKnownKeys is replaced, because it later decides whether
                // a rewrite is forced.
                bool lFirst = mKnownKeys == null;
                List<string> lLate = KeratographArrivals.NewKeys(mKnownKeys, lFound);
                DateTimeOffset lWhen = DateTimeOffset.UtcNow;
                long lNowTicks = lWhen.UtcDateTime.Ticks;
                int lAdded = 0;
                // keys already in the ledger are skipped
                foreach (string lKey in lLate)
                {
                    if (IsLedgered(lKey))
                    {
                        continue;
                    }
                    // A key is queued and counted only when Remember reports that it was added to
                    // the ledger.
                    if (KeratographArrivals.Remember(mLedger, lKey, lNowTicks))
                    {
                        mArrivals.Add(lKey);
                        lAdded++;
                    }
                }
                if (lAdded > 0)
                {
                    // If PersistLedgerAsync throws, the dirty flag stays true and control passes
                    // to the catch below.
                    mLedgerDirty = true;
                    await PersistLedgerAsync().ConfigureAwait(false);
                    mLedgerDirty = false;
                    await RecordThrottledStageAsync(
                        "keratograph-exam-arrived",
                        "Exam rows appeared in the Keratograph's database after it was first read; they are sent whatever their exam time. count="
                        + lAdded.ToString(CultureInfo.InvariantCulture))
                        .ConfigureAwait(false);
                }
                // The in-memory set is replaced even when the file is not rewritten, so the next
                // comparison uses the latest scan.
                bool lChanged = lFirst || !lFound.SetEquals(mKnownKeys);
                mKnownKeys = lFound;
                // A rewrite is skipped when nothing changed. It is also deferred when the set
                // changed without new arrivals, for example after a row was deleted, and the last
                // write is newer than KnownPersistEvery. New arrivals or a first scan always force
                // a write.
                if (!lChanged
                    || (!lFirst && lLate.Count == 0
                        && lNowTicks - mKnownPersistedUtcTicks < KnownPersistEvery.Ticks))
                {
                    return;
                }
                // The list is written to a .tmp file and then renamed over the .txt file, so an
                // interrupted write leaves the previous list in place.
                StorageFile lOut = await ApplicationData.Current.LocalFolder.CreateFileAsync(
                    KnownFilePrefix + mStateScope + ".tmp", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(
                    lOut, KeratographArrivals.Serialize(databasePath, lFound));
                await lOut.RenameAsync(
                    KnownFilePrefix + mStateScope + ".txt",
                    NameCollisionOption.ReplaceExisting);
                // The persist time advances only after the rename succeeds, so a failed write is
                // retried on the next changed call.
                mKnownPersistedUtcTicks = lNowTicks;
            }
            catch (Exception lException)
            {
                // failure to remember is not failure to look: the window
                // rule still applies this time
                await RecordThrottledStageAsync(
                    "keratograph-known-keys-failed",
                    "The list of exam rows already seen could not be kept; late rows rely on the window this time. exceptionType="
                    + lException.GetType().Name)
                    .ConfigureAwait(false);
            }
        }
    }
}
