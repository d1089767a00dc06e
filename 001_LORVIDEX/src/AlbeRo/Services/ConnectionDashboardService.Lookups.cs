/*
 * Gathers the data the connections dashboard reads. Each lookup wraps a worklist service or DICOM
 * index store call, so any exception becomes an empty list or null instead of failing the
 * dashboard. Recent DICOM traffic is rebuilt from the tail of the support log: lines are parsed
 * newest first, the newest events are kept in chronological order and passed to a hydration step,
 * and slow or first loads write timings back to the diagnostic log. ResolveRetainedRecordAsync
 * maps one traffic row to a retained index record. It tries an exact SOP instance match before a
 * sample from the same study, and caches both kinds of lookup in caller-supplied dictionaries
 * shared across rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Any exception from the worklist service yields an empty list, so callers can enumerate
        /// the result without null checks.
        /// </summary>
        private async Task<IReadOnlyList<LocalDicomModalityWorklistCaller>> TryGetInstrumentsAsync()
        {
            IReadOnlyList<LocalDicomModalityWorklistCaller> result;
            try
            {
                result = await LocalDicomModalityWorklistService.Instance.GetInstrumentsAsync();
            }
            catch
            {
                result = Array.Empty<LocalDicomModalityWorklistCaller>();
            }
            return result;
        }

        private async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> TryGetServedEntriesAsync()
        {
            IReadOnlyList<LocalDicomModalityWorklistEntry> result;
            try
            {
                result = await LocalDicomModalityWorklistService.Instance.GetServedEntriesAsync();
            }
            catch
            {
                result = Array.Empty<LocalDicomModalityWorklistEntry>();
            }
            return result;
        }

        /// <summary>
        /// Unlike the list lookups, a failure here yields null, so callers must handle a missing
        /// sync state.
        /// </summary>
        private async Task<LocalDicomModalityWorklistSyncState> TryGetSyncStateAsync()
        {
            LocalDicomModalityWorklistSyncState result;
            try
            {
                result = await LocalDicomModalityWorklistService.Instance.GetSyncStateAsync();
            }
            catch
            {
                result = null;
            }
            return result;
        }

        private static async Task<IList<DicomTrafficEventRow>> GetRecentDicomTrafficAsync()
        {
            return await ConnectionDashboardService.TryGetRecentDicomTrafficAsync(RecentTrafficEventLimit);
        }

        private static async Task<IList<DicomTrafficEventRow>> TryGetRecentDicomTrafficAsync(int limit)
        {
            IList<DicomTrafficEventRow> result;
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The log read runs on the thread pool so file I/O does not block the caller; the
                // time up to this point is reported as readMs.
                string[] lines = await Task.Run<string[]>(() => App.DiagnosticLog.ReadTailLines("support.log", int.MaxValue, 262144L));
                long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                // Example: with lines [a,b,c,d] where only b and d parse and limit is 1, the
                // reversed sequence d,c,b,a keeps only d. A limit of zero or less is raised to 1
                // by Math.Max.
                List<DicomTrafficEventRow> list = ((IEnumerable<string>)lines).Reverse<string>()
                    .Select(new Func<string, DicomTrafficEventRow>(ConnectionDashboardService.TryParseDicomTrafficEvent))
                    .Where(row => row != null)
                    .Take(Math.Max(1, limit))
                    .Reverse()
                    .ToList();
                long parseMilliseconds = stopwatch.ElapsedMilliseconds - elapsedMilliseconds;
                // The count returned by hydration is logged as indexLookups; hydration time
                // appears only in totalMs.
                int num2 = await ConnectionDashboardService.HydrateRetainedTrafficPreviewAsync(list);
                long elapsedMilliseconds3 = stopwatch.ElapsedMilliseconds;
                // Interlocked keeps the load counter accurate when loads overlap, so exactly one
                // load sees the value 1 and is logged.
                long num3 = Interlocked.Increment(ref ConnectionDashboardService.sTrafficLoads);
                // Only the first load, or a load whose read, parse and hydration together took 300
                // ms or more, is logged, which keeps routine refreshes out of the log.
                if (num3 == 1 || elapsedMilliseconds3 >= 300L)
                {
                    await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "stage=queue-events-loaded events=" + list.Count.ToString() + " limit=" + limit.ToString() + " logLines=" + lines.Length.ToString() + " indexLookups=" + num2.ToString() + " cachedRecords=" + ConnectionDashboardService.sRetainedCache.Count.ToString() + " readMs=" + elapsedMilliseconds.ToString() + " parseMs=" + parseMilliseconds.ToString() + " totalMs=" + elapsedMilliseconds3.ToString() + " load=" + num3.ToString());
                }
                result = list;
            }
            catch
            {
                // A failure anywhere above, including while writing the diagnostic, discards the
                // built list and returns an empty array.
                result = Array.Empty<DicomTrafficEventRow>();
            }
            return result;
        }

        private static async Task<LocalDicomIndexRecord> TryGetRetainedInstanceAsync(string sopInstanceUid, string contentSha256)
        {
            LocalDicomIndexRecord result;
            try
            {
                // Without a hash the store is queried by SOP instance UID alone; with a hash, both
                // values are passed.
                if (string.IsNullOrWhiteSpace(contentSha256))
                {
                    result = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid);
                }
                else
                {
                    result = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid, contentSha256);
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }

        private static async Task<LocalDicomIndexRecord> TryGetRetainedStudySampleAsync(string studyInstanceUid)
        {
            LocalDicomIndexRecord result;
            try
            {
                // One record is enough as a study sample. Evicted records are included so rows for
                // studies that are no longer held can still resolve.
                IReadOnlyList<LocalDicomIndexRecord> readOnlyList = await LocalDicomIndexStore.Instance.QueryInstancesAsync(new LocalDicomQueryCriteria
                {
                    StudyInstanceUid = studyInstanceUid,
                    MaxResults = 1,
                    IncludeEvicted = true
                });
                result = readOnlyList?.FirstOrDefault();
            }
            catch
            {
                result = null;
            }
            return result;
        }

        private static async Task<LocalDicomIndexRecord> ResolveRetainedRecordAsync(
            DicomTrafficEventRow row,
            IDictionary<string, LocalDicomIndexRecord> bySop,
            IDictionary<string, LocalDicomIndexRecord> byStudy)
        {
            // Detail and Summary are joined so that a token can be found in either field.
            string text = ConnectionDashboardService.JoinDisplayParts(" ", new string[] { row.Detail, row.Summary });
            string sopInstanceUid = ConnectionDashboardService.Coalesce(new string[]
            {
                ConnectionDashboardService.ExtractTokenValue(text, "sopInstanceUid"),
                ConnectionDashboardService.ExtractTokenValue(text, "preflightSopInstanceUid")
            });
            if (!string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                string contentSha256 = ConnectionDashboardService.Coalesce(new string[]
                {
                    ConnectionDashboardService.ExtractTokenValue(text, "incomingHash"),
                    ConnectionDashboardService.ExtractTokenValue(text, "contentSha256")
                });
                // The NUL separator keeps the UID and hash apart in one key. A row with no hash
                // uses the key "uid\0", which differs from any hashed key for the same UID.
                string sopKey = sopInstanceUid + "\0" + (contentSha256 ?? string.Empty);
                if (bySop.TryGetValue(sopKey, out var cached))
                {
                    return cached;
                }
                LocalDicomIndexRecord value = await ConnectionDashboardService.TryGetRetainedInstanceAsync(sopInstanceUid, contentSha256);
                // Null results are cached too, so later rows with the same key skip the store but
                // still fall through to the study lookup below.
                bySop[sopKey] = value;
                if (value != null)
                {
                    return value;
                }
            }
            string studyInstanceUid = ConnectionDashboardService.ExtractTokenValue(text, "studyInstanceUid");
            if (string.IsNullOrWhiteSpace(studyInstanceUid))
            {
                return null;
            }
            if (byStudy.TryGetValue(studyInstanceUid, out var value2))
            {
                return value2;
            }
            value2 = await ConnectionDashboardService.TryGetRetainedStudySampleAsync(studyInstanceUid);
            // A null sample is cached as well, so a study with no retained records is queried only
            // once per dictionary.
            byStudy[studyInstanceUid] = value2;
            return value2;
        }
    }
}
