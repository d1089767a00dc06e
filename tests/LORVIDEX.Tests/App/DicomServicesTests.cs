using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using LORVIDEX.Tests.Agent;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // Issues 11 and 22 with dcmtk as the peer. Every public entry of the app's DICOM services (the receiver's handlers,
    // RemoteDicomQueryRetrieveService's Query*/Retrieve*, storage commitment) first writes the support log, the
    // settings or the DICOM index under ApplicationData (WinRT), and any WinRT activation here ends the test host
    // when its module is finalized. So these tests call, by name, the WinRT-free steps those entries run on the
    // wire, in the order the entries run them.
    public class DicomServicesTests : IDisposable
    {
        static readonly string Today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        static Type App(string name) => typeof(ConfigService).Assembly.GetType("AlbeRo.Classes." + name, true);
        static readonly Type Scu = App("RemoteDicomQueryRetrieveService");
        readonly string mDir = Directory.CreateTempSubdirectory("lorvidex-dicom-").FullName;

        public DicomServicesTests()
        {
            // The settings as ConfigService.LoadDicomSettings leaves them: the SCU reads its calling AE from here.
            ConfigService.dicomSettings ??= new DicomSettings { AETitle = "LORVIDEX" };
        }

        public void Dispose()
        {
            try { Directory.Delete(mDir, true); } catch (IOException) { }
        }

        async Task<string> DicomFileAsync(string name, string dump)
        {
            string path = Path.Combine(mDir, name);
            File.WriteAllText(path + ".dump", dump);
            var made = await Child.RunAsync(null, "dump2dcm", path + ".dump", path);
            Assert.True(made.Code == 0, made.Out);
            return path;
        }

        static DicomRemoteApplicationEntity Peer(string ae, int port) =>
            new DicomRemoteApplicationEntity { AETitle = ae, Host = "127.0.0.1", Port = port, IsEnabled = true };

        /// <summary>RemoteDicomQueryRetrieveService's C-FIND as QueryMwlAsync/QueryStudiesAsync run it: request builder, SendFindRequestAsync, result reader.</summary>
        static async Task<(List<T> Results, DicomStatus Final)> FindAsync<T>(DicomRemoteApplicationEntity peer, string build, object criteria, string read)
        {
            var request = Internal.Call(Scu, build, criteria);
            var responses = new List<DicomCFindResponse>();
            var results = new List<T>();
            Action<DicomDataset> onPending = dataset => results.Add((T)Internal.Call(Scu, read, dataset));
            await (Task)Internal.Call(Scu, "SendFindRequestAsync", peer, request, responses, onPending);
            return (results, responses.Last().Status);
        }

        // Remote worklist (wlmscpfs): the SCU's MWL identifier carries the modality and date keys the archive matches on.
        [Fact]
        public async Task RemoteWorklistQueryReadsTheMatchingScheduledStep()
        {
            Directory.CreateDirectory(Path.Combine(mDir, "wl", "WLSCP"));
            File.WriteAllText(Path.Combine(mDir, "wl", "WLSCP", "lockfile"), "");
            await DicomFileAsync(Path.Combine("wl", "WLSCP", "one.wl"), "(0008,0005) CS [ISO_IR 100]\n(0008,0050) SH [ACC77]\n(0010,0010) PN [ROE^JANE]\n" +
                "(0010,0020) LO [PID77]\n(0020,000d) UI [1.2.826.0.1.3680043.10.999.77]\n(0032,1060) LO [Fundus photo]\n(0040,1001) SH [RP77]\n" +
                "(0040,0100) SQ\n(fffe,e000) -\n(0008,0060) CS [OP]\n(0040,0001) AE [LORVIDEX]\n(0040,0002) DA [" + Today + "]\n" +
                "(0040,0003) TM [0900]\n(0040,0007) LO [Fundus both eyes]\n(0040,0009) SH [SPS77]\n(fffe,e00d) -\n(fffe,e0dd) -\n");
            int port = Wait.FreePort();
            using var archive = await PeerProcess.StartAsync(port, "wlmscpfs", "-dfp", Path.Combine(mDir, "wl"), port.ToString());

            var today = await FindAsync<RemoteDicomMwlQueryResult>(Peer("WLSCP", port), "BuildMwlQueryRequest",
                new RemoteDicomMwlQueryCriteria { Modality = "OP", ScheduledStartDate = Today }, "ReadMwlQueryResult");
            var otherModality = await FindAsync<RemoteDicomMwlQueryResult>(Peer("WLSCP", port), "BuildMwlQueryRequest",
                new RemoteDicomMwlQueryCriteria { Modality = "CT" }, "ReadMwlQueryResult");

            Assert.Equal(DicomStatus.Success, today.Final);
            var row = Assert.Single(today.Results);
            Assert.Equal(("PID77", "ROE^JANE", "ACC77", "RP77", "Fundus photo"), (row.PatientId, row.PatientName, row.AccessionNumber, row.RequestedProcedureId, row.RequestedProcedureDescription));
            Assert.Equal(("OP", "LORVIDEX", Today, "0900", "SPS77", "Fundus both eyes"),
                (row.Modality, row.ScheduledStationAETitle, row.ScheduledStartDate, row.ScheduledStartTime, row.ScheduledProcedureStepId, row.ScheduledProcedureStepDescription));
            Assert.Equal(DicomStatus.Success, otherModality.Final);
            Assert.Empty(otherModality.Results);
        }

        // A dcmqrscp archive: the study query finds today's study, and the C-GET that RetrieveAsync sends (its identifier
        // and its storage contexts in the SCP role) brings the instance back on the same association.
        [Fact]
        public async Task StudyFoundOnTheArchiveIsRetrievedWithCGet()
        {
            string file = await DicomFileAsync("sc.dcm", "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.826.0.1.3680043.10.999.1]\n" +
                "(0008,0020) DA [" + Today + "]\n(0008,0030) TM [101010]\n(0008,0050) SH [ACC1]\n(0008,0060) CS [OP]\n(0010,0010) PN [DOE^JOHN]\n" +
                "(0010,0020) LO [PID1]\n(0020,000d) UI [1.2.826.0.1.3680043.10.999.2]\n(0020,000e) UI [1.2.826.0.1.3680043.10.999.3]\n" +
                "(0020,0010) SH [1]\n(0020,0011) IS [1]\n(0020,0013) IS [1]\n");
            string db = Directory.CreateDirectory(Path.Combine(mDir, "db")).FullName;
            Assert.Equal(0, (await Child.RunAsync(null, "dcmqridx", db, file)).Code);
            int port = Wait.FreePort();
            string config = Path.Combine(mDir, "qr.cfg");
            File.WriteAllText(config, "NetworkTCPPort = " + port + "\nMaxPDUSize = 16384\nMaxAssociations = 4\nHostTable BEGIN\nHostTable END\n" +
                "VendorTable BEGIN\nVendorTable END\nAETable BEGIN\nARCHIVE " + db + " RW (10, 64mb) ANY\nAETable END\n");
            using var archive = await PeerProcess.StartAsync(port, "dcmqrscp", "-c", config, port.ToString());
            var peer = Peer("ARCHIVE", port);

            var found = await FindAsync<RemoteDicomStudyQueryResult>(peer, "BuildStudyQueryRequest",
                new RemoteDicomStudyQueryCriteria { QueryModel = "study-root", StudyDate = Today }, "BuildStudyQueryResultFromDataset");

            Assert.Equal(DicomStatus.Success, found.Final);
            var study = Assert.Single(found.Results);
            Assert.Equal(("1.2.826.0.1.3680043.10.999.2", "PID1", "DOE^JOHN", "ACC1"), (study.StudyInstanceUid, study.PatientId, study.PatientName, study.AccessionNumber));

            var criteria = new RemoteDicomRetrieveCriteria { SourceAETitle = "ARCHIVE", StudyInstanceUid = study.StudyInstanceUid };
            var get = (DicomCGetRequest)Internal.Call(Scu, "BuildRetrieveRequest", criteria);
            DicomStatus final = null;
            get.OnResponseReceived = (_, response) => final = response.Status;
            var received = new List<string>();
            var client = DicomClientFactory.Create(peer.Host, peer.Port, false, ConfigService.dicomSettings.AETitle, peer.AETitle);
            client.AdditionalPresentationContexts = (List<DicomPresentationContext>)Internal.Call(Scu, "BuildRetrieveStorePresentationContexts", criteria);
            client.OnCStoreRequest = store =>
            {
                lock (received) received.Add(store.SOPInstanceUID.UID + "|" + store.Dataset.GetSingleValueOrDefault(DicomTag.PatientID, ""));
                return Task.FromResult(new DicomCStoreResponse(store, DicomStatus.Success));
            };
            await client.AddRequestAsync(get);
            await client.SendAsync();

            Assert.Equal(DicomStatus.Success, final);
            Assert.Equal(new[] { "1.2.826.0.1.3680043.10.999.1|PID1" }, received);
        }

        // The receiver's worklist C-FIND answer (LocalDicomModalityWorklistService: TryBuildCriteria, ApplyCriteria,
        // BuildWorklistDataset over its cached rows) sent to findscu as the device.
        [Fact]
        public async Task DeviceAskingForItsWorklistGetsTheMatchingCachedRow()
        {
            WorklistScp.Rows = new[]
            {
                new LocalDicomModalityWorklistEntry { WorklistItemId = "w1", LocationId = "loc", SourceItemId = "s1", PatientId = "PID9", PatientName = "MÜLLER^ANNA",
                    PatientBirthDate = "19800517", Modality = "OP", ScheduledStartDate = Today, ScheduledStartTime = "0930", ScheduledProcedureStepId = "SPS9",
                    RequestedProcedureId = "RP9", RequestedProcedureDescription = "Fundus photo" },
                new LocalDicomModalityWorklistEntry { WorklistItemId = "w2", PatientId = "PID8", PatientName = "OTHER^ONE", Modality = "OPT", ScheduledStartDate = Today },
            };
            int port = Wait.FreePort();
            using var server = DicomServerFactory.Create<WorklistScp>("127.0.0.1", port);
            string query = await DicomFileAsync("mwl.dcm", "(0008,0005) CS [ISO_IR 192]\n(0010,0010) PN []\n(0010,0020) LO []\n(0010,0030) DA []\n" +
                "(0010,2000) LO []\n(0020,000d) UI []\n(0040,0100) SQ\n(fffe,e000) -\n(0008,0060) CS [OP]\n(0040,0001) AE []\n(0040,0002) DA [" + Today + "]\n" +
                "(0040,0009) SH []\n(fffe,e00d) -\n(fffe,e0dd) -\n");

            var find = await Child.RunAsync(null, "findscu", "-v", "-W", "-aet", "FUNDUSCAM", "-aec", "LORVIDEX", "127.0.0.1", port.ToString(), query);

            Assert.True(find.Code == 0, find.Out);
            Assert.Contains("Received Final Find Response (Success)", find.Out);
            Assert.Single(Regex(find.Out, @"Find Response: \d+ \(Pending\)"));
            Assert.Contains("(0008,0005) CS [ISO_IR 192]", find.Out);
            Assert.Contains("(0010,0010) PN [MÜLLER^ANNA]", find.Out);
            Assert.Contains("(0010,0030) DA [19800517]", find.Out);
            Assert.Contains("(0040,0001) AE [FUNDUSCAM", find.Out);   // the calling AE as the scheduled station
            Assert.Contains("(0010,2000) LO (no value available)", find.Out);   // asked for, none kept: echoed empty
            Assert.Matches(@"\(0020,000d\) UI \[2\.25\.\d+\0?\]", find.Out);   // the stable UID made for the row (findscu prints an odd one with its NUL pad)
            Assert.DoesNotContain("PID8", find.Out);
        }

        // Storage commitment: the receiver's N-ACTION reading (DicomReceiver.TryBuildStorageCommitmentRequest) and the status a
        // refused request is answered with (GetStorageCommitmentFailureStatus). No dcmtk tool sends an N-ACTION.
        [Fact]
        public void StorageCommitmentRequestIsReadOrRefusedWithItsStatus()
        {
            static DicomDataset Item(string sopClass, string sop) => new DicomDataset { { DicomTag.ReferencedSOPClassUID, sopClass }, { DicomTag.ReferencedSOPInstanceUID, sop } };
            DicomNActionRequest Request(ushort actionType, string transaction, params DicomDataset[] items)
            {
                var dataset = new DicomDataset();
                if (transaction != null) dataset.Add(DicomTag.TransactionUID, transaction);
                if (items.Length > 0) dataset.Add(new DicomSequence(DicomTag.ReferencedSOPSequence, items));
                return new DicomNActionRequest(DicomUID.StorageCommitmentPushModel, DicomUID.StorageCommitmentPushModelInstance, actionType) { Dataset = dataset };
            }
            (object Request, DicomStatus Refusal) Read(DicomNActionRequest request)
            {
                var args = new object[] { request, " PACS1 ", null, null };
                bool ok = (bool)Internal.Call(typeof(DicomReceiver), "TryBuildStorageCommitmentRequest", args);
                return (args[2], ok ? null : (DicomStatus)Internal.Call(typeof(DicomReceiver), "GetStorageCommitmentFailureStatus", args[3]));
            }

            var sc = DicomUID.SecondaryCaptureImageStorage.UID;
            var kept = Read(Request(1, "1.2.3.9", Item(sc, "1.2.3.1"), Item(sc, "1.2.3.2")));

            Assert.Null(kept.Refusal);
            Assert.Equal(("1.2.3.9", "PACS1"), ((string)Internal.Get(kept.Request, "TransactionUid"), (string)Internal.Get(kept.Request, "RequestorAETitle")));
            Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, ((IEnumerable<object>)Internal.Get(kept.Request, "ReferencedInstances")).Select(i => (string)Internal.Get(i, "SopInstanceUid")));
            Assert.Equal(DicomStatus.NoSuchActionType, Read(Request(2, "1.2.3.9", Item(sc, "1.2.3.1"))).Refusal);
            Assert.Equal(DicomStatus.InvalidArgumentValue, Read(Request(1, null, Item(sc, "1.2.3.1"))).Refusal);
            Assert.Equal(DicomStatus.InvalidArgumentValue, Read(Request(1, "1.2.3.9")).Refusal);
            Assert.Equal(DicomStatus.InvalidArgumentValue, Read(Request(1, "1.2.3.9", Item(sc, "1.2.3.1"), Item(sc, ""))).Refusal);
        }

        // Issue 22. A secondary capture instance of one study, as the app keeps them.
        Task<string> InstanceAsync(string name, string sop) => DicomFileAsync(name, "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + sop + "]\n" +
            "(0008,0060) CS [OP]\n(0010,0010) PN [DOE^JOHN]\n(0010,0020) LO [PID1]\n(0020,000d) UI [1.2.826.0.1.3680043.10.999.20]\n" +
            "(0020,000e) UI [1.2.826.0.1.3680043.10.999.21]\n");

        static DicomRemoteApplicationEntity Peer(string ae, int port, bool enabled, params string[] services)
        {
            var peer = Peer(ae, port);
            peer.IsEnabled = enabled;
            peer.AllowedServices = services.ToList();
            return peer;
        }

        // C-GET: each sub-operation is a C-STORE on getscu's own association (the receiver's SendRetrieveInstanceAsync),
        // answered before the next is sent. Resolving the instances reads the DICOM index under ApplicationData (WinRT),
        // so the test's provider hands the receiver the kept files.
        [Fact]
        public async Task GetscuReceivesTheInstancesOnItsOwnAssociation()
        {
            GetScp.Files = new[] { await InstanceAsync("a.dcm", "1.2.826.0.1.3680043.10.999.22"), await InstanceAsync("b.dcm", "1.2.826.0.1.3680043.10.999.23") };
            int port = Wait.FreePort();
            using var server = DicomServerFactory.Create<GetScp>("127.0.0.1", port);
            string got = Directory.CreateDirectory(Path.Combine(mDir, "got")).FullName;

            var get = await Child.RunAsync(null, "getscu", "-v", "-S", "-aet", "GETSCU", "-aec", "LORVIDEX", "-od", got,
                "-k", "0008,0052=STUDY", "-k", "0020,000d=1.2.826.0.1.3680043.10.999.20", "127.0.0.1", port.ToString());

            Assert.True(get.Code == 0, get.Out);
            Assert.Equal(new[] { DicomStatus.Success, DicomStatus.Success }, GetScp.Answers);
            Assert.Equal(new[] { "SC.1.2.826.0.1.3680043.10.999.22", "SC.1.2.826.0.1.3680043.10.999.23" }, Directory.GetFiles(got).Select(Path.GetFileName).OrderBy(n => n));
        }

        // C-MOVE: the destination resolves through the registry's "move-destination" permission (TryResolveConfiguredMoveDestination):
        // a registered AE not allowed it is refused, an allowed one gets the instance (sent as the receiver sends it, by DicomClient).
        [Fact]
        public async Task MoveIsRefusedToAnAeNotAllowedAndDeliveredToAnAllowedOne()
        {
            MoveScp.File = await InstanceAsync("m.dcm", "1.2.826.0.1.3680043.10.999.24");
            int storePort = Wait.FreePort(), port = Wait.FreePort();
            string stored = Directory.CreateDirectory(Path.Combine(mDir, "stored")).FullName;
            using var destination = await PeerProcess.StartAsync(storePort, "storescp", "-od", stored, "-aet", "ALLOWED", storePort.ToString());
            ConfigService.dicomSettings.RemoteApplicationEntities = new List<DicomRemoteApplicationEntity>
            {
                Peer("ALLOWED", storePort, true, "move-destination"), Peer("QUERYONLY", storePort, true, "remote-query"),
            };
            using var server = DicomServerFactory.Create<MoveScp>("127.0.0.1", port);
            Task<(int Code, string Out)> Move(string ae) => Child.RunAsync(null, "movescu", "-v", "-S", "-aet", "MOVESCU", "-aec", "LORVIDEX", "-aem", ae,
                "-k", "0008,0052=STUDY", "-k", "0020,000d=1.2.826.0.1.3680043.10.999.20", "127.0.0.1", port.ToString());

            var refused = await Move("QUERYONLY");
            Assert.Empty(Directory.GetFiles(stored));
            var moved = await Move("ALLOWED");

            Assert.True(refused.Out.Contains("Refused: MoveDestinationUnknown"), refused.Out);
            Assert.Equal("The remote DICOM source 'QUERYONLY' is not allowed to do move-destination.", Assert.Single(MoveScp.Refusals));
            Assert.True(moved.Code == 0, moved.Out);
            Assert.Equal(new[] { "SC.1.2.826.0.1.3680043.10.999.24" }, Directory.GetFiles(stored).Select(Path.GetFileName));
        }

        // Storage commitment: an N-ACTION from an AE registered but not allowed the callback, or turned off, is refused
        // (NotAuthorized) with the reason the registry gives (a turned-off one is then not asked about again).
        [Fact]
        public async Task StorageCommitmentFromAnAeNotAllowedTheCallbackIsRefusedWithItsReason()
        {
            ConfigService.dicomSettings.RemoteApplicationEntities = new List<DicomRemoteApplicationEntity>
            {
                Peer("QUERYONLY", 104, true, "remote-query"), Peer("OFF", 104, false, "storage-commitment-callback"),
            };
            var service = App("LocalDicomStorageCommitmentService").GetProperty("Instance").GetValue(null);
            async Task<(string, string, DicomStatus)> Ask(string ae)
            {
                var action = new DicomNActionRequest(DicomUID.StorageCommitmentPushModel, DicomUID.StorageCommitmentPushModelInstance, 1)
                {
                    Dataset = new DicomDataset { { DicomTag.TransactionUID, "1.2.3.9" } }
                };
                action.Dataset.Add(new DicomSequence(DicomTag.ReferencedSOPSequence,
                    new DicomDataset { { DicomTag.ReferencedSOPClassUID, DicomUID.SecondaryCaptureImageStorage.UID }, { DicomTag.ReferencedSOPInstanceUID, "1.2.3.1" } }));
                var args = new object[] { action, ae, null, null };
                Assert.True((bool)Internal.Call(typeof(DicomReceiver), "TryBuildStorageCommitmentRequest", args));
                var prepared = await Internal.Await(Internal.Call(service, "PrepareAndJournalAsync", args[2]));
                Assert.False((bool)Internal.Get(prepared, "Accepted"));
                string failure = (string)Internal.Get(prepared, "FailureDetail");
                return (failure, (string)Internal.Get(prepared, "CallbackResolutionDetail"), (DicomStatus)Internal.Call(typeof(DicomReceiver), "GetStorageCommitmentFailureStatus", failure));
            }

            Assert.Equal(("untrusted-callback-destination", "destination-service-not-allowed", DicomStatus.NotAuthorized), await Ask("QUERYONLY"));
            Assert.Equal(("untrusted-callback-destination", "destination-disabled", DicomStatus.NotAuthorized), await Ask("OFF"));
        }

        // The dashboard's remote worklist query (TryQueryRemoteWorklistCandidatesAsync): the criteria it builds from the
        // patient, accession and date, the SCU's MWL C-FIND to a wlmscpfs peer, and the candidate rows it makes of the answer.
        // (QueryWorklistAsync itself writes the support log and the audit under ApplicationData: WinRT.)
        [Fact]
        public async Task DashboardRemoteWorklistQueryListsThePeersMatchingRows()
        {
            string folder = Directory.CreateDirectory(Path.Combine(mDir, "wl", "WLSCP")).FullName;
            File.WriteAllText(Path.Combine(folder, "lockfile"), "");
            foreach (var n in new[] { "81", "82" })
                await DicomFileAsync(Path.Combine("wl", "WLSCP", n + ".wl"), "(0008,0050) SH [ACC" + n + "]\n(0010,0010) PN [ROE^JANE" + n + "]\n(0010,0020) LO [PID" + n + "]\n" +
                    "(0020,000d) UI [1.2.826.0.1.3680043.10.999." + n + "]\n(0032,1060) LO [Fundus photo]\n(0040,1001) SH [RP" + n + "]\n(0040,0100) SQ\n(fffe,e000) -\n" +
                    "(0008,0060) CS [OP]\n(0040,0001) AE [LORVIDEX]\n(0040,0002) DA [" + Today + "]\n(0040,0003) TM [0900]\n(0040,0007) LO [Fundus]\n" +
                    "(0040,0009) SH [SPS" + n + "]\n(fffe,e00d) -\n(fffe,e0dd) -\n");
            int port = Wait.FreePort();
            using var archive = await PeerProcess.StartAsync(port, "wlmscpfs", "-dfp", Path.Combine(mDir, "wl"), port.ToString());

            var found = await FindAsync<RemoteDicomMwlQueryResult>(Peer("WLSCP", port), "BuildMwlQueryRequest", new RemoteDicomMwlQueryCriteria
            {
                AuditSource = "ConnectionsDashboard.remote-mwl-candidates", SourceAETitle = "WLSCP", PatientId = "PID82", AccessionNumber = "ACC82",
                ScheduledStartDate = Today, MaxResults = 25, OrderByScheduledStartBeforeLimit = true,
            }, "ReadMwlQueryResult");
            var rows = (IList<AlbeRo.Models.ConnectionDashboardWorklistRow>)Internal.Call(typeof(AlbeRo.Services.ConnectionDashboardService), "BuildRemoteWorklistRows",
                new RemoteDicomMwlQueryResponse { Succeeded = true, ResponseStatus = found.Final.ToString(), Results = found.Results });

            var row = Assert.Single(rows);
            Assert.Equal(("PID82", "ROE^JANE82", "ACC82", "OP", true), (row.PatientId, row.PatientName, row.AccessionNumber, row.Modality, row.IsRemoteCandidate));
        }

        static string[] Regex(string text, string pattern) =>
            System.Text.RegularExpressions.Regex.Matches(text, pattern).Select(m => m.Value).ToArray();

        /// <summary>A peer that accepts every association it is offered, in explicit or implicit little endian.</summary>
        abstract class TestScp : DicomService, IDicomServiceProvider
        {
            protected TestScp(INetworkStream stream, Encoding encoding, ILogger log, DicomServiceDependencies dependencies) : base(stream, encoding, log, dependencies) { }

            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                foreach (var pc in association.PresentationContexts) pc.AcceptTransferSyntaxes(DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian);
                return SendAssociationAcceptAsync(association);
            }

            public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();
            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }
            public void OnConnectionClosed(Exception exception) { }
        }

        sealed class WorklistScp : TestScp, IDicomCFindProvider
        {
            static readonly Type Mwl = App("LocalDicomModalityWorklistService");
            public static IReadOnlyList<LocalDicomModalityWorklistEntry> Rows;

            public WorklistScp(INetworkStream stream, Encoding encoding, ILogger log, DicomServiceDependencies dependencies) : base(stream, encoding, log, dependencies) { }

            public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
            {
                var read = new object[] { request.Dataset, null, null };
                if (!(bool)Internal.Call(Mwl, "TryBuildCriteria", read))
                {
                    yield return new DicomCFindResponse(request, DicomStatus.InvalidArgumentValue);
                    yield break;
                }

                var rows = (IEnumerable<LocalDicomModalityWorklistEntry>)Internal.Call(Mwl, "ApplyCriteria", Rows, read[1]);
                foreach (var row in rows)
                {
                    var item = (DicomDataset)Internal.Call(Mwl, "BuildWorklistDataset", row, read[1], Association.CallingAE, null, request.Dataset, null, null);
                    yield return new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = item };
                }

                await Task.CompletedTask;
                yield return new DicomCFindResponse(request, DicomStatus.Success);
            }
        }

        /// <summary>A C-GET provider that sends its files as the receiver's C-GET sub-operations and keeps each answer.</summary>
        sealed class GetScp : TestScp, IDicomCGetProvider
        {
            static readonly System.Reflection.MethodInfo SendInstance = typeof(DicomReceiver).GetNestedType("CStoreSCP", System.Reflection.BindingFlags.NonPublic)
                .GetMethod("SendRetrieveInstanceAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            public static string[] Files;
            public static readonly List<DicomStatus> Answers = new List<DicomStatus>();

            public GetScp(INetworkStream stream, Encoding encoding, ILogger log, DicomServiceDependencies dependencies) : base(stream, encoding, log, dependencies) { }

            public async IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
            {
                int completed = 0;
                foreach (var file in Files)
                {
                    var answer = await (Task<DicomCStoreResponse>)SendInstance.Invoke(null, new object[] { this, new LocalDicomRetrieveInstance { FilePath = file } });
                    Answers.Add(answer?.Status);
                    if (answer?.Status == DicomStatus.Success) completed++;
                    yield return new DicomCGetResponse(request, DicomStatus.Pending) { Remaining = Files.Length - Answers.Count, Completed = completed };
                }

                yield return new DicomCGetResponse(request, DicomStatus.Success) { Remaining = 0, Completed = completed };
            }
        }

        /// <summary>A C-MOVE provider that resolves the destination as the receiver does and sends its file there.</summary>
        sealed class MoveScp : TestScp, IDicomCMoveProvider
        {
            public static string File;
            public static readonly List<string> Refusals = new List<string>();

            public MoveScp(INetworkStream stream, Encoding encoding, ILogger log, DicomServiceDependencies dependencies) : base(stream, encoding, log, dependencies) { }

            public async IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
            {
                var resolve = new object[] { request.DestinationAE, null, null };
                if (!(bool)Internal.Call(typeof(DicomReceiver), "TryResolveConfiguredMoveDestination", resolve))
                {
                    Refusals.Add((string)resolve[2]);
                    yield return new DicomCMoveResponse(request, DicomStatus.QueryRetrieveMoveDestinationUnknown);
                    yield break;
                }

                var destination = (DicomRemoteApplicationEntity)resolve[1];
                var client = DicomClientFactory.Create(destination.Host, destination.Port, destination.UseTls, "LORVIDEX", destination.AETitle);
                await client.AddRequestAsync(new DicomCStoreRequest(File));
                await client.SendAsync();
                yield return new DicomCMoveResponse(request, DicomStatus.Success) { Remaining = 0, Completed = 1 };
            }
        }

        /// <summary>A dcmtk peer (archive or worklist server) run until disposed, listening on its port.</summary>
        sealed class PeerProcess : IDisposable
        {
            readonly Process mProcess;
            PeerProcess(Process process) => mProcess = process;

            public static async Task<PeerProcess> StartAsync(int port, string file, params string[] args)
            {
                var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in args) info.ArgumentList.Add(arg);
                var peer = new PeerProcess(Process.Start(info));
                peer.mProcess.OutputDataReceived += delegate { };
                peer.mProcess.ErrorDataReceived += delegate { };
                peer.mProcess.BeginOutputReadLine();
                peer.mProcess.BeginErrorReadLine();
                await Wait.Until(() => Listening(port) || peer.mProcess.HasExited, file + " to listen");
                Assert.False(peer.mProcess.HasExited, file + " exited");
                return peer;
            }

            static bool Listening(int port)
            {
                try { using var probe = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            }

            public void Dispose()
            {
                try { mProcess.Kill(true); mProcess.WaitForExit(5000); } catch (InvalidOperationException) { }
                mProcess.Dispose();
            }
        }
    }
}
