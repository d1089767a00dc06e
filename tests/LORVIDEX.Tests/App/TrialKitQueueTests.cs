using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Edc;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // The TrialKit send queue. TrialKitService keeps it in edc/trialkit-journal.jsonl, found through ApplicationData (WinRT)
    // by OpenJournal, and reads the sign-in secrets and the photos through PasswordVault and StorageFile (WinRT); so its
    // WinRT-free steps are called here by name, in the order QueueForDrainAsync and DrainPendingAsync's PushBatchAsync run them.
    [Collection(AppCloud.Name)]
    public class TrialKitQueueTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        readonly AppCloud mApp;
        public TrialKitQueueTests(AppCloud app) => mApp = app;

        static object Call(object service, string method, params object[] args) =>
            typeof(TrialKitService).GetMethods(Private).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(service, args);

        // A photo queued twice is journaled once; the drain's sign-in, refused by the TrialKit directory of the cloud, leaves it
        // queued with the refusal's reason and one attempt charged; the last allowed attempt marks it failed.
        [Fact]
        public async Task RefusedSendStaysQueuedWithItsReason()
        {
            AlbeRo.App.aTrialKitFormId = "7";
            AlbeRo.App.aTrialKitFieldId = "3";
            var edc = Directory.CreateTempSubdirectory("lorvidex-edc-");
            try
            {
                var journal = new EdcUploadJournal(Path.Combine(edc.FullName, "trialkit-journal.jsonl"));
                var entry = new TrialKitExportEntry { EmrId = "1001-004", ImageId = Guid.NewGuid(), FileName = "1001-004_OD.jpg", DeviceName = "Fundus camera" };

                await (Task)Call(null, "JournalIntentsAsync", new List<TrialKitExportEntry> { entry }, journal);
                await (Task)Call(null, "JournalIntentsAsync", new List<TrialKitExportEntry> { entry }, journal);
                var queued = Assert.Single(journal.ReadCurrent());
                var signIn = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["email"] = "coordinator@clinic.example", ["password"] = "not-the-password", ["accesskey"] = "key", ["hostid"] = "",
                });
                var refusal = await Record.ExceptionAsync(() => (Task)Call(null, "CallAsync", HttpMethod.Post, mApp.Cloud.Url + "/trialkit", "toc/11", signIn, null));
                var service = new TrialKitService();
                Call(service, "RecordGroupFailure", journal, new[] { queued }, new TrialKitService.TrialKitPushSummary(), refusal);

                var refused = Assert.Single(journal.ReadCurrent());
                Assert.Equal((entry.ImageId, EdcUploadStatus.Pending, 1, "7", "3"), (refused.ImageId.Value, refused.Status, refused.Attempts, refused.FormKey, refused.FieldKey));
                Assert.Contains("TrialKit didn't accept the sign-in (HTTP 401)", refused.LastError);

                for (int attempt = 2; attempt <= 8; attempt++)
                    Call(service, "RecordGroupFailure", journal, new[] { refused }, new TrialKitService.TrialKitPushSummary(), refusal);
                Assert.Equal((EdcUploadStatus.Failed, 8), (Assert.Single(journal.ReadCurrent()).Status, journal.ReadCurrent()[0].Attempts));
            }
            finally
            {
                try { edc.Delete(true); } catch (IOException) { }
            }
        }

        // After the session is dropped (an unauthorized answer), a service that signed in before signs in again (here it
        // stops at the missing e-mail) instead of calling its old TrialKit host without a session token.
        [Fact]
        public async Task DroppedSessionSignsInAgainBeforeCallingTheHost()
        {
            int port = LORVIDEX.Tests.Agent.Wait.FreePort();
            using var host = new System.Net.HttpListener();
            host.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.Start();
            var asked = host.GetContextAsync();
            _ = asked.ContinueWith(t => t.Result.Response.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);
            var service = new TrialKitService();
            typeof(TrialKitService).GetField("mHostApiBaseUrl", Private).SetValue(service, "http://127.0.0.1:" + port + "/api");
            Call(null, "InvalidateCachedContext", "unauthorized");
            AlbeRo.App.aTrialKitEmail = string.Empty;

            var failure = await Record.ExceptionAsync(() => (Task)Call(service, "HostCallAsync", HttpMethod.Get, "subjects", null));

            Assert.False(asked.IsCompleted);
            Assert.Equal("email", Assert.IsType<TrialKitApiException>(failure).Facts.MissingSetting);
        }

        // A photo for a subject TrialKit does not list yet (the drain's lookup ends in SubjectNotFound) waits for enrollment:
        // no attempt is charged, now or at the next check, and the drain's re-push takes the same waiting row along. The
        // heartbeat (NudgeEnrollmentWaitIfDue; it and its drain open the journal through ApplicationData, WinRT, so only its
        // question is asked here) finds the row due once the wait's first spacing has passed since its last check, not before.
        // The send itself signs in with the PasswordVault secrets and reads the photo as a StorageFile (WinRT), so it is
        // followed by reading: PushBatchAsync, on finding the subject, takes the row along fresh (TakeAlongAfterEnrollment).
        [Fact]
        public async Task NotYetEnrolledSubjectWaitsUncharged()
        {
            AlbeRo.App.aTrialKitFormId = "7";
            AlbeRo.App.aTrialKitFieldId = "3";
            var edc = Directory.CreateTempSubdirectory("lorvidex-edc-");
            try
            {
                var journal = new EdcUploadJournal(Path.Combine(edc.FullName, "trialkit-journal.jsonl"));
                var entry = new TrialKitExportEntry { EmrId = "1001-009", ImageId = Guid.NewGuid(), FileName = "1001-009_OS.jpg", DeviceName = "Fundus camera" };
                await (Task)Call(null, "JournalIntentsAsync", new List<TrialKitExportEntry> { entry }, journal);
                var resolution = Activator.CreateInstance(typeof(TrialKitService).Assembly.GetType("AlbeRo.Classes.TrialKitSubjectResolution", true));
                resolution.GetType().GetProperty("RawId").SetValue(resolution, "1001-009");
                var notFound = (Exception)Call(null, "SubjectNotFound", resolution);
                var service = new TrialKitService();
                var summary = new TrialKitService.TrialKitPushSummary();

                Call(service, "RecordGroupFailure", journal, new[] { Assert.Single(journal.ReadCurrent()) }, summary, notFound);
                var waiting = Assert.Single(journal.ReadCurrent());
                Assert.Equal((EdcUploadStatus.Failed, 0, 1, 0), (waiting.Status, waiting.Attempts, summary.WaitingForEnrollment, summary.Failed));
                Assert.True(TrialKitEnrollmentWait.IsWaiting(waiting));
                Assert.Equal(TrialKitEnrollmentWait.ReasonCode, TrialKitLastError.Field(waiting.LastError, "reason"));

                DateTime? started = waiting.EnrollmentWaitStartedUtc;
                Call(service, "RecordGroupFailure", journal, new[] { waiting }, new TrialKitService.TrialKitPushSummary(), notFound);
                var checkedAgain = Assert.Single(journal.ReadCurrent());
                Assert.Equal((0, 2, started), (checkedAgain.Attempts, checkedAgain.EnrollmentChecks, checkedAgain.EnrollmentWaitStartedUtc));
                DateTime lastChecked = checkedAgain.EnrollmentLastCheckedUtc.Value;
                Assert.Equal(TrialKitEnrollmentWaitVerdict.Skip, TrialKitEnrollmentWait.Decide(checkedAgain, lastChecked.AddMinutes(1), false));
                Assert.Equal(TrialKitEnrollmentWaitVerdict.CheckNow, TrialKitEnrollmentWait.Decide(checkedAgain, lastChecked + TrialKitEnrollmentWait.FirstCheckSpacing, false));

                var again = await (Task<List<KeyValuePair<TrialKitExportEntry, EdcUploadIntent>>>)Call(null, "JournalIntentsAsync", new List<TrialKitExportEntry> { entry }, journal);
                Assert.Equal(waiting.IntentId, Assert.Single(again).Value.IntentId);
                Assert.Single(journal.ReadCurrent());
            }
            finally
            {
                try { edc.Delete(true); } catch (IOException) { }
            }
        }
    }
}
