/*
 * Keeps an append-only newline-delimited JSON ledger of manifest entry outcomes beside an export
 * package, and the counters that summarize it. AppendLedgerRecordAsync writes one record per call
 * and advances the run summary and the manifest's ledger summary together, so both agree on row
 * counts and the last sequence. ReadLedgerSummaryAsync rebuilds such a summary by scanning the
 * ledger file. ComputeSha256Async hashes a file's full contents.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        private static async Task AppendLedgerRecordAsync(StorageFile ledgerFile, VirtualDicomDirectoryManifest manifest, VirtualDicomDirectoryManifestEntry entry, VirtualDicomDirectoryRunSummary runSummary, string mode)
        {
            // Any missing argument makes the call a silent no-op: nothing is written and no
            // counter changes.
            if (ledgerFile == null || manifest == null || entry == null || runSummary == null)
            {
                return;
            }

            if (manifest.Ledger == null)
            {
                manifest.Ledger = CreateEmptyLedgerSummary();
            }

            // Taking the larger of the two last sequences keeps numbering increasing even when one
            // summary lags behind the other; for example, a run at 4 and a manifest at 7 give
            // sequence 8.
            long sequence = Math.Max(runSummary.LastLedgerSequence, manifest.Ledger.LastSequence) + 1L;
            string line = JsonConvert.SerializeObject(new VirtualDicomDirectoryLedgerRecord
            {
                SchemaVersion = "lorvidex-vde-ledger-record-v1",
                Sequence = sequence,
                BatchId = manifest.BatchId,
                RunId = runSummary.RunId,
                Mode = mode,
                RecordedAtLocal = DateTimeOffset.Now,
                EntryKey = entry.EntryKey,
                ImageId = entry.ImageId,
                ExpectedSopInstanceUid = entry.ExpectedSopInstanceUid,
                Status = entry.Status,
                Disposition = entry.Disposition,
                SkipReason = entry.SkipReason,
                Error = entry.Error,
                Entry = entry
            }, Formatting.None);

            // The line is appended before any counter moves, so a failed append throws with the
            // counts unchanged.
            await FileIO.AppendTextAsync(ledgerFile, line + Environment.NewLine);

            runSummary.LedgerRowCount++;
            manifest.Ledger.RowCount++;
            // Terminal rows are counted in addition to the total row count, as decided by
            // IsTerminalLedgerStatus.
            if (IsTerminalLedgerStatus(entry.Status))
            {
                runSummary.LedgerTerminalRowCount++;
                manifest.Ledger.TerminalRowCount++;
            }

            runSummary.LastLedgerSequence = sequence;
            manifest.Ledger.LastSequence = sequence;
        }

        private static async Task<VirtualDicomDirectoryLedgerSummary> ReadLedgerSummaryAsync(StorageFolder folder)
        {
            StorageFile ledgerFile = await TryGetFileAsync(folder, PackageLedgerFileName).ConfigureAwait(false);
            if (ledgerFile == null)
            {
                return CreateEmptyLedgerSummary();
            }

            IList<string> lines = await FileIO.ReadLinesAsync(ledgerFile);
            int rowCount = 0;
            int terminalRowCount = 0;
            long lastSequence = 0L;
            // Blank lines and lines that fail to parse are skipped without being counted, so a
            // malformed row is ignored rather than ending the scan.
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                VirtualDicomDirectoryLedgerRecord record;
                try
                {
                    record = JsonConvert.DeserializeObject<VirtualDicomDirectoryLedgerRecord>(line);
                }
                catch
                {
                    continue;
                }

                if (record != null)
                {
                    rowCount++;
                    // The maximum is kept rather than the last line's value, so out-of-order
                    // records still yield the highest sequence.
                    lastSequence = Math.Max(lastSequence, record.Sequence);
                    if (IsTerminalLedgerStatus(record.Status))
                    {
                        terminalRowCount++;
                    }
                }
            }

            return new VirtualDicomDirectoryLedgerSummary
            {
                SchemaVersion = "lorvidex-vde-ledger-v1",
                Kind = "ndjson",
                RelativePath = PackageLedgerFileName,
                RowCount = rowCount,
                TerminalRowCount = terminalRowCount,
                LastSequence = lastSequence
            };
        }

        private static async Task<string> ComputeSha256Async(StorageFile file)
        {
            if (file == null)
            {
                return null;
            }

            using (Stream stream = await file.OpenStreamForReadAsync())
            using (SHA256 sha256 = SHA256.Create())
            {
                // Each hash byte becomes two uppercase hex digits, giving a 64-character string.
                return string.Concat(sha256.ComputeHash(stream).Select(value => value.ToString("X2")));
            }
        }

        private static async Task<StorageFile> GetOrCreateLedgerFileAsync(StorageFolder folder)
        {
            // OpenIfExists returns the existing ledger untouched, so new appends continue an
            // earlier ledger instead of truncating it.
            return await folder.CreateFileAsync(PackageLedgerFileName, CreationCollisionOption.OpenIfExists);
        }
    }
}
