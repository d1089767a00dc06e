/*
 * Loads a saved baseline from the app's local folder into the service's shared state, at most once
 * until the loaded flag is cleared. The first line is a tab-separated header of four fields. A
 * valid header for a different store is skipped, while an invalid header or body throws. On
 * success the baseline dictionary and live cache are replaced, both refresh cursors restart at
 * zero, and the cutoff ticks seed the store's watch start if none is recorded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        private async Task EnsureBaselineLoadedAsync()
        {
            if (mBaselineLoaded)
            {
                return;
            }

            // A missing file counts as loaded with nothing in it, so later calls skip the lookup.
            var baselineFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(BaselineFileName) as StorageFile;
            if (baselineFile == null)
            {
                mBaselineLoaded = true;
                return;
            }

            var text = await FileIO.ReadTextAsync(baselineFile);
            // TrimEnd strips the trailing carriage return of CRLF files so the last header field
            // compares exactly.
            var header = text.Split('\n')[0].TrimEnd('\r').Split('\t');
            bool headerValid = header.Length == 4
                               && String.Equals(header[0], "OPTOS_BASELINE", StringComparison.Ordinal)
                               && String.Equals(header[1], "2", StringComparison.Ordinal);

            // A baseline written for a different store is ignored rather than treated as corrupt.
            if (headerValid && !String.Equals(header[2], HashDiagnosticText(mCurrentStorePath), StringComparison.Ordinal))
            {
                mBaselineLoaded = true;
                return;
            }

            if (!headerValid)
            {
                throw new InvalidDataException("The Optos initial baseline header is invalid.");
            }

            if (!TryDeserializeBaseline(text, mCurrentStorePath, out var stamps, out var cutoffUtcTicks))
            {
                throw new InvalidDataException("The Optos initial baseline is invalid.");
            }

            mInitialUnledgeredBaseline.Clear();
            mLiveObservationCache.Clear();
            mLedgeredRefreshCursor = 0;
            mBaselineRefreshCursor = 0;
            mBaselineCutoffUtcTicks = cutoffUtcTicks;
            foreach (var entry in stamps)
            {
                mInitialUnledgeredBaseline.Add(entry.Key, entry.Value);
            }

            // Zero or less means no watch start is recorded yet, and an existing one is never
            // overwritten.
            if (ReadWatchBeganFor(mCurrentStorePath) <= 0L)
            {
                WriteWatchBegan(mCurrentStorePath, cutoffUtcTicks);
            }

            mInitialBaselineCaptured = true;
            mBaselineLoaded = true;
        }
    }
}
