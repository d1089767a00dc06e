/*
 * Adds REST calls over ApiClient: fetching a patient, mining audit-log merge records page by page
 * into merge links, listing unassigned images, posting error-log records, and raw JSON fetches for
 * presence nodes and TrialKit data. Patient, merge, image and error-log calls hand each response
 * to ValidateResponse before reading the body. The presence and TrialKit fetches instead catch
 * every exception and return null on failure, and the TrialKit ones log the failure to telemetry
 * first. Merge resolution carries a continuation token from one audit page into the next request.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using System;
using LORVIDEX.Core.Patients;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;


namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        public async Task<ObservableCollection<Patient>> GetPatientAsync(Guid patientId)
        {
            // Asks the unified Patient endpoint for one id, but the body is still a JSON array, so
            // the result is a collection that may hold zero or several patients.
            var query = new System.Collections.Generic.Dictionary<string, string> { { "id", patientId.ToString() } };
            var unifiedUrl = BuildUnifiedEntityUrl("Patient", query);
            var response = await ApiClient.GetAsync(unifiedUrl);
            await ValidateResponse(response, "get patient");

            var content = await response.Content.ReadAsStringAsync();
            var dtos = JsonConvert.DeserializeObject<ObservableCollection<PatientDTO>>(content);

            // Maps each DTO into a fresh collection; if the body is the JSON literal null, dtos is
            // null and Aggregate throws ArgumentNullException.
            return dtos.Aggregate(
                new ObservableCollection<Patient>(),
                (acc, dto) =>
                {
                    acc.Add(dto.MapToPatient());
                    return acc;
                });
        }

        /// <summary>
        /// Mine recent merge audit events and return links from surviving merged
        /// clinical identity -> original source identity.
        /// </summary>
        public async Task<IReadOnlyList<PatientMergeLink>> GetPatientMergeLinksAsync(Guid sourcePatientId)
        {
            // Collects links from every merge record on each page read, not only those for
            // sourcePatientId, so callers may receive merges of other patients.
            var links = new List<PatientMergeLink>();
            string continuationToken = null;
            var nowMillis = DateTimeUtils.CurrentDateTimeMillis();
            // The window is the last 180 days in Unix milliseconds, fixed once before the loop so
            // every page queries the same range.
            var historyStartMillis = DateTimeOffset.UtcNow.AddDays(-180).ToUnixTimeMilliseconds();

            // At most 20 audit pages are read per call.
            for (var page = 0; page < 20; page++)
            {
                var query = new Dictionary<string, string>
                {
                    { "startDateTime", historyStartMillis.ToString(CultureInfo.InvariantCulture) },
                    { "endDateTime", nowMillis.ToString(CultureInfo.InvariantCulture) }
                };
                // The first request carries no token; later ones pass the token from the previous
                // page.
                if (!string.IsNullOrWhiteSpace(continuationToken))
                    query.Add("continuationToken", continuationToken);

                using (var response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("AuditLog", query)))
                {
                    await ValidateResponse(response, "resolve merged patient", contextId: "PatientMergeResolution " + sourcePatientId.ToString("D"));

                    var responseText = await response.Content.ReadAsStringAsync();
                    var auditPage = JObject.Parse(responseText);
                    // A page without a records array contributes no links, but its continuation
                    // token is still read below.
                    var records = TryGetAuditPropertyValue(auditPage, "records", out var recordsToken) ? recordsToken as JArray : null;
                    if (records != null)
                    {
                        foreach (var record in records.OfType<JObject>())
                        {
                            var table = GetAuditItemString(record, "table");
                            var crud = GetAuditItemString(record, "crud");
                            // Only successful Merge operations on the Patient table pass; table
                            // and crud are compared ignoring case.
                            if (!string.Equals(table, "Patient", StringComparison.OrdinalIgnoreCase) ||
                                !string.Equals(crud, "Merge", StringComparison.OrdinalIgnoreCase) ||
                                !GetAuditItemBoolean(record, "success"))
                            {
                                continue;
                            }

                            // Both the lower-case and camel-case destination key are passed in;
                            // empty GUIDs and self-merges are dropped.
                            if (Guid.TryParse(GetAuditItemString(record, "mergeSourcePatientId"), out var mergeSourcePatientId) &&
                                Guid.TryParse(GetAuditItemString(record, "patientid", "patientId"), out var destinationPatientId) &&
                                mergeSourcePatientId != Guid.Empty &&
                                destinationPatientId != Guid.Empty &&
                                mergeSourcePatientId != destinationPatientId)
                            {
                                links.Add(new PatientMergeLink
                                {
                                    SourcePatientId = mergeSourcePatientId,
                                    DestinationPatientId = destinationPatientId
                                });
                            }
                        }
                    }

                    // The token is read from the page root and drives both the next request and
                    // the stop test below.
                    continuationToken = GetAuditItemString(auditPage, "continuationToken");
                }
                // Stops only after a whole page is processed: a match for sourcePatientId on page
                // 3 returns every link from pages 1 to 3.
                if (links.Any(link => link.SourcePatientId == sourcePatientId) || string.IsNullOrWhiteSpace(continuationToken))
                    break;
            }

            return links;
        }

        /// <summary>
        /// Fetch the presence node list (GET /api/Presence/nodes). Returns the raw
        /// JSON body, or null if the request fails.
        /// </summary>
        public async Task<string> GetPresenceNodesJson()
        {
            // Any exception or non-success status yields null, with no telemetry logged.
            try
            {
                var response = await ApiClient.GetAsync("Presence/nodes");
                if (!response.IsSuccessStatusCode)
                    return null;
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetch the TrialKit activity data (GET /api/TrialKit/activity?{query}).
        /// Returns the raw JSON body, or null if the endpoint is unreachable.
        /// </summary>
        public async Task<string> GetTrialKitActivityJson(string query)
        {
            try
            {
                // The query is appended verbatim after "?", so the caller must pass it already
                // encoded; an empty query leaves a bare trailing "?".
                var response = await ApiClient.GetAsync("TrialKit/activity?" + query);
                if (!response.IsSuccessStatusCode)
                {
                    // Failure status is logged as its numeric code, for example "503", before
                    // returning null.
                    App.LogTelemetry("TrialKit activity fetch failed",
                        messageData: new System.Collections.Generic.Dictionary<string, string> { { "httpStatus", ((int)response.StatusCode).ToString() } });
                    return null;
                }
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception exc)
            {
                App.LogTelemetry("TrialKit activity fetch failed", exc);
                return null;
            }
        }

        public async Task<List<Img>> GetUnassignedImage()
        {
            var response = await ApiClient.GetAsync($"UnsavedImage");
            await ValidateResponse(response, "get unassigned image");

            var content = await response.Content.ReadAsStringAsync();
            // Each array element is parsed as a JObject and converted by DeserializeImageDTO,
            // keeping the server order.
            return JsonConvert.DeserializeObject<List<JObject>>(content).Select(x => DeserializeImageDTO(x)).ToList();
        }

        /// <summary>Posts one error-log record (the coalesced error-log batches of StorageMgr).</summary>
        public Task InsertErrorLogAsync(IAError iaError)
        {
            // Same request as LogError; this method only forwards to it.
            return LogError(iaError);
        }

        public async Task LogError(IAError iaError)
        {
            var restContent = new StringContent(JsonConvert.SerializeObject(iaError), Encoding.UTF8, "application/json");
            var response = await ApiClient.PostAsync("IAError", restContent);
            // suppressErrorLogReentry marks this call as the error-log post itself when handing it
            // to ValidateResponse.
            await ValidateResponse(response, "log error", suppressErrorLogReentry: true);
            // The body is read and discarded; nothing from the reply is returned.
            await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Fetch the TrialKit device-config snapshot
        /// (GET /api/TrialKit/deviceconfig). Returns the raw JSON
        /// body, or null if the endpoint is unreachable or answers
        /// with a failure status.
        /// </summary>
        public async Task<string> GetDeviceConfigJson()
        {
            try
            {
                // Same null-on-failure contract as the activity fetch, with the status code or
                // exception logged first.
                var response = await ApiClient.GetAsync("TrialKit/deviceconfig");
                if (!response.IsSuccessStatusCode)
                {
                    App.LogTelemetry("TrialKit deviceconfig fetch failed",
                        messageData: new System.Collections.Generic.Dictionary<string, string> { { "httpStatus", ((int)response.StatusCode).ToString() } });
                    return null;
                }
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception exc)
            {
                App.LogTelemetry("TrialKit deviceconfig fetch failed", exc);
                return null; // config is best-effort, not fatal
            }
        }
    }
}
