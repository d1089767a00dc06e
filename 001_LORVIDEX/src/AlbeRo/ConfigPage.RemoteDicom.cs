/*
 * Handles the remote DICOM and DICOMweb parts of the configuration page. It decides whether a
 * remote retrieve can be answered from instances already kept locally, and it wires the buttons
 * that reload sources and endpoints, run QIDO-RS study searches and WADO-RS instance retrieves,
 * and create, save and verify remote SCP sources. The retained-restore helpers share the last
 * study detail response in mLastRemoteStudyDetailResponse and the UID boxes of the retrieve form:
 * TryGetRemoteRetrieveKnownDuplicateSummary picks the target instances,
 * IsRemoteRetrieveTargetSetCompleteForRetainedRestore checks that they cover the whole request,
 * and BuildRemoteRetrieveRetainedRestoreResponse turns the saved ones into a result tagged so
 * IsRemoteRetrieveRetainedRestoreResult can recognise it. The DICOMweb handlers build criteria
 * from the form, run the ConfigService call through Task.Run, trace it, describe it, record it on
 * the endpoint and then reload the endpoint list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Finds the instances in the last study detail response that match the Study, Series and
        /// SOP UIDs typed into the retrieve form, and counts how many of them are already saved
        /// locally. The Study UID is required, while an empty Series or SOP box matches any value.
        /// Comparison uses normalized text and ignores case. Returns true only when at least one
        /// instance matches. For example, three matching instances with two saved give a known
        /// count of 3 and a saved count of 2.
        /// </summary>
        private bool TryGetRemoteRetrieveKnownDuplicateSummary(out int knownTargetCount, out int savedTargetCount, out IReadOnlyList<RemoteDicomInstanceDetail> targetInstances)
        {
            // All outputs are set before any early return, so a false result always comes with
            // zero counts and an empty list rather than unassigned values.
            knownTargetCount = 0;
            savedTargetCount = 0;
            targetInstances = Array.Empty<RemoteDicomInstanceDetail>();

            // The null-conditional read makes a missing study detail response behave like one with
            // no instances.
            IReadOnlyList<RemoteDicomInstanceDetail> instances = mLastRemoteStudyDetailResponse?.Instances;
            if (instances == null || instances.Count == 0)
            {
                return false;
            }

            string studyInstanceUid = NormalizeConfigText(txtRemoteScuRetrieveStudyInstanceUid.Text);
            string seriesInstanceUid = NormalizeConfigText(txtRemoteScuRetrieveSeriesInstanceUid.Text);
            string sopInstanceUid = NormalizeConfigText(txtRemoteScuRetrieveSopInstanceUid.Text);
            // Without a study UID there is nothing to scope the match to, so no duplicate summary
            // is produced.
            if (string.IsNullOrWhiteSpace(studyInstanceUid))
            {
                return false;
            }

            // Null instances are dropped first so the later filters can read their properties.
            // Each filter then narrows the set in turn: study always, and series and SOP only when
            // their boxes hold text.
            List<RemoteDicomInstanceDetail> targets = instances
                .Where(instance => instance != null)
                .Where(instance => string.Equals(NormalizeConfigText(instance.StudyInstanceUid), studyInstanceUid, StringComparison.OrdinalIgnoreCase))
                .Where(instance => string.IsNullOrWhiteSpace(seriesInstanceUid)
                    || string.Equals(NormalizeConfigText(instance.SeriesInstanceUid), seriesInstanceUid, StringComparison.OrdinalIgnoreCase))
                .Where(instance => string.IsNullOrWhiteSpace(sopInstanceUid)
                    || string.Equals(NormalizeConfigText(instance.SopInstanceUid), sopInstanceUid, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The list is handed out even when it is empty, so callers can pass the same targets
            // on to the completeness check and the restore.
            targetInstances = targets;
            knownTargetCount = targets.Count;
            savedTargetCount = targets.Count(instance => instance.IsSavedLocally);
            return knownTargetCount > 0;
        }

        /// <summary>
        /// Decides whether the known targets make up the whole set the retrieve form asks for,
        /// which lets the retrieve be served from local copies. When a SOP UID is given, exactly
        /// one known target completes the set. Otherwise it sums MatchingInstanceCount over the
        /// relevant series rows (all rows, or only the row whose UID equals the Series box) and
        /// requires the known count to reach that sum. For example, two series reporting 4 and 6
        /// give 10, so 10 or more known targets pass and 9 fail.
        /// </summary>
        private bool IsRemoteRetrieveTargetSetCompleteForRetainedRestore(
            int knownTargetCount,
            IReadOnlyList<RemoteDicomInstanceDetail> targetInstances)
        {
            // An empty or absent target set can never count as complete.
            if (knownTargetCount <= 0 || targetInstances == null || targetInstances.Count == 0)
            {
                return false;
            }

            string seriesInstanceUid = NormalizeConfigText(txtRemoteScuRetrieveSeriesInstanceUid.Text);
            // A SOP UID narrows the request to a single instance, so the series counts are not
            // consulted.
            if (!string.IsNullOrWhiteSpace(NormalizeConfigText(txtRemoteScuRetrieveSopInstanceUid.Text)))
            {
                return knownTargetCount == 1;
            }

            // The series rows come from the same response whose instances
            // TryGetRemoteRetrieveKnownDuplicateSummary filtered, so both counts describe the same
            // study snapshot.
            IReadOnlyList<RemoteDicomSeriesDetail> seriesRows = mLastRemoteStudyDetailResponse?.Series;
            if (seriesRows == null || seriesRows.Count == 0)
            {
                return false;
            }

            IEnumerable<RemoteDicomSeriesDetail> relevantSeries = seriesRows
                .Where(series => series != null);
            if (!string.IsNullOrWhiteSpace(seriesInstanceUid))
            {
                relevantSeries = relevantSeries.Where(series =>
                    string.Equals(NormalizeConfigText(series.SeriesInstanceUid), seriesInstanceUid, StringComparison.OrdinalIgnoreCase));
            }

            // The rows are materialized once so that the emptiness check, the null-count check and
            // the sum all work over the same rows.
            RemoteDicomSeriesDetail[] relevantSeriesRows = relevantSeries.ToArray();
            // If any relevant series lacks a reported count, the expected total is unknown, so the
            // method answers false instead of guessing.
            if (relevantSeriesRows.Length == 0 || relevantSeriesRows.Any(series => !series.MatchingInstanceCount.HasValue))
            {
                return false;
            }

            // Negative counts are clamped to zero before summing. A total of zero is treated as
            // not complete even though any known count would reach it.
            int expectedInstanceCount = relevantSeriesRows.Sum(series => Math.Max(0, series.MatchingInstanceCount.Value));
            return expectedInstanceCount > 0 && knownTargetCount >= expectedInstanceCount;
        }

        /// <summary>
        /// Builds a retrieve result that stands for serving the request from locally saved copies
        /// instead of a network retrieve. Only saved instances that have a retained file path
        /// become rows. Attempted stays false and the received, registered and accepted counts stay
        /// zero. The restored rows are counted in SkippedAlreadySavedInstanceCount, and Succeeded
        /// is true only when at least one row was built.
        /// </summary>
        private static RemoteDicomRetrieveResult BuildRemoteRetrieveRetainedRestoreResponse(
            IEnumerable<RemoteDicomInstanceDetail> targetInstances)
        {
            // A null input is treated as empty. Rows for which
            // BuildRemoteRetrieveRetainedRestoreInstance returns null (no retained path) are
            // dropped after the projection.
            List<RemoteDicomRetrievedInstance> restoredInstances = (targetInstances ?? Enumerable.Empty<RemoteDicomInstanceDetail>())
                .Where(instance => instance != null && instance.IsSavedLocally)
                .Select(BuildRemoteRetrieveRetainedRestoreInstance)
                .Where(instance => instance != null)
                .ToList();

            // FailureDetail carries the marker that IsRemoteRetrieveRetainedRestoreResult compares
            // against, so the two string literals must stay identical for the result to be
            // recognised.
            return new RemoteDicomRetrieveResult
            {
                Attempted = false,
                Succeeded = restoredInstances.Count > 0,
                FailureDetail = "retained-restore-from-local",
                ResponseStatus = "Local retained restore",
                SourceResolutionDetail = "retained-local-targets",
                ReceivedInstanceCount = 0,
                RegisteredInstanceCount = 0,
                AcceptedInstanceCount = 0,
                SkippedAlreadySavedInstanceCount = restoredInstances.Count,
                Instances = restoredInstances
            };
        }

        /// <summary>
        /// Rewrites the retained file of each saved target using the dataset ConfigService holds
        /// for its SOP Instance UID. An instance is skipped if it is null, not saved, has no stored
        /// dataset or an empty one, or has no retained file path. Write errors are absorbed one
        /// instance at a time, so one bad file does not stop the others.
        /// </summary>
        private static async Task RefreshRemoteRetrieveTargetsFromRetainedIndexAsync(IEnumerable<RemoteDicomInstanceDetail> targetInstances)
        {
            foreach (RemoteDicomInstanceDetail instance in targetInstances ?? Enumerable.Empty<RemoteDicomInstanceDetail>())
            {
                if (instance == null || !instance.IsSavedLocally)
                {
                    continue;
                }

                // The dataset is looked up by SOP Instance UID. A null or zero-length array means
                // there is nothing to restore for that instance.
                byte[] dataset = ConfigService.ReadRegisteredDicomObjectDataset(instance.SopInstanceUid);
                if (dataset == null || dataset.Length == 0)
                {
                    continue;
                }

                string retainedFilePath = NormalizeConfigText(instance.LocalRetainedFilePath);
                if (string.IsNullOrWhiteSpace(retainedFilePath))
                {
                    continue;
                }

                try
                {
                    // File.Create truncates an existing file, so the retained copy is replaced in
                    // full rather than appended to.
                    using (Stream destination = File.Create(retainedFilePath))
                    {
                        // ConfigureAwait(false) lets later iterations resume on a pool thread. The
                        // loop reads no page controls, so leaving the UI context does not affect
                        // it.
                        await destination.WriteAsync(dataset, 0, dataset.Length).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Metadata and registry projection still proceed; hydration retry can recover the preview file later.
                }
            }
        }

        /// <summary>
        /// Maps one locally saved instance to a retrieved-instance row that is marked registered
        /// and already saved, with acceptance not yet attempted. The UIDs, retained path, source
        /// kind, app image id and content hash are copied as normalized text. Returns null when
        /// there is no retained file path, and the caller drops those nulls.
        /// </summary>
        private static RemoteDicomRetrievedInstance BuildRemoteRetrieveRetainedRestoreInstance(RemoteDicomInstanceDetail detail)
        {
            if (detail == null || string.IsNullOrWhiteSpace(detail.LocalRetainedFilePath))
            {
                return null;
            }

            // AcceptanceDetail marks the row as pending acceptance. All acceptance flags start
            // false so a later acceptance step can fill them in.
            return new RemoteDicomRetrievedInstance
            {
                SopInstanceUid = NormalizeConfigText(detail.SopInstanceUid),
                StudyInstanceUid = NormalizeConfigText(detail.StudyInstanceUid),
                SeriesInstanceUid = NormalizeConfigText(detail.SeriesInstanceUid),
                Registered = true,
                RetainedFilePath = NormalizeConfigText(detail.LocalRetainedFilePath),
                RetainedSourceKind = NormalizeConfigText(detail.LocalSourceKind),
                AppImageId = NormalizeConfigText(detail.LocalAppImageId),
                AlreadySavedLocally = true,
                SkippedBecauseAlreadySaved = false,
                LocalContentSha256 = NormalizeConfigText(detail.LocalContentSha256),
                AcceptanceAttempted = false,
                AcceptedIntoDradeZa = false,
                AlreadyPresentInDradeZa = false,
                AcceptanceDetail = "retained-restore-pending"
            };
        }

        /// <summary>
        /// Recognises a result built by BuildRemoteRetrieveRetainedRestoreResponse by its
        /// FailureDetail marker, ignoring case. A null response gives false.
        /// </summary>
        private static bool IsRemoteRetrieveRetainedRestoreResult(RemoteDicomRetrieveResult response)
        {
            return response != null
                && string.Equals(NormalizeConfigText(response.FailureDetail), "retained-restore-from-local", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// IsChecked is a nullable bool, so only an explicit true counts. An indeterminate state or
        /// a missing control both read as false.
        /// </summary>
        private bool IsRemoteScuAutoAcceptRetrieveSelected()
        {
            CheckBox checkBox = chkRemoteScuRegistryAutoAcceptRetrieve;
            return checkBox != null && checkBox.IsChecked == true;
        }

        /// <summary>
        /// Returns the parsed value only when it is a positive integer. Empty, non-numeric, zero or
        /// negative text, or a number too large for int, falls back to CirrusParkedPageSize. For
        /// example, "25" gives 25, while "0" and "abc" both give the fallback.
        /// </summary>
        private static int ParseRemoteQueryMaxResults(string rawValue)
        {
            int parsed;
            return int.TryParse(rawValue, out parsed) && parsed > 0
                ? parsed
                : CirrusParkedPageSize;
        }

        /// <summary>
        /// True when at least one of the three filters is an exact value, so an automated query is
        /// pinned to a concrete study, patient or accession rather than a pattern.
        /// </summary>
        private static bool HasStableRemoteScuAutomationFilter(string studyInstanceUid, string patientId, string accessionNumber)
        {
            return IsStableRemoteScuAutomationFilter(studyInstanceUid)
                || IsStableRemoteScuAutomationFilter(patientId)
                || IsStableRemoteScuAutomationFilter(accessionNumber);
        }

        /// <summary>
        /// A value counts only when it is non-blank after normalization and contains neither the *
        /// nor the ? wildcard. For example, "12345" passes while "123*" and "12?45" fail.
        /// </summary>
        private static bool IsStableRemoteScuAutomationFilter(string value)
        {
            string normalized = NormalizeConfigText(value);
            return !string.IsNullOrWhiteSpace(normalized)
                && normalized.IndexOf('*') < 0
                && normalized.IndexOf('?') < 0;
        }


        /// <summary>
        /// Reloads the remote SCP source list. On failure it logs the exception, sets the registry
        /// state text and shows a dialog. The inner try around the dialog keeps a dialog failure
        /// from escaping this async void handler.
        /// </summary>
        private async void btnRemoteScuReloadSources_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnRemoteScuReloadSources_Click) + " invoked");
                await ReloadRemoteScpSourcesAsync();
            }
            catch (Exception exc)
            {
                App.GetActiveTraceId();
                ConfigService.LogException(nameof(btnRemoteScuReloadSources_Click) + " failed", exc);

                txtRemoteScuSourceRegistryState.Text = "Remote source reload failed.";
                try { await ShowErrorMessageAsync("Remote source reload failed: " + exc.Message); } catch { }
            }
        }

        /// <summary>
        /// Reloads the DICOMweb endpoint cards, passing true as the same handlers below do after a
        /// query. On failure it updates the banner text and shows the error.
        /// </summary>
        private async void btnDicomWebReloadEndpoints_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnDicomWebReloadEndpoints_Click) + " invoked");
                await LoadDicomWebEndpointsAsync(true);
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnDicomWebReloadEndpoints_Click) + " failed", exc);
                txtDicomWebEndpointBannerStatus.Text = "DICOMweb endpoint reload failed.";
                try { await ShowErrorMessageAsync("DICOMweb endpoint reload failed: " + exc.Message); } catch { }
            }
        }

        /// <summary>
        /// Copies the shown audit text to the clipboard. Nothing is copied when the box is blank or
        /// still holds the exact placeholder sentence, so the literal here must match that
        /// placeholder word for word.
        /// </summary>
        private async void btnDicomWebCopyAuditPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnDicomWebCopyAuditPath_Click) + " invoked");
                if (!string.IsNullOrWhiteSpace(txtDicomWebQueryResponse.Text) && txtDicomWebQueryResponse.Text != "DICOMweb audit path will appear here after the next QIDO capture.")
                {
                    var package = new DataPackage();
                    package.SetText(txtDicomWebQueryResponse.Text);
                    Clipboard.SetContent(package);
                }
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnDicomWebCopyAuditPath_Click) + " failed", exc);
                try { await ShowErrorMessageAsync("Could not copy DICOMweb audit path: " + exc.Message); } catch { }
            }
        }

        /// <summary>
        /// Copies the selected card's endpoint ID into the endpoint box that both the search and
        /// retrieve criteria read. A cleared selection or a card without an ID leaves the box as it
        /// was.
        /// </summary>
        private void listViewDicomWebEndpointCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DicomWebEndpointPanelRow row = listViewDicomWebEndpointCards.SelectedItem as DicomWebEndpointPanelRow;
            if (row == null || string.IsNullOrWhiteSpace(row.EndpointId))
            {
                return;
            }

            txtDicomWebEndpointId.Text = row.EndpointId;
        }

        /// <summary>
        /// Runs a QIDO-RS study search. Invalid form input is shown in both the response box and
        /// the banner without calling the service. Otherwise the search runs on a worker thread,
        /// and its result is traced, described, saved as the endpoint's validation status, followed
        /// by an endpoint reload and a refill of the results list, in that order.
        /// </summary>
        private async void btnDicomWebStudySearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnDicomWebStudySearch_Click) + " invoked");

                DicomWebStudySearchCriteria criteria;
                string validationMessage;
                if (!TryBuildDicomWebStudySearchCriteria(out criteria, out validationMessage))
                {
                    txtDicomWebQueryResponse.Text = validationMessage;
                    txtDicomWebEndpointBannerStatus.Text = validationMessage;
                    return;
                }

                // The service call runs through Task.Run so the UI thread is not blocked. The
                // await resumes on the UI thread, where the controls below are updated.
                DicomWebStudySearchResponse response = await Task.Run(() => ConfigService.SearchDicomWebStudiesForWizard(criteria));
                // Every field uses null-conditional access, so a null response still logs as
                // attempted=false, succeeded=false, results=0 and "null" for the text fields. The
                // detail and audit parts each take the first non-null of two sources.
                ConfigService.LogTrace("Config.DicomWeb.QueryComplete: attempted=" + (response?.Attempted == true ? "true" : "false") +
                    ", succeeded=" + (response?.Succeeded == true ? "true" : "false") +
                    ", status=" + (NormalizeConfigText(response?.ResponseStatus) ?? "null") +
                    ", results=" + ((response?.ResultCount ?? 0).ToString()) +
                    ", detail=" + (NormalizeConfigText(response?.FailureDetail) ?? NormalizeConfigText(response?.EndpointResolutionDetail) ?? "null") +
                    ", audit=" + (NormalizeConfigText(response?.AuditCapture?.ArtifactFolderPath) ?? NormalizeConfigText(response?.AuditFolderPath) ?? "null"));

                txtDicomWebQueryResponse.Text = DescribeDicomWebStudySearchResponse(response);
                // The endpoint is marked verified only when the query was both attempted and
                // succeeded. A null, unattempted or failed response marks it verification-failed.
                UpdateDicomWebEndpointValidationStatus(
                    NormalizeConfigText(txtDicomWebEndpointId.Text),
                    response?.Attempted == true && response.Succeeded ? "verified" : "verification-failed",
                    BuildDicomWebStudySearchValidationDetail(response),
                    NormalizeConfigText(response?.AuditCapture?.ArtifactFolderPath) ?? NormalizeConfigText(response?.AuditFolderPath));
                // The reload comes after the validation status is saved, so the endpoint cards
                // show the new status. The results list is filled after that.
                await LoadDicomWebEndpointsAsync(true);
                ApplyDicomWebStudySearchResponse(response);
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnDicomWebStudySearch_Click) + " failed", exc);
                txtDicomWebQueryResponse.Text = "DICOMweb query failed: " + exc.Message;
                txtDicomWebEndpointBannerStatus.Text = "DICOMweb QIDO-RS fixture failed.";
                // On an exception the endpoint is marked failed with the exception message and no
                // audit path, because no response exists to take one from.
                UpdateDicomWebEndpointValidationStatus(
                    NormalizeConfigText(txtDicomWebEndpointId.Text),
                    "verification-failed",
                    exc.Message,
                    null);
                try { await ShowErrorMessageAsync("DICOMweb fixture query failed: " + exc.Message); } catch { }
            }
        }

        /// <summary>
        /// Runs a WADO-RS retrieve of one instance, following the same order as the study search:
        /// validate, call on a worker thread, trace, describe, record validation and reload
        /// endpoints. It has no results list to fill.
        /// </summary>
        private async void btnDicomWebRetrieve_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnDicomWebRetrieve_Click) + " invoked");

                DicomWebRetrieveInstanceCriteria criteria;
                string validationMessage;
                if (!TryBuildDicomWebRetrieveCriteria(out criteria, out validationMessage))
                {
                    txtDicomWebQueryResponse.Text = validationMessage;
                    txtDicomWebEndpointBannerStatus.Text = validationMessage;
                    return;
                }

                DicomWebRetrieveInstanceResponse response = await Task.Run(() => ConfigService.RetrieveDicomWebInstance(criteria));
                ConfigService.LogTrace("Config.DicomWeb.RetrieveComplete: attempted=" + (response?.Attempted == true ? "true" : "false") +
                    ", succeeded=" + (response?.Succeeded == true ? "true" : "false") +
                    ", status=" + (NormalizeConfigText(response?.ResponseStatus) ?? "null") +
                    ", retrieved=" + ((response?.RetrievedInstanceCount ?? 0).ToString()) +
                    ", registered=" + ((response?.RegisteredInstanceCount ?? 0).ToString()) +
                    ", detail=" + (NormalizeConfigText(response?.FailureDetail) ?? NormalizeConfigText(response?.EndpointResolutionDetail) ?? "null") +
                    ", audit=" + (NormalizeConfigText(response?.AuditCapture?.ArtifactFolderPath) ?? NormalizeConfigText(response?.AuditFolderPath) ?? "null"));

                txtDicomWebQueryResponse.Text = DescribeDicomWebRetrieveResponse(response);
                // Uses the same verified rule as the search: attempted and succeeded, otherwise
                // verification-failed.
                UpdateDicomWebEndpointValidationStatus(
                    NormalizeConfigText(txtDicomWebEndpointId.Text),
                    response?.Attempted == true && response.Succeeded ? "verified" : "verification-failed",
                    BuildDicomWebRetrieveValidationDetail(response),
                    NormalizeConfigText(response?.AuditCapture?.ArtifactFolderPath) ?? NormalizeConfigText(response?.AuditFolderPath));
                await LoadDicomWebEndpointsAsync(true);
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnDicomWebRetrieve_Click) + " failed", exc);
                txtDicomWebQueryResponse.Text = "DICOMweb WADO-RS retained ingest failed: " + exc.Message;
                txtDicomWebEndpointBannerStatus.Text = "DICOMweb WADO-RS retained ingest failed.";
                // As in the search handler, a thrown exception records verification-failed with
                // the message and no audit path.
                UpdateDicomWebEndpointValidationStatus(
                    NormalizeConfigText(txtDicomWebEndpointId.Text),
                    "verification-failed",
                    exc.Message,
                    null);
                try { await ShowErrorMessageAsync("DICOMweb WADO-RS retained ingest failed: " + exc.Message); } catch { }
            }
        }

        /// <summary>
        /// Loads the registered endpoint by ID and stamps its last validation status, its detail
        /// joined with the audit path, and the current local time in round-trip "o" format, then
        /// upserts it. An unknown ID returns without any change. Lookup and save run inside the
        /// scope from App.EnterUiSection, which is disposed when the block ends, including on the
        /// early return.
        /// </summary>
        private void UpdateDicomWebEndpointValidationStatus(
            string endpointId,
            string status,
            string detail,
            string auditPath)
        {
            try
            {
                using (App.EnterUiSection("ConfigPage.DicomWeb.SaveValidation"))
                {
                    DicomWebEndpoint endpoint = ConfigService.GetRegisteredDicomWebEndpoint(endpointId);
                    if (endpoint == null)
                    {
                        return;
                    }

                    endpoint.LastValidationStatus = NormalizeConfigText(status);
                    // The audit part is passed as null when no path is given, rather than as a
                    // bare "Audit " label.
                    endpoint.LastValidationDetail = JoinDisplayParts(" | ", new[]
                    {
                        NormalizeConfigText(detail),
                        string.IsNullOrWhiteSpace(auditPath) ? null : "Audit " + auditPath
                    });
                    endpoint.LastValidationAt = DateTimeOffset.Now.ToString("o");
                    ConfigService.UpsertRegisteredDicomWebEndpoint(endpoint);
                }
            }
            catch
            {
                // Validation status is operator convenience metadata; query/retrieve results remain the source of truth.
            }
        }

        /// <summary>
        /// Summarises a search for the endpoint's validation detail. The parts are a protocol
        /// label, then the status text or, when that is null, a positive HTTP code, then either
        /// results count over MaxResults on success or the first non-null failure or resolution
        /// detail. For example, success with no status text, HTTP 200 and 3 of 50 results gives
        /// "QIDO-RS", "200" and "results 3/50".
        /// </summary>
        private static string BuildDicomWebStudySearchValidationDetail(DicomWebStudySearchResponse response)
        {
            if (response == null)
            {
                return "QIDO-RS returned no response";
            }

            return JoinDisplayParts(" | ", new[]
            {
                "QIDO-RS",
                response.ResponseStatus ?? (response.HttpStatusCode > 0 ? response.HttpStatusCode.ToString() : null),
                response.Succeeded ? "results " + response.ResultCount + "/" + response.MaxResults : NormalizeConfigText(response.FailureDetail) ?? NormalizeConfigText(response.EndpointResolutionDetail)
            });
        }

        /// <summary>
        /// Same layout as the search summary, but on success the last part reports the retrieved
        /// and registered counts. For example, 1 retrieved and 1 registered gives "retrieved 1,
        /// registered 1".
        /// </summary>
        private static string BuildDicomWebRetrieveValidationDetail(DicomWebRetrieveInstanceResponse response)
        {
            if (response == null)
            {
                return "WADO-RS returned no response";
            }

            return JoinDisplayParts(" | ", new[]
            {
                "WADO-RS",
                response.ResponseStatus ?? (response.HttpStatusCode > 0 ? response.HttpStatusCode.ToString() : null),
                response.Succeeded ? "retrieved " + response.RetrievedInstanceCount + ", registered " + response.RegisteredInstanceCount : NormalizeConfigText(response.FailureDetail) ?? NormalizeConfigText(response.EndpointResolutionDetail)
            });
        }

        /// <summary>
        /// Only the endpoint ID is required here. Every other filter is passed as its normalized
        /// text, and MaxResults goes through ParseRemoteQueryMaxResults, so bad input falls back to
        /// the default instead of failing validation. Both outputs are cleared first so a false
        /// return leaves criteria null.
        /// </summary>
        private bool TryBuildDicomWebStudySearchCriteria(out DicomWebStudySearchCriteria criteria, out string validationMessage)
        {
            criteria = null;
            validationMessage = null;

            string endpointId = NormalizeConfigText(txtDicomWebEndpointId.Text);
            if (string.IsNullOrWhiteSpace(endpointId))
            {
                validationMessage = "Endpoint ID is required.";
                return false;
            }

            criteria = new DicomWebStudySearchCriteria
            {
                AuditSource = "ConfigPage.dicomweb-qido-fixture",
                EndpointId = endpointId,
                PatientId = NormalizeConfigText(txtDicomWebQidoPatientId.Text),
                PatientName = NormalizeConfigText(txtDicomWebQidoPatientName.Text),
                AccessionNumber = NormalizeConfigText(txtDicomWebQidoAccession.Text),
                StudyDate = NormalizeConfigText(txtDicomWebQidoStudyDate.Text),
                Modality = NormalizeConfigText(txtDicomWebQidoModality.Text),
                StudyInstanceUid = NormalizeConfigText(txtDicomWebStudyInstanceUid.Text),
                MaxResults = ParseRemoteQueryMaxResults(txtDicomWebQidoMaxResults.Text)
            };
            return true;
        }

        /// <summary>
        /// Requires endpoint ID, Study UID, Series UID and SOP UID, checked in that order, so the
        /// message names the first empty one. The criteria stay null on any failure.
        /// </summary>
        private bool TryBuildDicomWebRetrieveCriteria(out DicomWebRetrieveInstanceCriteria criteria, out string validationMessage)
        {
            criteria = null;
            validationMessage = null;

            string endpointId = NormalizeConfigText(txtDicomWebEndpointId.Text);
            string studyInstanceUid = NormalizeConfigText(txtDicomWebStudyInstanceUid.Text);
            string seriesInstanceUid = NormalizeConfigText(txtDicomWebSeriesInstanceUid.Text);
            string sopInstanceUid = NormalizeConfigText(txtDicomWebSopInstanceUid.Text);

            if (string.IsNullOrWhiteSpace(endpointId))
            {
                validationMessage = "Endpoint ID is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(studyInstanceUid))
            {
                validationMessage = "Study UID is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(seriesInstanceUid))
            {
                validationMessage = "Series UID is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                validationMessage = "SOP UID is required.";
                return false;
            }

            criteria = new DicomWebRetrieveInstanceCriteria
            {
                AuditSource = "ConfigPage.dicomweb-wado-fixture",
                EndpointId = endpointId,
                StudyInstanceUid = studyInstanceUid,
                SeriesInstanceUid = seriesInstanceUid,
                SopInstanceUid = sopInstanceUid
            };
            return true;
        }

        /// <summary>
        /// Turns the search results into display rows while trying to keep the previous selection.
        /// It selects the new row with the same study UID, ignoring case, or else the first row.
        /// When there are no rows, the selection becomes null.
        /// </summary>
        private void ApplyDicomWebStudySearchResponse(DicomWebStudySearchResponse response)
        {
            // A null response or a null Results list yields an empty row list, and null results
            // are skipped.
            List<DicomWebStudySearchPanelRow> rows = (response?.Results ?? new List<DicomWebStudySearchResult>())
                .Where(result => result != null)
                .Select(result => new DicomWebStudySearchPanelRow
                {
                    PatientSummary = JoinDisplayParts(" | ", new[] { result.PatientName, result.PatientId }),
                    StudySummary = JoinDisplayParts(" | ", new[] { result.StudyDescription, JoinDisplayParts(" ", new[] { result.StudyDate, result.StudyTime }) }),
                    ModalitySummary = JoinDisplayParts(" | ", new[] { result.ModalitiesInStudy, result.AccessionNumber, DescribeDicomWebStudyCountSummary(result) }),
                    StudyInstanceUid = result.StudyInstanceUid
                })
                .ToList();

            // The study UID of the selected row is read before ItemsSource is replaced, because
            // the old row object is not part of the new list and only its UID can be matched.
            string selectedStudyInstanceUid = (listViewDicomWebQidoResults.SelectedItem as DicomWebStudySearchPanelRow)?.StudyInstanceUid;
            listViewDicomWebQidoResults.ItemsSource = rows;
            // A blank previous UID matches nothing, so the first row is selected in that case.
            var selected = rows.FirstOrDefault(row =>
                !string.IsNullOrWhiteSpace(selectedStudyInstanceUid) &&
                string.Equals(row.StudyInstanceUid, selectedStudyInstanceUid, StringComparison.OrdinalIgnoreCase));
            listViewDicomWebQidoResults.SelectedItem = selected ?? rows.FirstOrDefault();
        }

        /// <summary>
        /// Builds the user-facing sentence for a search in three cases: not attempted, succeeded,
        /// or attempted but not completed. The audit path prefers the capture's artifact folder,
        /// then the response's folder, then "not captured". The HTTP part shows the status text
        /// when present, else the numeric code.
        /// </summary>
        private static string DescribeDicomWebStudySearchResponse(DicomWebStudySearchResponse response)
        {
            if (response == null)
            {
                return "DICOMweb QIDO-RS did not return a result.";
            }

            string auditPath = response.AuditCapture?.ArtifactFolderPath ?? response.AuditFolderPath ?? "not captured";
            string resolutionDetail = NormalizeConfigText(response.EndpointResolutionDetail);
            string responseStatus = NormalizeConfigText(response.ResponseStatus);
            string failureDetail = NormalizeConfigText(response.FailureDetail);

            if (!response.Attempted)
            {
                // For a rejected request the reason prefers the failure detail, then the
                // resolution detail, then the word "rejected".
                return "DICOMweb QIDO-RS was not attempted: " + (failureDetail ?? resolutionDetail ?? "rejected") + ". Audit: " + auditPath + ".";
            }

            if (response.Succeeded)
            {
                return string.Format(
                    "DICOMweb QIDO-RS completed. HTTP: {0}. Results: {1}/{2}. Audit: {3}.",
                    responseStatus ?? response.HttpStatusCode.ToString(),
                    response.ResultCount,
                    response.MaxResults,
                    auditPath);
            }

            // The failure reason prefers the failure detail, then the status text, then "unknown
            // failure".
            return "DICOMweb QIDO-RS did not complete: " + (failureDetail ?? responseStatus ?? "unknown failure") + ". HTTP: " + (responseStatus ?? response.HttpStatusCode.ToString()) + ". Audit: " + auditPath + ".";
        }

        /// <summary>
        /// Joins whichever counts are present, for example "4 series, 120 instances" or just "4
        /// series". Returns null when neither count is present, and null for a null result.
        /// </summary>
        private static string DescribeDicomWebStudyCountSummary(DicomWebStudySearchResult result)
        {
            if (result == null)
            {
                return null;
            }

            List<string> parts = new List<string>();
            if (result.NumberOfStudyRelatedSeries.HasValue)
            {
                parts.Add(result.NumberOfStudyRelatedSeries.Value + " series");
            }
            if (result.NumberOfStudyRelatedInstances.HasValue)
            {
                parts.Add(result.NumberOfStudyRelatedInstances.Value + " instances");
            }
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }

        /// <summary>
        /// Mirrors the search description for a WADO-RS retrieve. On success it inserts the ingest
        /// sentence from DescribeDicomWebRetrievedInstanceStatus before the audit path.
        /// </summary>
        private static string DescribeDicomWebRetrieveResponse(DicomWebRetrieveInstanceResponse response)
        {
            if (response == null)
            {
                return "DICOMweb WADO-RS did not return a result.";
            }

            string auditPath = response.AuditCapture?.ArtifactFolderPath ?? response.AuditFolderPath ?? "not captured";
            string resolutionDetail = NormalizeConfigText(response.EndpointResolutionDetail);
            string responseStatus = NormalizeConfigText(response.ResponseStatus);
            string failureDetail = NormalizeConfigText(response.FailureDetail);

            if (!response.Attempted)
            {
                return "DICOMweb WADO-RS was not attempted: " + (failureDetail ?? resolutionDetail ?? "rejected") + ". Audit: " + auditPath + ".";
            }

            if (response.Succeeded)
            {
                string ingestStatus = DescribeDicomWebRetrievedInstanceStatus(response.Instance);
                return "DICOMweb WADO-RS completed. HTTP: " + (responseStatus ?? response.HttpStatusCode.ToString()) + ". " + ingestStatus + " Audit: " + auditPath + ".";
            }

            return "DICOMweb WADO-RS did not complete retained ingest: " + (failureDetail ?? responseStatus ?? "unknown failure") + ". HTTP: " + (responseStatus ?? response.HttpStatusCode.ToString()) + ". Audit: " + auditPath + ".";
        }

        /// <summary>
        /// Checks the flags in priority order: skipped duplicate first, then newly registered, then
        /// already saved locally. An instance that is both skipped and registered therefore reports
        /// the skip. A null instance means nothing was retained.
        /// </summary>
        private static string DescribeDicomWebRetrievedInstanceStatus(DicomWebRetrievedInstanceResult instance)
        {
            if (instance == null)
            {
                return "No instance was retained.";
            }

            if (instance.SkippedBecauseAlreadySaved)
            {
                return "The fixture SOP was already retained locally; duplicate save/import was skipped.";
            }

            if (instance.Registered)
            {
                // The source kind defaults to "dicomweb-wado" when the instance carries none.
                return "Retained one new DICOM instance locally with source kind " + (instance.RetainedSourceKind ?? "dicomweb-wado") + ".";
            }

            if (instance.AlreadySavedLocally)
            {
                return "A retained local copy already exists for this SOP.";
            }

            return "Instance registration did not produce a retained local copy.";
        }

        /// <summary>
        /// Clears the list selection and resets every status text to the unsaved state.
        /// ResetRemoteSourceEditorDefaults then clears the editor fields for a new entry.
        /// </summary>
        private void btnRemoteScuNewSource_Click(object sender, RoutedEventArgs e)
        {
            listViewRemoteScuSources.SelectedItem = null;
            txtRemoteScuSourceWorkflowStatus.Text = "New source. Enter endpoint details, then save.";
            txtRemoteScuSelectedSourceTitle.Text = "New source";
            txtRemoteScuSelectedSourceStatus.Text = "Not saved yet.";
            txtRemoteScuSelectedSourceCapabilities.Text = "Server capability has not been checked.";
            txtRemoteScuSelectedSource.Text = "New source";
            txtRemoteScuSelectedObservedCapabilities.Text = "Server capability has not been checked.";
            txtRemoteScuSelectedConfiguredHints.Text = "Manual service/query-model checkboxes become fallback hints after the source is saved.";
            txtRemoteScuSelectedVerification.Text = "Not verified yet";
            txtRemoteScuSelectedNotes.Text = "Create or edit a package-local remote source entry, then click Save Source.";
            txtRemoteScuOperationStatus.Text = "Editing a new remote source entry.";
            // The colours are ARGB values: a translucent slate background and a translucent white
            // foreground for the "needs verification" badge.
            SetRemoteSourceVerificationResult(
                "Needs verification",
                "Save the source, then run Verify Remote AE.",
                Color.FromArgb(0x33, 0x40, 0x50, 0x68),
                Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
            ResetRemoteSourceEditorDefaults(createNew: true, clearTransient: true);
        }

        /// <summary>
        /// Loads the catalog profile keyed "generic-remote-pacs" into the editor.
        /// ConfigureAwait(true) keeps the continuation on the UI thread for the control updates
        /// that follow. The workflow status changes only when a source ID is present afterwards,
        /// and a failure of the closing dialog is ignored.
        /// </summary>
        private async void btnRemoteScuCreateGenericRemotePacsProfile_Click(object sender, RoutedEventArgs e)
        {
            await ApplyRemoteScpProfileToEditorAsync("generic-remote-pacs").ConfigureAwait(true);

            if (!string.IsNullOrWhiteSpace(txtRemoteScuSourceId.Text))
            {
                txtRemoteScuSourceWorkflowStatus.Text = "Generic Remote PACS profile loaded from the catalog. Save Source to persist configuration.";
            }

            try
            {
                await ShowMessageAsync("Generic Remote PACS profile loaded", "Review the destination AE Title, local identity, and ports, then save the source. The application does not invent vendor-specific remote settings.");
            }
            catch
            {
                // Informational status only.
            }
        }

        /// <summary>
        /// Builds a source from the editor and saves it on a worker thread. It then reloads the
        /// source list with the saved ID and reports the values returned by the save, not the
        /// editor's, so the status shows what was actually persisted.
        /// </summary>
        private async void btnRemoteScuSaveSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnRemoteScuSaveSource_Click) + " invoked");

                int storagePresentationContextLimit;
                int queryModelPresentationContextLimit;

                RemoteDicomScpSource source = BuildRemoteScpSourceFromEditor(out storagePresentationContextLimit, out queryModelPresentationContextLimit);
                RemoteDicomScpSource savedSource = await Task.Run(() => ConfigService.SaveRegisteredRemoteDicomScpSource(source));

                // Passing the saved ID lets the reload reselect the source that was just saved.
                await ReloadRemoteScpSourcesAsync(savedSource.SourceId);

                txtRemoteScuOperationStatus.Text = "Saved remote source '" + savedSource.SourceId + "'.";
                // The context figures read as storage presentation context limit over query model
                // presentation context limit, for example "Declared/offered contexts: 8/4." A
                // blank query model level list is shown as "-".
                txtRemoteScuSourceWorkflowStatus.Text =
                    "Source saved. Storage SCP: " + (savedSource.SupportsStorageScp ? "Yes" : "No") +
                    ". Query model levels: " + (string.IsNullOrWhiteSpace(savedSource.SupportedQueryModelLevels) ? "-" : savedSource.SupportedQueryModelLevels) +
                    ". Declared/offered contexts: " + savedSource.StoragePresentationContextLimit + "/" + savedSource.QueryModelPresentationContextLimit + ".";

                await ShowMessageAsync(
                    "Remote source saved",
                    "Source: " + savedSource.SourceId + "\n" +
                    "Destination AE Title: " + savedSource.RemoteCalledAeTitle + "\n" +
                    "Local Identity: " + savedSource.LocalCallingAeTitle + "\n" +
                    "Modes: " + DescribeEditableRemoteScpServiceProfile(savedSource));
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnRemoteScuSaveSource_Click) + " failed", exc);
                await ShowErrorMessageAsync("Could not save remote source:\n\n" + exc.Message);
            }
        }

        /// <summary>
        /// Runs the remote AE verification. ConfigureAwait(true) keeps any continuation on the UI
        /// thread, and a failure is logged and shown in an error dialog.
        /// </summary>
        private async void btnRemoteScuVerifySource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigService.LogTrace(nameof(btnRemoteScuVerifySource_Click) + " invoked");
                await RunRemoteScpVerificationAsync().ConfigureAwait(true);
            }
            catch (Exception exc)
            {
                ConfigService.LogException(nameof(btnRemoteScuVerifySource_Click) + " failed", exc);
                await ShowErrorMessageAsync("Could not verify remote AE:\n\n" + exc.Message);
            }
        }
    }
}
