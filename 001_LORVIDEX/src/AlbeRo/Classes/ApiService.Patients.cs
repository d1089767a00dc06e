using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>The patient record calls the local store makes besides search and insert: existence by id, and upsert.</summary>
    public partial class ApiService
    {
        /// <summary>"true" when the cloud holds a patient with this id (GET Patient?id=, narrowed by <paramref name="scopeKey"/>), else "false".</summary>
        public async Task<string> PatientGuidExistsAsync(Guid patientId, string scopeKey, string scopeValue)
        {
            var query = new Dictionary<string, string> { { "id", patientId.ToString() } };
            if (!string.IsNullOrWhiteSpace(scopeKey))
            {
                query[scopeKey] = scopeValue ?? string.Empty;
            }
            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Patient", query)).ConfigureAwait(false);
            await ValidateResponse(response, "check patient id").ConfigureAwait(false);
            JToken rows = JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return rows is JArray list && list.Count > 0 ? "true" : "false";
        }

        /// <summary>Updates the patient (PUT Patient/{id}); a patient the cloud does not hold yet is inserted instead.</summary>
        public async Task ManagePatientAsync(Patient patient)
        {
            try
            {
                await UpdatePatient(patient).ConfigureAwait(false);
            }
            catch (ApiRequestException notHeld) when (notHeld.StatusCode == HttpStatusCode.NotFound)
            {
                await InsertPatientAsync(patient, "manual").ConfigureAwait(false);
            }
        }
    }
}
