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
    }
}
