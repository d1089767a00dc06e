using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosLocal;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Persists the ledger as a candidate-file replacement: the serialized ledger goes to
        /// a temp file, is read back and accepted only when it deserializes, and only then
        /// replaces the ledger file. The printout-source notes and, when dirty, the file-size
        /// notes are written the same way afterwards.
        /// </summary>
        private async Task PersistLedgerAsync()
        {
            string scope = mStateScope;
            StorageFolder local = ApplicationData.Current.LocalFolder;
            StorageFile candidate = await local.CreateFileAsync(
                LedgerFilePrefix + scope + ".tmp",
                CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, mLedger.Serialize());
            string written = await FileIO.ReadTextAsync(candidate);
            OptosLocalSeenLedger verified;
            if (!EyeSuiteLedger.TryDeserialize(written, out verified))
                throw new InvalidDataException("The candidate EyeSuite seen ledger failed validation.");
            await candidate.RenameAsync(
                LedgerFilePrefix + scope + ".tsv",
                NameCollisionOption.ReplaceExisting);

            // The printout-source notes are written after the ledger; a failed write is
            // reported and does not fail the ledger write.
            try
            {
                StorageFile sourcesCandidate = await local.CreateFileAsync(
                    SourcesFilePrefix + scope + ".tmp",
                    CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(sourcesCandidate, EyeSuiteOwnPrintouts.SerializeSources(mSources, mRecreatedBecause));
                await sourcesCandidate.RenameAsync(
                    SourcesFilePrefix + scope + ".tsv",
                    NameCollisionOption.ReplaceExisting);
            }
            catch (Exception sourcesEx)
            {
                await RecordThrottledStageAsync("eyesuite-sources-write-failed",
                        "The EyeSuite printout-source notes could not be written. exceptionType=" +
                        sourcesEx.GetType().Name)
                    .ConfigureAwait(false);
            }

            if (mSizeNotesDirty && mSizeNotes != null)
            {
                try
                {
                    mSizeNotesDirty = false;
                    string serializedSizes = mSizeNotes.Serialize();
                    StorageFile sizesCandidate = await local.CreateFileAsync(
                        SizesFilePrefix + scope + ".tmp",
                        CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteTextAsync(sizesCandidate, serializedSizes);
                    await sizesCandidate.RenameAsync(
                        SizesFilePrefix + scope + ".tsv",
                        NameCollisionOption.ReplaceExisting);
                }
                catch (Exception sizesEx)
                {
                    // The dirty flag is raised again so the write is tried at the next ledger write.
                    mSizeNotesDirty = true;
                    await RecordThrottledStageAsync("eyesuite-sizes-write-failed",
                            "The EyeSuite sizes file could not be written; it is tried again at the next ledger write. exceptionType=" +
                            sizesEx.GetType().Name + " hresult=0x" +
                            sizesEx.HResult.ToString("X8", CultureInfo.InvariantCulture))
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
