using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Tests.Agent;
using Xunit;

namespace LORVIDEX.Tests.App
{
    /// <summary>
    /// The cloud stand-in with the app's session pointed at it as sign-in leaves it: App.aApiUrl, App.aLocationId and App.aApiToken
    /// (an access token from the stand-in's token endpoint; the app's own refresh reads its refresh token from the WinRT
    /// PasswordVault). The app's settings live in memory, as App.Settings keeps them when LocalSettings cannot be reached: that
    /// state is set up front, because the attempt itself (a WinRT activation) leaves behind a CsWinRT WinRTModule whose
    /// finalizer throws DllNotFoundException off Windows and ends the test host. Process-wide, so these tests run alone.
    /// </summary>
    public sealed class AppCloud : IAsyncLifetime
    {
        public const string Name = "app against the cloud stand-in";
        public static readonly HttpClient Http = new HttpClient();
        public Cloud Cloud { get; private set; }

        public async Task InitializeAsync()
        {
            typeof(AlbeRo.App).GetField("sLocalSettingsUnavailable", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1);
            Cloud = await Cloud.StartAsync();
            await Cloud.SeedAsync("rt-app");
            using var token = await Http.PostAsync(Cloud.Url + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = "rt-app", ["client_id"] = "lorvidex-app",
            }));
            AlbeRo.App.aApiUrl = Cloud.Url + "/";
            AlbeRo.App.aLocationId = Guid.NewGuid().ToString();
            AlbeRo.App.aApiToken = (string)JsonNode.Parse(await token.EnsureSuccessStatusCode().Content.ReadAsStringAsync())["access_token"];
        }

        /// <summary>Seeds patients (POST /test/patients); answers their ids in order.</summary>
        public async Task<string[]> SeedPatientsAsync(params object[] patients)
        {
            using var response = await Http.PostAsync(Cloud.Url + "/test/patients", new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { Patients = patients }), Encoding.UTF8, "application/json"));
            return JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())["Ids"].AsArray().Select(n => (string)n).ToArray();
        }

        public Task DisposeAsync()
        {
            Cloud?.Dispose();
            return Task.CompletedTask;
        }
    }

    [CollectionDefinition(AppCloud.Name, DisableParallelization = true)]
    public sealed class AppCloudCollection : ICollectionFixture<AppCloud> { }

    // The app's patient work through ApiService (and its ApiClient over App.aApiUrl) against the cloud stand-in.
    [Collection(AppCloud.Name)]
    public class PatientWorkTests
    {
        readonly AppCloud mApp;
        public PatientWorkTests(AppCloud app) => mApp = app;

        // The search form's query: by last name at the user's location, at every location when none is given, and by EMR id.
        [Fact]
        public async Task QueryReturnsThePatientsTheCloudHolds()
        {
            string here = Guid.NewGuid().ToString(), there = Guid.NewGuid().ToString();
            string[] ids = await mApp.SeedPatientsAsync(
                new { FirstName = "Ann", LastName = "Marlowe", EmrId = "Q-1", LocationId = here, DateOfBirth = "1980-05-17T00:00:00Z" },
                new { FirstName = "Ben", LastName = "Marlowe-Tate", EmrId = "Q-2", LocationId = there },
                new { FirstName = "Cy", LastName = "Okafor", EmrId = "Q-3", LocationId = here });

            var atHere = await ApiService.Instance.LoadPatientsFromQueryAsync("", "marlowe", "", here);
            var anywhere = await ApiService.Instance.LoadPatientsFromQueryAsync("", "marlowe", "", "");
            var byEmr = await ApiService.Instance.LoadPatientsFromQueryAsync("", "", "Q-3", here);

            var ann = Assert.Single(atHere);
            Assert.Equal((Guid.Parse(ids[0]), "Ann", "Marlowe", "Q-1"), (ann.Id, ann.Firstname, ann.Lastname, ann.EMRId));
            Assert.Equal(new DateTime(1980, 5, 17), DateTimeUtils.ConvertMillisToDateTime(ann.DOB));
            Assert.Equal(new[] { ids[0], ids[1] }.Select(Guid.Parse).OrderBy(g => g), anywhere.Select(p => p.Id).OrderBy(g => g));
            Assert.Equal(Guid.Parse(ids[2]), Assert.Single(byEmr).Id);
        }

        // A query with no name and no EMR id is refused as it is made, before any request.
        [Fact]
        public void EmptyQueryIsRefusedBeforeAnyRequest()
        {
            Task search = null;
            var refused = Record.Exception(() => { search = ApiService.Instance.LoadPatientsFromQueryAsync("", " ", null, Guid.NewGuid().ToString()); });

            Assert.IsType<ArgumentException>(refused);
            Assert.Null(search);   // thrown by the call itself: no task, so no request, was started
        }

        // StorageMgr.UploadThenInsertNewImgAsync's steps: the SAS URLs (Image/upload), the HD file PUT to its URL (the app's
        // BackgroundUploader, WinRT, done here with the headers GetUploadOperationAsync sets), the record (Image/new); the
        // patient's images then list it.
        [Fact]
        public async Task UploadedImageReachesTheBlobStoreAndIsListedForItsPatient()
        {
            string patientId = (await mApp.SeedPatientsAsync(new { FirstName = "Dee", LastName = "Upload", EmrId = "U-1" }))[0];
            var img = new Img
            {
                Id = Guid.NewGuid(), PatientId = Guid.Parse(patientId), FileType = "JPG", ModalityName = "Fundus", Eye = "OD",
                DeviceId = Guid.NewGuid(), CaptureDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            img.HdImgUrl = "HD_" + img.Id + ".JPG";
            byte[] bytes = { 0xFF, 0xD8, 0xFF, 0xE0, 0x10, 0x4A, 0x46, 0x49, 0x46 };

            await ApiService.Instance.GetImageUploadUrlsAsync(img);
            using (var put = new HttpRequestMessage(HttpMethod.Put, img.HdImgUploadUrl.Trim()) { Content = new ByteArrayContent(bytes) })
            {
                put.Headers.Add("Filename", img.HdImgUrl);
                put.Headers.Add("x-ms-version", "2020-10-02");
                put.Headers.Add("x-ms-blob-type", "BlockBlob");
                (await AppCloud.Http.SendAsync(put)).EnsureSuccessStatusCode();
            }
            await ApiService.Instance.InsertImgAsync(img);

            var listed = Assert.Single(await ApiService.Instance.LoadImgsAsync(img.PatientId));
            Assert.Equal((img.Id, "OD", "JPG"), (listed.Id, listed.Eye, listed.FileType));
            Assert.Equal(bytes, await AppCloud.Http.GetByteArrayAsync(new Uri(img.HdImgUploadUrl).GetLeftPart(UriPartial.Path)));
        }

        // ExportService.ExportImgsAsync (the gallery's export) names each selected image's file by BuildNativeExportFileName
        // before writing it into the picked folder (FolderPicker, StorageFolder: WinRT): the HD file's extension, and a
        // second image of the same name gets "_2" rather than failing on the existing file.
        [Fact]
        public void ExportNamesEachSelectedImageOnce()
        {
            var patient = new Patient { Id = Guid.NewGuid(), Firstname = "Jane", Lastname = "Doe", DOB = DateTimeUtils.ConvertDOBToMillis(new DateTime(1980, 5, 17)) };
            long captured = new DateTimeOffset(2026, 1, 2, 10, 15, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
            Img Shot() => new Img { Id = Guid.NewGuid(), ModalityName = "Fundus", Eye = "OD", CaptureDate = captured, FileType = "JPG",
                HdImgUrl = "http://127.0.0.1/blob/hdimages/HD_1.TIF?sv=2020-10-02&sig=x" };
            var name = typeof(ExportService).GetMethod("BuildNativeExportFileName", BindingFlags.NonPublic | BindingFlags.Instance);
            var export = new ExportService(null);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var names = new[] { Shot(), Shot() }.Select(img => (string)name.Invoke(export, new object[] { img, patient, used })).ToList();

            Assert.Equal(new[] { "Doe_Jane_19800517_Fundus_OD_20260102_101500.TIF", "Doe_Jane_19800517_Fundus_OD_20260102_101500_2.TIF" }, names);
        }
    }
}
