/*
 * Runs patient searches, matching, attaching and recent-activity loads against the remote patient
 * service as part of ApiService. Each method builds a dictionary of query parameters, turns it and
 * an endpoint path into a URL with BuildUnifiedEntityUrl, sends it through ApiClient, passes the
 * response to ValidateResponse and deserializes the JSON body with Newtonsoft into DTOs that
 * MapToPatient converts to Patient objects. Recent activity first asks "Patient/v2/recent" for a
 * one-year window and falls back to "Patient/fullrecent" when that request fails or returns
 * nothing. Several methods use App.aLocationId when no location is given.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        public async Task<ObservableCollection<Patient>> SearchPatientsAsync(
            string lastName,
            string firstName,
            string emrId,
            string locationId,
            bool searchAllLocations,
            bool includeShared,
            CancellationToken cancellation)
        {
            // Keys must match the endpoint's query names exactly, including the capitalised
            // "IncludeShared"; the booleans go through bool.ToString(), so they are sent as "True"
            // or "False".
            var reqParams = new Dictionary<string, string>
            {
                {"lastname", lastName },
                {"firstname", firstName },
                {"emrid", emrId },
                {"locationid", locationId },
                {"searchAllLocations", searchAllLocations.ToString() },
                {"IncludeShared", includeShared.ToString() }

            };
            return await SearchPatientsAsync(reqParams, cancellation);
        }

        public async Task<ObservableCollection<Patient>> LoadRecentActivityAsync()
        {
            long utcEnd = DateTimeUtils.CurrentDateTimeMillis();
            // The window is 365 days of milliseconds (31,536,000,000), so an end of
            // 1,700,000,000,000 gives a start of 1,668,464,000,000.
            long utcStart = utcEnd - (long)TimeSpan.FromDays(365).TotalMilliseconds;

            var reqParams = new Dictionary<string, string>
            {
                { "locationid", App.aLocationId },
                { "utcStart", utcStart.ToString() },
                { "utcEnd", utcEnd.ToString() }
            };

            // returnEmptyOnFailure turns a non-success status into an empty list instead of
            // passing it to ValidateResponse, so a failed v2 call also reaches the fallback below.
            var results = await LoadRecentActivityFromEndpointAsync("Patient/v2/recent", reqParams, returnEmptyOnFailure: true);
            if (results == null || results.Count == 0)
            {
                var fallbackParams = new Dictionary<string, string>
                {
                    { "locationid", App.aLocationId }
                };
                // The fallback sends only the location and no time window, and without the flag
                // its failures do go through ValidateResponse.
                results = await LoadRecentActivityFromEndpointAsync("Patient/fullrecent", fallbackParams);
            }

            return results;
        }

        /// <summary>
        /// Returns the raw activity DTOs for a caller-chosen window instead of mapped Patient
        /// objects, and does not fall back to another endpoint.
        /// </summary>
        public async Task<List<PatientActivityDTO>> LoadRecentActivityWindowAsync(
            string locationId,
            long utcStart,
            long utcEnd,
            bool allLocations)
        {
            var reqParams = new Dictionary<string, string>
            {
                { "locationid", string.IsNullOrWhiteSpace(locationId) ? App.aLocationId : locationId },
                { "utcStart", utcStart.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "utcEnd", utcEnd.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            };

            // The allLocations parameter is added only when true, and it is never sent as "false".
            if (allLocations)
                reqParams["allLocations"] = "true";

            var result = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Patient/v2/recent", reqParams));
            await ValidateResponse(result, "load recent activity window");
            var strResult = await result.Content.ReadAsStringAsync();
            // A body that deserializes to null, such as the JSON literal null, becomes an empty
            // list.
            return JsonConvert.DeserializeObject<List<PatientActivityDTO>>(strResult) ?? new List<PatientActivityDTO>();
        }

        public async Task<ObservableCollection<Patient>> LoadTodaysPatientActivity()
        {
            var reqParams = new Dictionary<string, string>
            {
                { "locationid", App.aLocationId }
            };
            
            var result = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Patient/today", reqParams));
            var returnPatients = new ObservableCollection<Patient>();
            await ValidateResponse(result, "load today's patients");

            var strResult = await result.Content.ReadAsStringAsync();
            // Aggregate is seeded with returnPatients, so the returned collection is that same
            // instance with every DTO that mapped without error added to it.
            var returnPatientList = JsonConvert.
                    DeserializeObject<List<PatientDTO>>(strResult)
                    .Aggregate(returnPatients, (acc, dto) =>
                    {
                        try
                        {
                            var patient = dto.MapToPatient();
                            acc.Add(patient);
                        }
                        catch (Exception ex)
                        {
                            // A DTO that throws while mapping is skipped; its indented JSON goes
                            // to Slack and the exception goes to telemetry, so one bad record does
                            // not fail the whole load.
                            String errorString = "Error loading patient from DTO";
                            String additionalInfo = JsonConvert.SerializeObject(dto, Formatting.Indented);
                            App.LogTelemetry(errorString, ex);
                            App.LogSlack(additionalInfo, errorString, ex);
                        }

                        return acc;
                    });
            return returnPatientList;
        }

        [Obsolete("Use SearchPatientsAsync instead")]
        public async Task<ObservableCollection<Patient>> FindPatientByEMRIAsync(string emrId)
        {
            // Searches every location by EMR id alone, with empty names and location and shared
            // records excluded.
            var reqParams = new Dictionary<string, string>
            {
                {"lastname", string.Empty },
                {"firstname", string.Empty },
                {"emrid", emrId },
                {"locationid", string.Empty },
                {"searchAllLocations", "true" },
                {"IncludeShared", "false" }

            };
            return await SearchPatientsAsync(reqParams);
        }

        public async Task<Patient> FindPatientByDemographicsAsync(
            string emrid,
            string lastname,
            string firstname,
            long dob,
            CancellationToken cancellation)
        {
            // A whitespace-only EMR id is sent as an empty string, while null stays null.
            if (!string.IsNullOrEmpty(emrid) && emrid.Length > 0 && emrid.Trim().Length == 0)
                emrid = string.Empty;

            var reqParams = new Dictionary<String, String>
            {
                {"lastname", lastname },
                {"firstname", firstname },
                {"emrid", emrid },
                {"dateofbirth", dob.ToString() }
            };
            var result = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Patient/match", reqParams), cancellation);
            await ValidateResponse(result, "match patient");

            var strResult = await result.Content.ReadAsStringAsync();
            var patientDto = JsonConvert.DeserializeObject<PatientDTO>(strResult);
            // A response that deserializes to null yields null, so callers must treat null as "no
            // match".
            if (patientDto != null)
            {
                return patientDto.MapToPatient();
            }
            return null;
        }

        public async Task AttachPatients(Guid sourcePatientId, Guid destPatientId)
        {
            // These checks run only in debug builds, and in release empty GUIDs are sent
            // unchanged.
            Debug.Assert(sourcePatientId != Guid.Empty);
            Debug.Assert(destPatientId != Guid.Empty);

            // The request body wraps the source and destination ids in a Value object.
            var strContent = JsonConvert.SerializeObject(new AttachPatientRequestDTO
            {
                Value = new SourceDestinationPatientDTO
                {
                    SourcePatient = sourcePatientId,
                    DestinationPatient = destPatientId

                }

            }, Formatting.Indented);

            var content = new StringContent(strContent, System.Text.Encoding.UTF8, "application/json");

            var result = await ApiClient.PostAsync(BuildUnifiedEntityUrl("Patient/attach"), content);

            await ValidateResponse(result, "attach patient");

        }

        /// <summary>
        /// Shared by both recent-activity requests: returnEmptyOnFailure decides whether a
        /// non-success status returns an empty list or goes to ValidateResponse.
        /// </summary>
        private async Task<ObservableCollection<Patient>> LoadRecentActivityFromEndpointAsync(
            string endpoint,
            Dictionary<string, string> queryParams,
            bool returnEmptyOnFailure = false)
        {
            var result = await ApiClient.GetAsync(BuildUnifiedEntityUrl(endpoint, queryParams));
            if (returnEmptyOnFailure && !result.IsSuccessStatusCode)
            {
                return new ObservableCollection<Patient>();
            }

            await ValidateResponse(result, "load recent activity");

            var strResult = await result.Content.ReadAsStringAsync();
            var patientActivityDtos = JsonConvert.DeserializeObject<List<PatientActivityDTO>>(strResult);
            // A null deserialization result is replaced with an empty list so the loop below can
            // run.
            if (patientActivityDtos == null)
            {
                patientActivityDtos = new List<PatientActivityDTO>();
            }

            var returnPatientList = new ObservableCollection<Patient>();
            foreach (var patientActivityDto in patientActivityDtos)
            {
                try
                {
                    var patient = patientActivityDto.MapToPatient();
                    // Patients with a null result or an empty Id are dropped, and mapping
                    // exceptions are swallowed without logging, unlike in
                    // LoadTodaysPatientActivity.
                    if (patient != null && patient.Id != Guid.Empty)
                    {
                        returnPatientList.Add(patient);
                    }
                }
                catch
                {
                }
            }

            return returnPatientList;
        }
    }
}
