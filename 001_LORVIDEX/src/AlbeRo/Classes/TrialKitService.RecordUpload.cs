/*
 * Sends photos and record updates for one upload to the TrialKit host and runs read-back checks on
 * the results. Every host request goes through HostCallAsync, with paths and bodies built by
 * TrialKitWire. An upload flows from UploadIntentAsync, which stamps the intent, into
 * UploadFileAsync, which posts the multipart request. Only after that post succeeds are the
 * journal, the summary and the mUploadMs running total updated. ResaveRecordAsync reads a saved
 * record back, rebuilds its field list with the target field marked, and posts it again. The
 * smaller helpers turn failures into null, false or a note, so callers can keep going.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class TrialKitService
    {
        /// <summary>
        /// Reports its outcome twice: as a bool, and as a phrase appended to notes. Neither
        /// exception type reaches the caller.
        /// </summary>
        private async Task<bool> CheckPhotoDownloadAsync(string formId, string fieldId, string transId, StringBuilder notes)
        {
            try
            {
                // All three ids are needed to build the download path, so if any is blank no
                // request is made.
                if (string.IsNullOrWhiteSpace(formId) || string.IsNullOrWhiteSpace(fieldId) || string.IsNullOrWhiteSpace(transId))
                {
                    notes.Append("photo download check skipped");
                    return false;
                }
                JToken token = await HostCallAsync(HttpMethod.Get, TrialKitWire.FileDownloadPath(formId, fieldId, transId, null));
                // Any token whose text is non-empty counts as a stored file. A null token yields
                // null through ?. and takes the false branch.
                if (!string.IsNullOrEmpty(token?.ToString()))
                {
                    notes.Append("photo download (GET image/3) returned a stored file");
                    return true;
                }
                notes.Append("photo download (GET image/3) returned nothing");
                return false;
            }
            catch (TrialKitApiException ex)
            {
                StringBuilder stringBuilder = notes.Append("photo download (GET image/3) failed");
                string value;
                // A 404 status would produce "... failed (HTTP 404)". If Facts or its status is
                // missing, nothing follows the phrase.
                if (ex.Facts != null && ex.Facts.HttpStatus.HasValue)
                {
                    value = " (HTTP " + ex.Facts.HttpStatus.Value + ")";
                }
                else
                {
                    value = "";
                }
                stringBuilder.Append(value);
                return false;
            }
            catch (Exception ex)
            {
                // The message is scrubbed and cut to 120 characters before it is added to the
                // notes.
                notes.Append("photo download (GET image/3) failed: ").Append(Truncate(Scrub(ex.Message), 120));
                return false;
            }
        }

        /// <summary>
        /// A blank interval id becomes null, so callers only need a null test. Only
        /// TrialKitApiException is swallowed; any other exception propagates.
        /// </summary>
        private async Task<string> ReadRecordIntervalIdAsync(string transId)
        {
            try
            {
                JToken record = await HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(transId));
                string intervalId = sParser.GetRecordIntervalId(record);
                return (!string.IsNullOrWhiteSpace(intervalId)) ? intervalId : null;
            }
            catch (TrialKitApiException)
            {
                return null;
            }
        }

        /// <summary>
        /// Signs in first. A 401 or 403 returns null, which lets callers tell lack of access apart
        /// from a real list. Other API errors are rethrown.
        /// </summary>
        private async Task<List<TrialKitScheduledForm>> GetScheduledFormsAsync(string subjectId)
        {
            try
            {
                await EnsureSignedInAsync();
                return ExtractScheduledForms(await HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectVisitsPath(subjectId)));
            }
            catch (TrialKitApiException ex)
            {
                if (ex.Facts != null && (ex.Facts.HttpStatus == 401 || ex.Facts.HttpStatus == 403))
                {
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// The bare catch turns every failure into null, so a null result does not say why the
        /// listing failed.
        /// </summary>
        private async Task<List<TrialKitSiteRecord>> ListSitesAsync()
        {
            try
            {
                return CacheSiteDirectory(await HostCallAsync(HttpMethod.Get, TrialKitWire.ListSitesPath()));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing unless App.aTrialKitCompleteForms is set. Failures are logged as telemetry
        /// and never rethrown, so a failed re-save cannot fail the upload that triggered it.
        /// </summary>
        private async Task ResaveRecordAsync(string transId, string formId, string fieldId, string fallbackRecordDate, string subjectId)
        {
            try
            {
                if (!App.aTrialKitCompleteForms)
                {
                    return;
                }
                JToken record = await HostCallAsync(HttpMethod.Get, TrialKitWire.ReadRecordPath(transId));
                string intervalId = sParser.GetRecordIntervalId(record);
                // The upsert body needs the record's interval id, so without one the re-save is
                // logged as skipped.
                if (string.IsNullOrWhiteSpace(intervalId))
                {
                    App.LogTelemetry("TrialKitSync record re-save skipped", null, new Dictionary<string, string>
                    {
                        {
                            "transId",
                            transId ?? string.Empty
                        },
                        {
                            "formId",
                            formId ?? string.Empty
                        },
                        {
                            "reason",
                            "record int_id not readable via form/11"
                        }
                    });
                    return;
                }
                // The visit-date field id comes from the discovered-name cache first, then from
                // the record itself, and only then falls back to the literal "2".
                string visitDateFieldId = DiscoveredName(TrialKitNameCache.VisitDateFieldKeyFor(formId)) ?? TryExtractVisitDateFieldId(record) ?? "2";
                // A null fieldId becomes empty, so no entry matches it and the append step below
                // is skipped.
                string targetFieldId = (fieldId ?? string.Empty).Trim();
                List<TrialKitFieldValue> fieldValues = new List<TrialKitFieldValue>();
                bool targetFieldSeen = false;
                foreach (TrialKitSavedFieldEntry current in sParser.GetSavedFieldEntries(record))
                {
                    string entryFieldId = current.FieldId;
                    string fieldName = current.FieldName;
                    string fieldValue = current.FieldValue;
                    // Ids are compared case-insensitively, and the target check runs first, so it
                    // wins if the target is also the visit-date field. Example with visit-date id
                    // 2, target "7" and fallback d: saved (2,"") and (7,"f") become (2,d) and
                    // (7,"t").
                    if (string.Equals(entryFieldId, targetFieldId, StringComparison.OrdinalIgnoreCase))
                    {
                        fieldValue = "t";
                        targetFieldSeen = true;
                    }
                    else if (string.Equals(entryFieldId, visitDateFieldId, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(fieldValue) && !string.IsNullOrWhiteSpace(fallbackRecordDate))
                    {
                        fieldValue = fallbackRecordDate;
                    }
                    fieldValues.Add(new TrialKitFieldValue(entryFieldId, fieldValue, fieldName));
                }
                // If the target field was never saved, it is appended with "t". Its name is looked
                // up from the record.
                if (!targetFieldSeen && targetFieldId.Length > 0)
                {
                    fieldValues.Add(new TrialKitFieldValue(targetFieldId, "t", TryExtractFieldObjectName(record, targetFieldId)));
                }
                // With no field values there is nothing to upsert, so no request is sent.
                if (fieldValues.Count == 0)
                {
                    return;
                }
                string body = TrialKitWire.BuildUpsertRecordBody(subjectId, transId, formId, intervalId, null, fieldValues);
                JToken response = await HostCallAsync(HttpMethod.Post, TrialKitWire.UpsertRecordPath(), JsonContent(body));
                // The returned form status is only logged, not checked.
                string formStatusOrUnknown = sParser.GetFormStatusOrUnknown(response);
                App.LogTelemetry("TrialKitSync record re-saved", null, new Dictionary<string, string>
                {
                    {
                        "transId",
                        transId ?? string.Empty
                    },
                    {
                        "formId",
                        formId ?? string.Empty
                    },
                    {
                        "formStatus",
                        formStatusOrUnknown
                    }
                });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKitSync record re-save skipped", ex, new Dictionary<string, string>
                {
                    {
                        "transId",
                        transId ?? string.Empty
                    },
                    {
                        "formId",
                        formId ?? string.Empty
                    }
                });
            }
        }

        /// <summary>
        /// Sign-in happens before the form and field ids are checked, so a missing setting is
        /// raised only after signing in.
        /// </summary>
        private async Task UploadFileAsync(string transId, StorageFile file, int sequence, string formId, string fieldId, string displayFileName)
        {
            await EnsureSignedInAsync();
            if (string.IsNullOrWhiteSpace(formId))
            {
                throw MissingSetting("formid");
            }
            if (string.IsNullOrWhiteSpace(fieldId))
            {
                throw MissingSetting("fieldid");
            }
            byte[] array;
            // The whole file is buffered into a byte array before the request is built.
            using (Stream stream = await file.OpenStreamForReadAsync())
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    await stream.CopyToAsync(buffer);
                    array = buffer.ToArray();
                }
            }
            string fileName = string.IsNullOrWhiteSpace(displayFileName) ? file.Name : displayFileName;
            MultipartFormDataContent multipart = new MultipartFormDataContent();
            ByteArrayContent byteArrayContent = new ByteArrayContent(array);
            // The quote characters are added by hand around both the part name and the file name.
            byteArrayContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"\"",
                FileName = "\"" + fileName + "\""
            };
            multipart.Add(byteArrayContent);
            // The sequence goes into the path, so each photo in one record gets its own upload
            // slot.
            string path = TrialKitWire.FileUploadPath(formId, fieldId, transId, null, sequence);
            try
            {
                JToken token = await WithPhase("upload", () => HostCallAsync(HttpMethod.Post, path, multipart));
                App.LogTelemetry("TrialKitSync upload response", null, new Dictionary<string, string>
                {
                    {
                        "endpoint",
                        path
                    },
                    {
                        "fileName",
                        fileName
                    },
                    {
                        "responseBody",
                        Truncate(Scrub((token == null) ? "(empty)" : token.ToString()), TelemetryPropertyCap)
                    }
                });
            }
            catch (TrialKitApiException ex)
            {
                // Fills in the form and field ids only where the exception lacks them. The payload
                // summary is always overwritten with the storage file's name, not the display
                // name, before the original exception is rethrown.
                if (ex.Facts.FormId == null)
                {
                    ex.Facts.FormId = formId;
                }
                if (ex.Facts.FieldId == null)
                {
                    ex.Facts.FieldId = fieldId;
                }
                ex.Facts.PayloadSummary = "\"" + file.Name + "\" (multipart photo upload)";
                throw;
            }
        }

        /// <summary>
        /// VendorRecordKey and Sequence are set on the intent before the upload. If the upload
        /// throws, the intent keeps them, but its status, journal entry, summary count and
        /// mUploadMs are left unchanged.
        /// </summary>
        private async Task<TrialKitPendingProof> UploadIntentAsync(EdcUploadIntent intent, StorageFile file, string transId, int sequence, EdcUploadJournal journal, TrialKitPushSummary summary, Action<string> updateStatus)
        {
            updateStatus?.Invoke("TrialKit: uploading " + intent.FileName + "...");
            Stopwatch stopwatch = Stopwatch.StartNew();
            intent.VendorRecordKey = transId;
            intent.Sequence = sequence;
            // The name sent to the host is derived from the intent's file name and the sequence,
            // not taken from the storage file.
            string fileName = PresentedUploadName(intent.FileName, sequence);
            await UploadFileAsync(transId, file, sequence, intent.FormKey, intent.FieldKey, fileName);
            intent.Status = "uploaded";
            journal.Append(intent);
            summary.Uploaded++;
            stopwatch.Stop();
            // The same elapsed time is added to the running total and returned in the proof, which
            // is marked as a new upload.
            mUploadMs += stopwatch.ElapsedMilliseconds;
            return new TrialKitPendingProof
            {
                Intent = intent,
                UploadMs = stopwatch.ElapsedMilliseconds,
                IsNewUpload = true
            };
        }
    }
}
