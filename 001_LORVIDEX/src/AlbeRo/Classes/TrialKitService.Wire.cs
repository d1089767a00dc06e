using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The transport to TrialKit: the directory ("toc") signs the study account in and names the
    /// host API; every study call then goes to that host with the session token. Each failure
    /// becomes a <see cref="TrialKitApiException"/> carrying the call's facts for the classifier.
    /// </summary>
    public sealed partial class TrialKitService
    {
        private static readonly HttpClient sHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        private static readonly object sSessionLock = new object();
        private static string sHostApiBaseUrl;
        private static string sHostToken;
        private static string sSessionKey;
        private static readonly Dictionary<string, string> sDiscoveredNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private string mHostApiBaseUrl;

        /// <summary>A harness directory set for this station (setting "trialkittocoverride"), else null.</summary>
        private static string TocOverrideHostInUse
        {
            get
            {
                try
                {
                    object value;
                    if (ApplicationData.Current.LocalSettings.Values.TryGetValue("trialkittocoverride", out value)
                        && value is string && !string.IsNullOrWhiteSpace((string)value))
                        return ((string)value).Trim().TrimEnd('/');
                }
                catch (Exception)
                {
                }
                return null;
            }
        }

        /// <summary>
        /// The TrialKit directory in use: the harness override, else the TrialKit relay of the
        /// clinic's own cloud API.
        /// </summary>
        private static string TocBaseUrlInUse
        {
            get { return TocOverrideHostInUse ?? ((App.aApiUrl ?? string.Empty).TrimEnd('/') + "/trialkit"); }
        }

        // ------------------------------------------------- secrets

        private const string VaultResource = "LORVIDEX.TrialKit";

        /// <summary>The TrialKit password or access key ("password" / "accesskey"), from the credential vault.</summary>
        public static string ReadSecret(string name)
        {
            try
            {
                var vault = new Windows.Security.Credentials.PasswordVault();
                var credential = vault.Retrieve(VaultResource, name);
                credential.RetrievePassword();
                return credential.Password;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ------------------------------------------------- session

        private static void InvalidateCachedContext(string reason)
        {
            lock (sSessionLock)
            {
                sHostApiBaseUrl = null;
                sHostToken = null;
                sSessionKey = null;
            }
            lock (sLookupMemoLock)
            {
                sRecordMemo.Clear();
                sSubjectMemo.Clear();
            }
            lock (sVisitPeekLock)
            {
                sVisitPeekCache.Clear();
            }
        }

        /// <summary>Signs in through the directory (toc/11) unless this account already holds a session.</summary>
        private async Task EnsureSignedInAsync()
        {
            string email = (App.aTrialKitEmail ?? string.Empty).Trim();
            if (email.Length == 0)
                throw MissingSetting("email");
            string password = ReadSecret("password");
            if (string.IsNullOrEmpty(password))
                throw MissingSetting("password");
            string accessKey = ReadSecret("accesskey");
            if (string.IsNullOrEmpty(accessKey))
                throw MissingSetting("accesskey");

            string sessionKey = email + "|" + (App.aTrialKitHostId ?? string.Empty).Trim() + "|" + TocBaseUrlInUse;
            lock (sSessionLock)
            {
                if (sSessionKey == sessionKey && sHostApiBaseUrl != null)
                {
                    mHostApiBaseUrl = sHostApiBaseUrl;
                    return;
                }
            }

            var form = new Dictionary<string, string>
            {
                { "email", email },
                { "password", password },
                { "accesskey", accessKey },
                { "hostid", (App.aTrialKitHostId ?? string.Empty).Trim() }
            };
            JToken answer = await WithPhase(TrialKitPhases.SignIn,
                () => CallAsync(HttpMethod.Post, TocBaseUrlInUse, TrialKitWire.SignInPath(), new FormUrlEncodedContent(form), null));
            string hostApi = sParser.FindFirstStringValue(answer, "api_url");
            string token = sParser.FindFirstStringValue(answer, "token");
            if (string.IsNullOrWhiteSpace(hostApi) || string.IsNullOrWhiteSpace(token))
            {
                var facts = NewFacts(TrialKitPhases.SignIn, "POST", TrialKitWire.SignInPath(), TocBaseUrlInUse);
                facts.VendorError = "sign-in answered without a host or token";
                facts.Detail = DescribeToken(answer);
                throw new TrialKitApiException(Classify(facts).Message, facts, null);
            }
            lock (sSessionLock)
            {
                sHostApiBaseUrl = hostApi.Trim().TrimEnd('/');
                sHostToken = token.Trim();
                sSessionKey = sessionKey;
                mHostApiBaseUrl = sHostApiBaseUrl;
            }
        }

        private Task<JToken> HostCallAsync(HttpMethod method, string path, HttpContent content = null)
        {
            string baseUrl;
            string token;
            lock (sSessionLock)
            {
                baseUrl = sHostApiBaseUrl;
                token = sHostToken;
            }
            if (baseUrl == null)
                return SignInThenCallAsync(method, path, content);
            return CallAsync(method, baseUrl, path, content, token);
        }

        private async Task<JToken> SignInThenCallAsync(HttpMethod method, string path, HttpContent content)
        {
            await EnsureSignedInAsync();
            return await HostCallAsync(method, path, content);
        }

        private Task<JToken> CallAsync(HttpMethod method, string baseUrl, string path, HttpContent content)
        {
            string token;
            lock (sSessionLock)
            {
                token = sHostToken;
            }
            return CallAsync(method, baseUrl, path, content, token);
        }

        private static async Task<JToken> CallAsync(HttpMethod method, string baseUrl, string path, HttpContent content, string token)
        {
            string url = (baseUrl ?? string.Empty).TrimEnd('/') + "/" + path.TrimStart('/');
            TrialKitCallFacts facts = NewFacts(null, method.Method, path, url);
            if (content != null && !(content is MultipartFormDataContent) && !(content is FormUrlEncodedContent))
            {
                try { facts.PayloadSummary = Truncate(Scrub(await content.ReadAsStringAsync()), 400); } catch (Exception) { }
            }
            HttpResponseMessage response;
            string body;
            try
            {
                using (var request = new HttpRequestMessage(method, url) { Content = content })
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    else if (!string.IsNullOrEmpty(App.aApiToken)
                        && (string.Equals((baseUrl ?? string.Empty).TrimEnd('/'), (App.aApiUrl ?? string.Empty).TrimEnd('/') + "/trialkit", StringComparison.OrdinalIgnoreCase)
                            || string.Equals((baseUrl ?? string.Empty).TrimEnd('/'), TocBaseUrlInUse, StringComparison.OrdinalIgnoreCase)))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.aApiToken);
                    response = await sHttp.SendAsync(request);
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                facts.NetworkError = true;
                facts.Detail = ex.Message;
                throw new TrialKitApiException(Classify(facts).Message, facts, ex);
            }

            TrialKitResponseEnvelope envelope = sParser.InterpretBody(body);
            if (!response.IsSuccessStatusCode || envelope.Kind == TrialKitResponseBodyKind.VendorError)
            {
                facts.HttpStatus = (int)response.StatusCode;
                facts.VendorError = envelope.VendorErrorText ?? (envelope.Kind == TrialKitResponseBodyKind.NonJsonText ? Truncate(Scrub(body), 400) : null);
                facts.Detail = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + Truncate(Scrub(body ?? string.Empty), 400);
                if ((int)response.StatusCode == 401)
                    InvalidateCachedContext("unauthorized");
                throw new TrialKitApiException(Classify(facts).Message, facts, null);
            }
            return envelope.Token;
        }

        private static TrialKitCallFacts NewFacts(string phase, string method, string endpoint, string url)
        {
            return new TrialKitCallFacts
            {
                Phase = phase,
                Method = method,
                Endpoint = endpoint,
                Url = url,
                WhenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                AuthIdentity = (App.aTrialKitEmail ?? string.Empty).Trim()
            };
        }

        private static StringContent JsonContent(string json)
        {
            return new StringContent(json ?? "{}", Encoding.UTF8, "application/json");
        }

        /// <summary>Runs one call of a phase; a failure without a phase is stamped with it.</summary>
        private static async Task<T> WithPhase<T>(string phase, Func<Task<T>> call)
        {
            try
            {
                return await call();
            }
            catch (TrialKitApiException ex)
            {
                if (ex.Facts != null && string.IsNullOrEmpty(ex.Facts.Phase))
                    ex.Facts.Phase = phase;
                throw;
            }
        }

        // ------------------------------------------------- diagnosis

        private static TrialKitConfigSnapshot ConfigSnapshot()
        {
            return new TrialKitConfigSnapshot
            {
                HostId = (App.aTrialKitHostId ?? string.Empty).Trim(),
                StudyId = (App.aTrialKitStudyId ?? string.Empty).Trim(),
                SiteId = (App.aTrialKitSiteId ?? string.Empty).Trim(),
                FormId = (App.aTrialKitFormId ?? string.Empty).Trim(),
                FieldId = (App.aTrialKitFieldId ?? string.Empty).Trim(),
                IntervalId = (App.aTrialKitIntervalId ?? string.Empty).Trim()
            };
        }

        private static TrialKitDiagnosis Classify(TrialKitCallFacts facts)
        {
            return TrialKitFailureClassifier.Classify(facts, ConfigSnapshot());
        }

        /// <summary>The one plain message and owner for any failure of a TrialKit run.</summary>
        public static TrialKitDiagnosis Diagnose(Exception ex)
        {
            TrialKitApiException apiException = ex as TrialKitApiException;
            if (apiException != null && apiException.Facts != null)
                return Classify(apiException.Facts);
            var facts = new TrialKitCallFacts { WhenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            if (ex is HttpRequestException || ex is TaskCanceledException || ex is System.Net.Sockets.SocketException)
                facts.NetworkError = true;
            facts.Detail = ex == null ? null : Scrub(ex.GetType().Name + ": " + ex.Message);
            facts.VendorError = ex == null ? null : Truncate(Scrub(ex.Message), 400);
            return Classify(facts);
        }

        private static TrialKitApiException MissingSetting(string field)
        {
            var facts = new TrialKitCallFacts { MissingSetting = field, WhenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            return new TrialKitApiException(Classify(facts).Message, facts, null);
        }

        private static TrialKitApiException SubjectNotFound(TrialKitSubjectResolution resolution)
        {
            var facts = new TrialKitCallFacts
            {
                Phase = TrialKitPhases.ResolveSubject,
                SubjectNotFound = true,
                SubjectId = resolution.RawId,
                TranslatedSubjectId = resolution.TranslatedId,
                TriedSubjectIds = resolution.DescribeTriedIds(),
                TriedSites = string.Join(" and ", resolution.TriedSites),
                WhenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            return new TrialKitApiException(Classify(facts).Message, facts, null);
        }

        private static readonly Regex sSecretPattern = new Regex("(\"?(password|accesskey|access_key|token|authorization)\"?\\s*[:=]\\s*\"?)[^\"&,\\s}]+", RegexOptions.IgnoreCase);

        /// <summary>The text with passwords, keys and tokens blanked.</summary>
        private static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return sSecretPattern.Replace(text, "$1***");
        }

        private static string Truncate(string text, int max)
        {
            if (text == null || text.Length <= max)
                return text;
            return text.Substring(0, Math.Max(0, max - 1)) + "…";
        }

        private static string DescribeToken(JToken token)
        {
            return token == null ? "(empty)" : sParser.DescribeToken(token, Scrub);
        }

        private static void AppendFailureTech(StringBuilder tech, string endpoint, Exception ex, TrialKitDiagnosis diagnosis)
        {
            tech.Append(endpoint).Append(": FAILED [fixOwner: ").Append(diagnosis.Owner.ToString()).Append("] ").AppendLine(Scrub(diagnosis.Message));
            TrialKitApiException apiException = ex as TrialKitApiException;
            if (apiException != null && apiException.Facts != null && !string.IsNullOrEmpty(apiException.Facts.Detail))
                tech.Append("  detail: ").AppendLine(Truncate(Scrub(apiException.Facts.Detail), 1500));
            else if (ex != null && apiException == null)
                tech.Append("  ").Append(ex.GetType().Name).Append(": ").AppendLine(Truncate(Scrub(ex.Message), 1500));
        }

        // ------------------------------------------------- discovered names

        private static string DiscoveredName(string key)
        {
            lock (sDiscoveredNames)
            {
                string value;
                if (sDiscoveredNames.TryGetValue(key, out value))
                    return value;
            }
            try
            {
                object stored;
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out stored) && stored is string && !string.IsNullOrWhiteSpace((string)stored))
                    return (string)stored;
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static void CacheDiscoveredName(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                return;
            lock (sDiscoveredNames)
            {
                sDiscoveredNames[key] = value.Trim();
            }
            try
            {
                ApplicationData.Current.LocalSettings.Values[key] = value.Trim();
            }
            catch (Exception)
            {
            }
        }

        private static string TryExtractVisitDateFieldId(JToken record) { return sParser.TryExtractVisitDateFieldId(record); }
        private static string TryExtractFieldObjectName(JToken record, string fieldId) { return sParser.TryExtractFieldObjectName(record, fieldId); }
        private static string TryExtractFormName(JToken record) { return sParser.TryExtractFormName(record); }
        private static string TryExtractFieldLabel(JToken record, string fieldId) { return sParser.TryExtractFieldLabel(record, fieldId); }
        private static List<TrialKitScheduledForm> ExtractScheduledForms(JToken schedule) { return sParser.ExtractScheduledForms(schedule); }

        /// <summary>Keeps the site list (the setting holds it as JSON) and returns it; null for an unrecognized shape.</summary>
        private static List<TrialKitSiteRecord> CacheSiteDirectory(JToken sites)
        {
            List<TrialKitSiteRecord> list = sParser.TryExtractSiteRecords(sites);
            if (list == null || list.Count == 0)
                return null;
            App.aTrialKitSiteDirectory = JsonConvert.SerializeObject(list);
            return list;
        }

        private async Task<List<TrialKitSiteRecord>> TryRefreshSiteDirectoryAsync()
        {
            return await ListSitesAsync();
        }

        private static void LogVisitDecision(string subjectId, string formId, string signal, string intervalId, string intervalName, DateTime? captureDay, string action)
        {
            App.LogTelemetry("TrialKitSync visit decision", null, new Dictionary<string, string>
            {
                { "subjectId", subjectId ?? string.Empty },
                { "formId", formId ?? string.Empty },
                { "signal", signal ?? string.Empty },
                { "intervalId", intervalId ?? string.Empty },
                { "intervalName", intervalName ?? string.Empty },
                { "captureDay", captureDay.HasValue ? captureDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty },
                { "action", action ?? string.Empty }
            }, null);
        }

        // ------------------------------------------------- study calls

        private Task<JToken> FetchVerificationAsync(string transId)
        {
            return HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(transId));
        }

        private Task<JToken> FetchSiteSubjectsAsync(TrialKitSiteRecord site)
        {
            return HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectsForSitePath(site.SiteKey));
        }

        private Task<JToken> SendUpsertRecordAsync(string body)
        {
            return HostCallAsync(HttpMethod.Post, TrialKitWire.UpsertRecordPath(), JsonContent(body));
        }

        private Task<List<TrialKitScheduledForm>> ListScheduledFormsAsync(string subjectId, string formId)
        {
            return GetScheduledFormsAsync(subjectId);
        }

        private Task<List<TrialKitScheduledForm>> TryReadScheduleAsync(string subjectId)
        {
            return GetScheduledFormsAsync(subjectId);
        }

        private Task<KeyValuePair<string, string>?> FindSameDayRecordAsync(string subjectId, string formId, DateTime captureDay)
        {
            return FindRecordForCaptureDayAsync(subjectId, formId, captureDay);
        }

        private Task<string> DiscoverIntervalIdAsync(string subjectId, string formId)
        {
            return FindIntervalForFormAsync(subjectId, formId);
        }

        /// <summary>The newest record of this form for the subject, or null.</summary>
        private async Task<string> FindRecordAsync(string subjectId, string formId)
        {
            JToken records = await HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectRecordsPath(subjectId, formId));
            return sParser.NewestTransId(records, formId);
        }

        /// <summary>The newest record of this form in the given visit, or null.</summary>
        private async Task<string> FindRecordInIntervalAsync(string subjectId, string formId, string intervalId)
        {
            JToken records = await HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectRecordsPath(subjectId, formId));
            List<KeyValuePair<long, string>> stubs = sParser.CollectRecordStubsForForm(records, formId);
            long newest = -1;
            foreach (KeyValuePair<long, string> stub in stubs)
            {
                if (string.Equals(stub.Value, intervalId, StringComparison.OrdinalIgnoreCase) && stub.Key > newest)
                    newest = stub.Key;
            }
            return newest < 0 ? null : newest.ToString(CultureInfo.InvariantCulture);
        }

        private Task TryResaveRecordAsync(string subjectId, string formId, string fieldId, string transId, string fallbackRecordDate)
        {
            return ResaveRecordAsync(transId, formId, fieldId, fallbackRecordDate, subjectId);
        }

        // ------------------------------------------------- subject resolution helpers

        private static TrialKitSubjectIdRule BuildIdRule(out string ruleText)
        {
            TrialKitSubjectIdRule rule = TrialKitSubjectIdRule.FromExamples(App.aTrialKitIdExampleScanned, App.aTrialKitIdExampleTrialKit);
            ruleText = rule == null ? null : rule.Describe();
            return rule;
        }

        private static void AddSiteCandidate(List<TrialKitSiteRecord> sites, TrialKitSiteRecord site)
        {
            if (site == null || string.IsNullOrWhiteSpace(site.SiteKey))
                return;
            if (sites.Any(s => string.Equals(s.SiteKey, site.SiteKey, StringComparison.OrdinalIgnoreCase)))
                return;
            sites.Add(site);
        }

        private static string DescribeSite(TrialKitSiteRecord site)
        {
            if (site == null)
                return "?";
            string label = site.SiteKey;
            if (!string.IsNullOrWhiteSpace(site.SiteNumber) && !string.Equals(site.SiteNumber, site.SiteKey, StringComparison.OrdinalIgnoreCase))
                label += " (no. " + site.SiteNumber + ")";
            if (!string.IsNullOrWhiteSpace(site.SiteName))
                label += " (" + site.SiteName + ")";
            return label;
        }
    }

    /// <summary>A failed TrialKit call, with the facts the classifier reads.</summary>
    public sealed class TrialKitApiException : Exception
    {
        public TrialKitApiException(string message, TrialKitCallFacts facts, Exception inner)
            : base(message, inner)
        {
            Facts = facts ?? new TrialKitCallFacts();
        }

        public TrialKitCallFacts Facts { get; }
    }

    /// <summary>The TrialKit endpoints, as "family/operation/arguments" paths under the host API.</summary>
    internal static class TrialKitWire
    {
        public static string SignInPath() { return "toc/11"; }
        public static string CurrentDefaultsPath() { return "toc/10"; }
        public static string ListStudiesPath() { return "study/12"; }
        public static string FileRepositoryListPath() { return "study/17"; }
        public static string ListSitesPath() { return "site/1"; }
        public static string SubjectsForSitePath(string siteKey) { return "subject/1/" + Esc(siteKey); }
        public static string FormRecordsPath(string subjectKey, string formId) { return "subject/3/" + Esc(subjectKey) + "/" + Esc(formId); }
        public static string SubjectRecordsPath(string subjectKey, string formId) { return FormRecordsPath(subjectKey, formId); }
        public static string SubjectVisitsPath(string subjectKey) { return "subject/4/" + Esc(subjectKey); }
        public static string ReadRecordPath(string transId) { return "form/11/" + Esc(transId); }
        public static string UpsertRecordPath() { return "form/17"; }

        public static string FileUploadPath(string formId, string fieldId, string transId, string rowKey, int sequence)
        {
            return "image/3/" + Esc(formId) + "/" + Esc(fieldId) + "/" + Esc(transId) + "/" + sequence.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(rowKey) ? string.Empty : "?row=" + Uri.EscapeDataString(rowKey));
        }

        public static string FileDownloadPath(string formId, string fieldId, string transId, string rowKey)
        {
            return "image/3/" + Esc(formId) + "/" + Esc(fieldId) + "/" + Esc(transId)
                + (string.IsNullOrEmpty(rowKey) ? string.Empty : "?row=" + Uri.EscapeDataString(rowKey));
        }

        /// <summary>The form/17 body: the record (new when transId is null) and its field values.</summary>
        public static string BuildUpsertRecordBody(string subjectId, string transId, string formId, string intervalId, string siteId, IEnumerable<TrialKitFieldValue> values)
        {
            var body = new JObject
            {
                ["sub_id"] = subjectId,
                ["form_id"] = formId,
                ["field_value_list"] = new JArray((values ?? Enumerable.Empty<TrialKitFieldValue>()).Select(v => new JObject
                {
                    ["fld_id"] = v.FieldId,
                    ["fld_name"] = v.FieldName,
                    ["fld_value"] = v.Value ?? string.Empty
                }))
            };
            if (!string.IsNullOrWhiteSpace(transId))
                body["trans_id"] = transId;
            if (!string.IsNullOrWhiteSpace(intervalId))
                body["int_id"] = intervalId;
            if (!string.IsNullOrWhiteSpace(siteId))
                body["site_id"] = siteId;
            return body.ToString(Formatting.None);
        }

        private static string Esc(string part)
        {
            return Uri.EscapeDataString((part ?? string.Empty).Trim());
        }
    }

    /// <summary>One field value of a form record write.</summary>
    public sealed class TrialKitFieldValue
    {
        public TrialKitFieldValue(string fieldId, string value, string fieldName)
        {
            FieldId = fieldId;
            Value = value;
            FieldName = fieldName;
        }

        public string FieldId { get; }
        public string Value { get; }
        public string FieldName { get; }
    }

    /// <summary>Setting keys for names read back from the study (form names, field labels, date fields).</summary>
    internal static class TrialKitNameCache
    {
        public static string FormKeyFor(string formId) { return "trialkitname_form_" + (formId ?? string.Empty).Trim(); }
        public static string FieldKeyFor(string formId, string fieldId) { return "trialkitname_field_" + (formId ?? string.Empty).Trim() + "_" + (fieldId ?? string.Empty).Trim(); }
        public static string VisitDateFieldKeyFor(string formId) { return "trialkitname_vdfield_" + (formId ?? string.Empty).Trim(); }
        public static string VisitDateFieldNameKeyFor(string formId) { return "trialkitname_vdfieldname_" + (formId ?? string.Empty).Trim(); }
    }
}
