/*
 * Reads records back from the host to confirm a form by its names, checks whether a saved record
 * mentions an uploaded file, finds the record whose visit date matches a capture day, and keeps
 * copies of upload files in a local edc/outbox folder. Host reads go through HostCallAsync with
 * paths from TrialKitWire. Names found in a record are stored with CacheDiscoveredName under
 * TrialKitNameCache keys, and FindRecordForCaptureDayAsync reuses the cached visit-date field id.
 * PeekVisitScheduleAsync is static, builds its own service and shares a time-limited cache guarded
 * by sVisitPeekLock. Most failures end in null, false or an early return with a note or telemetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using Windows.ApplicationModel;
using Windows.Storage;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.DataTransfer;

namespace AlbeRo.Classes
{
    public sealed partial class TrialKitService
    {
        /// <summary>
        /// Reads the newest record of the checked form, caches any visit-date field id and name,
        /// form name and photo field label found in it, and adds a success step to the report only
        /// when a form name or field label was found.
        /// </summary>
        private async Task ConfirmFormByNameAsync(JToken records, TrialKitFormCheck check, StringBuilder tech, TrialKitTestReport report)
        {
            // With no transaction for the form the method returns without writing any note.
            string transId = sParser.NewestTransId(records, check.FormId);
            if (transId == null)
            {
                return;
            }

            JToken record;
            try
            {
                record = await HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(transId), null);
            }
            catch (Exception ex)
            {
                // A failed read is noted in the technical log with a scrubbed message and ends the
                // check without a report step.
                tech.AppendLine("form/11/" + transId + ": name readback skipped (" + Scrub(ex.Message) + ")");
                return;
            }

            // The visit-date field is cached before the name check, so it is kept even when the
            // method later returns for lack of form or field names.
            string dateFieldId = TryExtractVisitDateFieldId(record);
            if (dateFieldId != null)
            {
                CacheDiscoveredName(TrialKitNameCache.VisitDateFieldKeyFor(check.FormId), dateFieldId);
                string dateFieldName = TryExtractFieldObjectName(record, dateFieldId);
                if (dateFieldName != null)
                {
                    CacheDiscoveredName(TrialKitNameCache.VisitDateFieldNameKeyFor(check.FormId), dateFieldName);
                }
            }

            string formName = TryExtractFormName(record);
            string fieldLabel = TryExtractFieldLabel(record, check.FieldId);
            if (formName == null && fieldLabel == null)
            {
                tech.AppendLine("form/11/" + transId + ": no recognizable form/field names. " + DescribeToken(record));
                return;
            }

            if (formName != null)
            {
                CacheDiscoveredName(TrialKitNameCache.FormKeyFor(check.FormId), formName);
            }
            if (fieldLabel != null)
            {
                CacheDiscoveredName(TrialKitNameCache.FieldKeyFor(check.FormId, check.FieldId), fieldLabel);
            }

            // Example: form name Visit, label Photo and field 5 give “Visit” · photo field 5 =
            // “Photo”. Without a form name the detail starts at "photo field" with no separator.
            string detail = formName != null ? "“" + formName + "”" : string.Empty;
            if (fieldLabel != null)
            {
                detail = detail + (detail.Length > 0 ? " · " : string.Empty) + "photo field " + check.FieldId + " = “" + fieldLabel + "”";
            }

            report.Steps.Add(new TrialKitTestStep
            {
                Ok = true,
                Label = "Confirmed form " + check.FormId + " by name",
                Detail = detail
            });
            tech.AppendLine("form/11/" + transId + ": form name '" + (formName ?? "?") + "', field label '" + (fieldLabel ?? "?") + "' — cached.");
        }

        /// <summary>
        /// Copies the export file into the outbox as intentId_fileName, replacing any earlier copy.
        /// A null outbox or a missing source file is a silent no-op, and copy errors go to
        /// telemetry instead of being thrown.
        /// </summary>
        private static async Task CopyToOutboxAsync(StorageFolder outbox, TrialKitExportEntry entry, EdcUploadIntent intent)
        {
            if (outbox == null)
            {
                return;
            }

            try
            {
                StorageFile file = await entry.Folder.TryGetItemAsync(entry.FileName) as StorageFile;
                if (file == null)
                {
                    return;
                }
                await file.CopyAsync(outbox, intent.IntentId + "_" + intent.FileName, NameCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKitSync outbox copy failed", ex, new Dictionary<string, string>
                {
                    { "fileName", intent.FileName },
                    { "intentId", intent.IntentId }
                }, null);
            }
        }

        /// <summary>
        /// Creates or opens LocalFolder\edc\outbox. It returns null on failure, which
        /// CopyToOutboxAsync treats as nothing to do.
        /// </summary>
        private static async Task<StorageFolder> GetOutboxFolderAsync()
        {
            try
            {
                StorageFolder edcFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("edc", CreationCollisionOption.OpenIfExists);
                return await edcFolder.CreateFolderAsync("outbox", CreationCollisionOption.OpenIfExists);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKitSync outbox unavailable", ex, null, null);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the record's JSON text holds file evidence according to
        /// TrialKitReadbackCheck. Each path appends exactly one fragment to notes, with no line
        /// break, so callers can join it into a longer note.
        /// </summary>
        private async Task<bool> CheckRecordValuesAsync(string transId, string fileName, StringBuilder notes)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(transId) || string.IsNullOrWhiteSpace(fileName))
                {
                    notes.Append("record values check skipped");
                    return false;
                }

                JToken record = await HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(transId), null);
                // A null record gives null JSON, which falls through to the "carry no file names"
                // note.
                string json = record?.ToString();
                if (json != null && TrialKitReadbackCheck.TryFindFileEvidence(json, fileName, out string evidence))
                {
                    notes.Append("record values (form/11): ").Append(evidence);
                    return true;
                }

                notes.Append("record values (form/11) carry no file names");
                return false;
            }
            catch (TrialKitApiException ex)
            {
                // The HTTP status is added only when the exception carries one. Other errors add
                // the scrubbed message, cut to 120 characters.
                notes.Append("record values (form/11) read failed")
                     .Append(ex.Facts == null || !ex.Facts.HttpStatus.HasValue
                         ? ""
                         : " (HTTP " + ex.Facts.HttpStatus.Value.ToString() + ")");
                return false;
            }
            catch (Exception ex)
            {
                notes.Append("record values (form/11) read failed: ").Append(Truncate(Scrub(ex.Message), 120));
                return false;
            }
        }

        /// <summary>
        /// Returns the record id and interval id of the first record, taken from the highest id
        /// down, whose saved visit date equals captureDay. It returns null when nothing matches or
        /// the record list cannot be read.
        /// </summary>
        private async Task<KeyValuePair<string, string>?> FindRecordForCaptureDayAsync(string subjectId, string formId, DateTime captureDay)
        {
            try
            {
                JToken records = await HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectRecordsPath(subjectId, formId), null);
                List<KeyValuePair<long, string>> stubs = sParser.CollectRecordStubsForForm(records, formId);
                if (stubs.Count == 0)
                {
                    return null;
                }

                // Sorts the stubs by key in descending order, so the highest record ids are read
                // first.
                stubs.Sort((left, right) => right.Key.CompareTo(left.Key));
                string cachedDateFieldId = DiscoveredName(TrialKitNameCache.VisitDateFieldKeyFor(formId));
                int reads = 0;

                foreach (KeyValuePair<long, string> stub in stubs)
                {
                    // Reads at most 8 records. A read that fails still counts, because reads is
                    // incremented before the call.
                    if (reads >= 8)
                    {
                        break;
                    }
                    reads++;

                    JToken record;
                    try
                    {
                        record = await HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(stub.Key.ToString()), null);
                    }
                    catch (TrialKitApiException)
                    {
                        // A failed single-record read skips only that record.
                        continue;
                    }

                    // Uses the cached date field id first, then one found in this record, then the
                    // literal "2".
                    string dateFieldId = cachedDateFieldId ?? TryExtractVisitDateFieldId(record) ?? "2";
                    // Only the date parts are compared, so the time of day is ignored. A value
                    // that does not parse skips the record.
                    if (TrialKitSchedule.TryParseTrialKitDate(sParser.FindSavedFieldValue(record, dateFieldId), out DateTime savedDate)
                        && savedDate.Date == captureDay.Date)
                    {
                        string intervalId = sParser.GetRecordIntervalId(record);
                        return new KeyValuePair<string, string>(stub.Key.ToString(), intervalId);
                    }
                }

                return null;
            }
            catch (TrialKitApiException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the intent has no path or when the file cannot be opened for any
        /// reason.
        /// </summary>
        private static async Task<StorageFile> TryGetIntentFileAsync(EdcUploadIntent intent)
        {
            try
            {
                if (string.IsNullOrEmpty(intent.FilePath))
                {
                    return null;
                }
                return await StorageFile.GetFileFromPathAsync(intent.FilePath);
            }
            catch
            {
                return null;
            }
        }

        private static async Task<StorageFile> TryGetOutboxFileAsync(EdcUploadIntent intent)
        {
            try
            {
                string path = OutboxPathFor(intent);
                // Checks for the file before the storage call, so a missing outbox copy returns
                // null without going through an exception.
                if (!File.Exists(path))
                {
                    return null;
                }
                return await StorageFile.GetFileFromPathAsync(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached schedule while it is younger than VisitPeekTtl. Otherwise it resolves
        /// the subject and reads its schedule through a new service instance.
        /// </summary>
        internal static async Task<TrialKitVisitPeekReadResult> PeekVisitScheduleAsync(string emrId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(emrId))
                {
                    return null;
                }

                // The id is normalized and upper-cased, so ids that differ only in case or format
                // share one cache entry.
                string cacheKey = TrialKitSubjectIdRule.Normalize(emrId).ToUpperInvariant();
                lock (sVisitPeekLock)
                {
                    if (sVisitPeekCache.TryGetValue(cacheKey, out CachedVisitSchedule cached)
                        && DateTime.UtcNow - cached.WhenUtc < VisitPeekTtl)
                    {
                        return new TrialKitVisitPeekReadResult { SubjectFound = true, Rows = cached.Rows };
                    }
                }

                List<TrialKitScheduledForm> rows = null;
                var service = new TrialKitService();
                TrialKitSubjectResolution resolution = await service.ResolveSubjectAsync(emrId);
                bool subjectFound = resolution != null && resolution.Found;
                if (subjectFound)
                {
                    rows = await service.TryReadScheduleAsync(resolution.SubjectKey);
                }

                // Only non-empty schedules are cached, so an empty result is fetched again on the
                // next call.
                if (rows != null && rows.Count > 0)
                {
                    lock (sVisitPeekLock)
                    {
                        sVisitPeekCache[cacheKey] = new CachedVisitSchedule { Rows = rows, WhenUtc = DateTime.UtcNow };
                    }
                }

                // A found subject with an empty schedule still returns a result with zero rows. A
                // missing subject or a null schedule returns null.
                if (!subjectFound || rows == null)
                {
                    return null;
                }
                return new TrialKitVisitPeekReadResult { SubjectFound = true, Rows = rows };
            }
            catch (Exception ex)
            {
                // The telemetry call is wrapped so that a logging failure cannot escape. Any error
                // ends in null.
                try
                {
                    App.LogTelemetry("TrialKit visit peek schedule read failed", ex, null, null);
                }
                catch
                {
                }
                return null;
            }
        }
    }
}
