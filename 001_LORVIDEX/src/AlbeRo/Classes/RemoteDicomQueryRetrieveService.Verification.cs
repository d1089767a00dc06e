/*
 * Checks a remote DICOM node by opening an association, sending one C-ECHO and recording which
 * proposed presentation contexts the peer accepted. These acceptances become capability flags and
 * string lists of query models, root models and operations. Support diagnostics are written at the
 * start, on a send error and at completion, and every response goes through
 * AttachVerificationAuditAsync, including early validation failures. The same partial class also
 * holds a polling wait for local move settlement and two helpers that write JSON or text files,
 * replacing any existing file of the same name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        public async Task<RemoteDicomVerificationResponse> VerifyAsync(RemoteDicomVerificationCriteria criteria)
        {
            // A null criteria object throws. An invalid source does not throw: it returns a
            // failure response without ever contacting the peer.
            if (criteria == null)
                throw new ArgumentNullException(nameof(criteria));

            var source = criteria.Source;
            var validationFailure = ValidateVerificationCriteria(source);
            // Any non-blank validation message aborts the check. The response built here has false
            // for every flag, no status, a zero storage-context count and empty lists.
            if (!string.IsNullOrWhiteSpace(validationFailure))
            {
                return await AttachVerificationAuditAsync(
                    criteria,
                    CreateVerificationResponse(
                        false,
                        false,
                        validationFailure,
                        null,
                        false,
                        false,
                        null,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        0,
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        Array.Empty<RemoteDicomPresentationContextObservation>()));
            }

            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildVerificationDiagnosticMessage("verify-start", source, null, null),
                null);

            // These locals are captured by the callbacks below, filled in while SendAsync runs and
            // read only after it completes. Each one stays null if its event never fires.
            FellowOakDicom.Network.Client.IDicomClient client = null;
            FellowOakDicom.Network.Client.EventArguments.AssociationAcceptedEventArgs acceptedAssociation = null;
            string associationRejectionDetail = null;
            FellowOakDicom.Network.DicomCEchoResponse echoResponse = null;
            Exception verifyException = null;
            // The C-ECHO response is stored through this callback, so echoResponse is still null
            // when no response arrives.
            var request = new FellowOakDicom.Network.DicomCEchoRequest
            {
                OnResponseReceived = (_, response) =>
                {
                    echoResponse = response;
                }
            };
            // The handlers are kept in variables so that the finally block can unsubscribe the
            // same delegate instances.
            EventHandler<FellowOakDicom.Network.Client.EventArguments.AssociationAcceptedEventArgs> onAssociationAccepted = (_, e) =>
            {
                acceptedAssociation = e;
            };
            EventHandler<FellowOakDicom.Network.Client.EventArguments.AssociationRejectedEventArgs> onAssociationRejected = (_, e) =>
            {
                // The rejection reason is kept as text. A non-blank value later selects the
                // "association-rejected" outcome.
                associationRejectionDetail = e.Reason.ToString();
            };

            // This try has only a finally, so exceptions from creating the client or looking up
            // the local AE title propagate to the caller. Only send errors are caught further in.
            try
            {
                // Calling AE is the local title and called AE is the source's title. Host, port
                // and TLS come straight from the source.
                client = FellowOakDicom.Network.Client.DicomClientFactory.Create(
                    source.Host,
                    source.Port,
                    source.UseTls,
                    await GetLocalAETitleAsync(),
                    source.AETitle);
                // Proposing extra contexts beyond Verification lets the accept reply show which
                // find, get, move and worklist models the peer supports.
                client.AdditionalPresentationContexts = BuildVerificationPresentationContexts();
                client.AssociationAccepted += onAssociationAccepted;
                client.AssociationRejected += onAssociationRejected;

                try
                {
                    // Send failures are recorded and logged but not rethrown, so the method still
                    // returns observations from a partial exchange.
                    await client.AddRequestAsync(request);
                    await client.SendAsync();
                }
                catch (Exception exception)
                {
                    verifyException = exception;
                    await App.AppendSupportDiagnosticAsync(
                        "RemoteDicomScu",
                        BuildVerificationDiagnosticMessage(
                            "verify-error",
                            source,
                            null,
                            "verify-send-exception"),
                        exception);
                }
            }
            finally
            {
                // client is null here only when creation threw, in which case no handlers were
                // attached.
                if (client != null)
                {
                    client.AssociationAccepted -= onAssociationAccepted;
                    client.AssociationRejected -= onAssociationRejected;
                }
            }

            // acceptedAssociation stays null unless the AssociationAccepted event fired.
            var acceptedPresentationContexts = BuildPresentationContextObservations(acceptedAssociation);
            var associationAccepted = acceptedAssociation != null;
            var verificationContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.Verification);
            var remoteQueryContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.StudyRootQueryRetrieveInformationModelFind);
            var patientRootQueryContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.PatientRootQueryRetrieveInformationModelFind);
            var remoteModalityWorklistContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.ModalityWorklistInformationModelFind);
            var studyRootGetContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.StudyRootQueryRetrieveInformationModelGet);
            var studyRootMoveContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.StudyRootQueryRetrieveInformationModelMove);
            var patientRootGetContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.PatientRootQueryRetrieveInformationModelGet);
            var patientRootMoveContextAccepted = HasAcceptedPresentationContext(
                acceptedPresentationContexts,
                FellowOakDicom.DicomUID.PatientRootQueryRetrieveInformationModelMove);
            // Find counts as supported if either the study-root or the patient-root find context
            // was accepted.
            var remoteFindContextAccepted = remoteQueryContextAccepted || patientRootQueryContextAccepted;
            // Retrieve reflects only study-root C-GET. Move support is tracked separately and
            // feeds the "remote-move" entry.
            var remoteRetrieveContextAccepted = studyRootGetContextAccepted;
            var studyRootContextAccepted = remoteQueryContextAccepted;
            var patientRootContextAccepted = patientRootQueryContextAccepted;
            // With no response, the null-conditional comparison yields false rather than throwing.
            var responseSucceeded = echoResponse?.Status == FellowOakDicom.Network.DicomStatus.Success;
            var acceptedStoragePresentationContextCount = CountAcceptedStoragePresentationContexts(acceptedPresentationContexts);

            var supportedQueryModels = new List<string>();
            // Verification is listed if either the context was accepted or the echo succeeded. For
            // example, an accepted context with no echo response still adds "verification".
            if (verificationContextAccepted || responseSucceeded)
                supportedQueryModels.Add("verification");
            if (remoteFindContextAccepted)
                supportedQueryModels.Add("remote-query");
            if (remoteRetrieveContextAccepted)
                supportedQueryModels.Add("remote-retrieve");
            if (studyRootMoveContextAccepted || patientRootMoveContextAccepted)
                supportedQueryModels.Add("remote-move");
            if (remoteModalityWorklistContextAccepted)
                supportedQueryModels.Add("remote-mwl");

            var supportedRootModels = new List<string>();
            if (studyRootContextAccepted)
                supportedRootModels.Add("study-root");
            if (patientRootContextAccepted)
                supportedRootModels.Add("patient-root");
            if (remoteModalityWorklistContextAccepted)
                supportedRootModels.Add("modality-worklist");

            var supportedOperations = new List<string>();
            AddObservedCapability(supportedOperations, remoteQueryContextAccepted, "study-root-c-find");
            AddObservedCapability(supportedOperations, studyRootGetContextAccepted, "study-root-c-get");
            AddObservedCapability(supportedOperations, studyRootMoveContextAccepted, "study-root-c-move");
            AddObservedCapability(supportedOperations, patientRootQueryContextAccepted, "patient-root-c-find");
            AddObservedCapability(supportedOperations, patientRootGetContextAccepted, "patient-root-c-get");
            AddObservedCapability(supportedOperations, patientRootMoveContextAccepted, "patient-root-c-move");
            AddObservedCapability(supportedOperations, remoteModalityWorklistContextAccepted, "modality-worklist-c-find");

            // Success depends only on the association being accepted, not on the echo status. An
            // accepted association whose echo fails still gives secured true and a null failure
            // detail.
            var secured = associationAccepted;
            var status = echoResponse?.Status?.ToString();
            // When not secured, the reason is picked in order: a rejection reason wins, then a
            // send exception, then the generic case. If both a rejection and an exception
            // occurred, the result is "association-rejected".
            var failureDetail = secured
                ? null
                : !string.IsNullOrWhiteSpace(associationRejectionDetail)
                    ? "association-rejected"
                    : verifyException != null
                        ? "verify-send-exception"
                        : "association-not-accepted";
            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildVerificationDiagnosticMessage("verify-complete", source, status, failureDetail ?? "success"),
                null);

            // Unlike the validation path, the first argument is true here. The rejected flag is
            // true only when no acceptance arrived and a rejection reason is present. The
            // study-root, patient-root and worklist flags are passed twice each.
            var finalResult = CreateVerificationResponse(
                true,
                secured,
                failureDetail,
                status,
                associationAccepted,
                !associationAccepted && !string.IsNullOrWhiteSpace(associationRejectionDetail),
                associationRejectionDetail,
                verificationContextAccepted,
                responseSucceeded,
                remoteFindContextAccepted,
                remoteRetrieveContextAccepted,
                studyRootContextAccepted,
                studyRootGetContextAccepted,
                studyRootMoveContextAccepted,
                patientRootContextAccepted,
                patientRootGetContextAccepted,
                patientRootMoveContextAccepted,
                remoteModalityWorklistContextAccepted,
                studyRootContextAccepted,
                patientRootContextAccepted,
                remoteModalityWorklistContextAccepted,
                acceptedStoragePresentationContextCount,
                supportedQueryModels,
                supportedRootModels,
                supportedOperations,
                acceptedPresentationContexts);
            // Both this path and the validation path finish through the same audit attachment.
            return await AttachVerificationAuditAsync(criteria, finalResult);
        }

        /// <summary>
        /// Builds one observation at once, then rebuilds it on a fixed poll interval until it is
        /// satisfied or the deadline passes. The last observation is returned even when it is still
        /// unsatisfied, so callers must check it themselves.
        /// </summary>
        private static async Task<LocalMoveSettlementObservation> WaitForLocalMoveSettlementAsync(
            RemoteDicomMoveCriteria criteria,
            AlbeRo.Entities.DicomRemoteApplicationEntity source,
            MoveDestinationResolution moveDestinationResolution,
            DateTimeOffset observeAfterUtc,
            int expectedCompletedSubOperations)
        {
            // The deadline is fixed before the first build, so time spent building observations
            // counts against the timeout.
            var deadlineUtc = DateTimeOffset.UtcNow.Add(LocalMoveSettlementWaitTimeout);
            var observation = BuildLocalMoveSettlementObservation(
                criteria,
                source,
                moveDestinationResolution,
                observeAfterUtc,
                expectedCompletedSubOperations);
            // The deadline is checked before the delay, so one more delay and rebuild can run
            // slightly past the deadline.
            while (!IsLocalMoveSettlementSatisfied(observation, expectedCompletedSubOperations) &&
                DateTimeOffset.UtcNow < deadlineUtc)
            {
                // ConfigureAwait(false) lets the loop continue without returning to the captured
                // synchronization context.
                await Task.Delay(LocalMoveSettlementPollInterval).ConfigureAwait(false);
                observation = BuildLocalMoveSettlementObservation(
                    criteria,
                    source,
                    moveDestinationResolution,
                    observeAfterUtc,
                    expectedCompletedSubOperations);
            }

            return observation;
        }

        private static async Task<StorageFile> WriteJsonFileAsync(
            StorageFolder folder,
            string fileName,
            object value)
        {
            // ReplaceExisting overwrites any file that already has this name instead of failing or
            // picking a unique name.
            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            // The value is serialized with Newtonsoft.Json using indented formatting, so the whole
            // document is built in memory before it is written.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented);
            await FileIO.WriteTextAsync(file, json);
            return file;
        }

        private static async Task<StorageFile> WriteTextFileAsync(StorageFolder folder, string fileName, string value)
        {
            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            // A null value produces an empty file rather than an exception.
            await FileIO.WriteTextAsync(file, value ?? string.Empty);
            return file;
        }
    }
}
