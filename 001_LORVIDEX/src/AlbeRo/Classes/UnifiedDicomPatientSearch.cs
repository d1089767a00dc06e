/*
 * Looks up patients on the server and turns them into DICOM search candidates. SearchAsync picks
 * the free-text search when the keys hold a term and the Today's list otherwise. It races that
 * call against a 10-second delay and converts the surviving patients with the worklist builders.
 * PatientSearchReply.SelectAnswers then filters the candidates and counts the ones it drops.
 * Sign-out, a missing location, a timeout and any exception all return an empty result with
 * SkipReason set instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Dicom.QueryRetrieve;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Result of the patient search: the server search when the keys name a patient, the Today's
    /// list otherwise. Every failure degrades to "no server candidates" with a skip reason.
    /// </summary>
    internal sealed class UnifiedDicomPatientSearchResult
    {
        public IReadOnlyList<PatientSearchCandidate> Candidates { get; set; } = Array.Empty<PatientSearchCandidate>();
        public string SkipReason { get; set; }
        /// <summary>
        /// Case-insensitive, so chart numbers that differ only in letter case count as one entry.
        /// </summary>
        public ISet<string> AmbiguousChartNumbers { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows the server returned, counted before hidden and null patients are dropped.
        /// </summary>
        public int ServerCount { get; set; }
        public int NoChartNumberCount { get; set; }
        public int AmbiguousChartNumberCount { get; set; }
        public bool ServerCapReached { get; set; }
        public string Endpoint { get; set; }
        public long DurationMs { get; set; }
    }

    internal static class UnifiedDicomPatientSearch
    {
        /// <summary>
        /// Row count at which a server search is reported as capped.
        /// </summary>
        public const int ServerSearchCap = 20;

        /// <summary>
        /// Row count at which the Today's list is reported as capped - higher, because that list is
        /// date-only.
        /// </summary>
        public const int TodayListCap = 50;

        public static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(10);

        public static async Task<UnifiedDicomPatientSearchResult> SearchAsync(PatientSearchKeys keys, int maxResults)
        {
            var result = new UnifiedDicomPatientSearchResult();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Checked first, so a signed-out session never reaches the API and reports
                // "signed-out" even when no location is set.
                if (App.aMobileServiceUser == null) { result.SkipReason = "signed-out"; return result; }
                string locationId = App.aLocationId;
                if (string.IsNullOrWhiteSpace(locationId)) { result.SkipReason = "no-location"; return result; }

                Task<ObservableCollection<Patient>> queryTask;
                if (keys != null && keys.HasSearchTerm)
                {
                    result.Endpoint = "search";
                    queryTask = ApiService.Instance.LoadPatientsFromQueryAsync(keys.GivenTerm, keys.FamilyTerm, keys.IdTerm, locationId, false, false);
                }
                else
                {
                    result.Endpoint = "today";
                    queryTask = ApiService.Instance.LoadTodaysPatientsAsync();
                }

                // The delay does not cancel the query, so a slow query keeps running after this
                // method has returned "timeout".
                var delayTask = Task.Delay(ServerTimeout);
                var winner = await Task.WhenAny(queryTask, delayTask).ConfigureAwait(false);
                if (winner != queryTask)
                {
                    result.SkipReason = "timeout";
                    // The late query is left to finish on its own; only a fault is observed, and
                    // its result is discarded.
                    ObserveLate(queryTask);
                    return result;
                }

                var reader = await queryTask.ConfigureAwait(false);
                // A null collection is read as zero patients rather than as an error.
                var patients = reader?.ToList() ?? new List<Patient>();
                result.ServerCount = patients.Count;
                // The cap depends on the endpoint. For example, 20 rows from "search" give 20 >=
                // 20, so the cap is reported. The same 20 rows from "today" give 20 >= 50, so it
                // is not.
                result.ServerCapReached = patients.Count >= (result.Endpoint == "search" ? ServerSearchCap : TodayListCap);
                var raw = new List<PatientSearchCandidate>();
                foreach (var patient in patients)
                {
                    // Null and hidden patients are never offered as candidates, though they still
                    // count toward ServerCount.
                    if (patient == null || patient.IsHidden) continue;
                    raw.Add(new PatientSearchCandidate
                    {
                        PatientId = LocalDicomModalityWorklistService.BuildPatientId(patient),
                        PatientName = LocalDicomModalityWorklistService.BuildDicomPersonName(patient),
                        BirthDate = LocalDicomModalityWorklistService.BuildPatientBirthDate(patient),
                        Sex = LocalDicomModalityWorklistService.BuildPatientSex(patient),
                    });
                }
                // maxResults is passed through, so limiting the answers and the chart-number
                // counts both come from SelectAnswers.
                result.Candidates = PatientSearchReply.SelectAnswers(
                    raw, keys, maxResults, out int noChart, out int ambiguous, out var ambiguousCharts);
                result.NoChartNumberCount = noChart;
                result.AmbiguousChartNumberCount = ambiguous;
                result.AmbiguousChartNumbers = ambiguousCharts;
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept, for example "error:HttpRequestException",
                // and Endpoint may already be set.
                result.SkipReason = "error:" + ex.GetType().Name;
                return result;
            }
            finally
            {
                // Runs on every exit, including the early skips, so each result reports how long
                // it took.
                result.DurationMs = stopwatch.ElapsedMilliseconds;
            }
        }

        /// <summary>A timed-out query must not leave a faulted task unobserved.</summary>
        private static void ObserveLate(Task task)
            => task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
