using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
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

        // A captured image's upload as StorageMgr.UploadThenInsertNewImgAsync runs it, with the record's file names as
        // CaptureMgr.HandleNewImgFileAsync gives them (StorageMgr.NameInboxFiles; CaptureMgr itself is not run: its first use
        // reads LocalSettings, a WinRT activation). The path takes the upload URLs for the record's files (Image/upload), then
        // looks up the HD file in the image inbox for its BackgroundUploader PUT (StorageFolder, BackgroundUploader: WinRT,
        // absent in the test host), where it stops, naming the record's file, with nothing registered before the files are
        // up; its last step (Image/new) then lists the image for its patient with its file names.
        [Fact]
        public async Task CapturedImageGoesThroughTheUploadPath()
        {
            string patientId = (await mApp.SeedPatientsAsync(new { FirstName = "Dee", LastName = "Upload", EmrId = "U-1" }))[0];
            var img = new Img
            {
                Id = Guid.NewGuid(), PatientId = Guid.Parse(patientId), FileType = "JPG", ModalityName = "Fundus", Eye = "OD",
                DeviceId = Guid.NewGuid(), LocationId = Guid.Parse(AlbeRo.App.aLocationId), CaptureDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                CreatedAt = DateTimeOffset.UtcNow, IsDirty = true,
            };
            StorageMgr.NameInboxFiles(img);
            var storage = (StorageMgr)RuntimeHelpers.GetUninitializedObject(typeof(StorageMgr));   // its constructor opens the Mobile Services table and the trial queue file, which the upload does not use
            var upload = typeof(StorageMgr).GetMethod("UploadThenInsertNewImgAsync", BindingFlags.NonPublic | BindingFlags.Instance);

            var stopped = await Assert.ThrowsAsync<FileNotFoundException>(() => (Task)upload.Invoke(storage, new object[] { img, null, true }));

            Assert.Equal("HD_" + img.Id + ".JPG", stopped.Message);
            Assert.Equal(mApp.Cloud.Url + "/blob/hdimages/" + img.HdImgUrl, new Uri(img.HdImgUploadUrl).GetLeftPart(UriPartial.Path));
            Assert.Equal(mApp.Cloud.Url + "/blob/thumbnails/" + img.ThumbnailUrl, new Uri(img.ThumbnailUploadUrl).GetLeftPart(UriPartial.Path));
            Assert.Null((await mApp.Cloud.StateAsync())["Images"][img.Id.ToString()]);

            await ApiService.Instance.InsertImgAsync(img);
            var listed = Assert.Single(await ApiService.Instance.LoadImgsAsync(img.PatientId));
            Assert.Equal((img.Id, "OD", "JPG", "HD_" + img.Id + ".JPG", "THUMBNAIL_" + img.Id + ".PNG"),
                (listed.Id, listed.Eye, listed.FileType, listed.HdImgUrl, listed.ThumbnailUrl));
        }

        // The gallery's delete of a saved image (GalleryGridPage.Delete, through StorageMgr.DeleteImgAsync): the cloud no
        // longer lists it. An image the cloud does not hold (an unsaved one) is refused there, which is why Delete sends only
        // saved (not dirty) images to the cloud.
        [Fact]
        public async Task DeletedImageLeavesThePatientsImages()
        {
            string patientId = (await mApp.SeedPatientsAsync(new { FirstName = "Del", LastName = "Ete", EmrId = "D-1" }))[0];
            var img = new Img { Id = Guid.NewGuid(), PatientId = Guid.Parse(patientId), FileType = "JPG", CaptureDate = 1773133200000 };
            await ApiService.Instance.InsertImgAsync(img);

            await ApiService.Instance.DeleteImgAsync(img);

            Assert.Empty(await ApiService.Instance.LoadImgsAsync(img.PatientId));
            Assert.Equal("Image not found", (await Assert.ThrowsAsync<Exception>(() => ApiService.Instance.DeleteImgAsync(img))).Message);
        }

        // Edits send only some fields: the patient edit (UpdatePatient: no location) keeps the patient at their location, and
        // the image update (InsertImg: PUT Image/ with CaptureDate null) keeps the capture date.
        [Fact]
        public async Task EditsKeepTheFieldsTheAppDoesNotSend()
        {
            string here = Guid.NewGuid().ToString();
            string id = (await mApp.SeedPatientsAsync(new { FirstName = "Ed", LastName = "Itor", EmrId = "E-1", LocationId = here }))[0];
            var patient = Assert.Single(await ApiService.Instance.LoadAllPatientsAsync(here));
            var img = new Img { Id = Guid.NewGuid(), PatientId = patient.Id, FileType = "JPG", Eye = "OD", CaptureDate = 1773133200000 };
            await ApiService.Instance.InsertImgAsync(img);

            patient.Firstname = "Edna";
            await ApiService.Instance.UpdatePatientAsync(patient);
            img.Eye = "OS";
            await ApiService.Instance.UpdateImgAsync(img);

            var kept = Assert.Single(await ApiService.Instance.LoadAllPatientsAsync(here));
            Assert.Equal((Guid.Parse(id), "Edna"), (kept.Id, kept.Firstname));
            var updated = Assert.Single(await ApiService.Instance.LoadImgsAsync(patient.Id));
            Assert.Equal(("OS", 1773133200000L), (updated.Eye, updated.CaptureDate));
        }

        // The auto-save of an unsaved image (AutoSaveUnassignedImgAsync, UnsavedImage/save) takes the patient its record names:
        // the one with those names and that date of birth, or, for another date of birth, a new patient.
        [Fact]
        public async Task UnsavedImageIsSavedToThePatientItNames()
        {
            string eve = (await mApp.SeedPatientsAsync(new { FirstName = "Eve", LastName = "Saved", DateOfBirth = "1980-05-17T00:00:00Z" }))[0];
            Img Unsaved(DateTime dob) => new Img
            {
                Id = Guid.NewGuid(), FileType = "JPG", CaptureDate = 1773133200000, PatientFirstName = "Eve", PatientLastName = "Saved",
                PatientDob = DateTimeUtils.ConvertDOBToMillis(dob), LocationId = Guid.Parse(AlbeRo.App.aLocationId),
            };
            var same = Unsaved(new DateTime(1980, 5, 17));
            var other = Unsaved(new DateTime(1990, 1, 2));
            await ApiService.Instance.InsertUnsavedImgAsync(same);
            await ApiService.Instance.InsertUnsavedImgAsync(other);

            await ApiService.Instance.AutoSaveUnassignedImgAsync(same);
            await ApiService.Instance.AutoSaveUnassignedImgAsync(other);

            Assert.Equal(Guid.Parse(eve), same.PatientId);
            Assert.NotEqual(Guid.Empty, other.PatientId);
            Assert.NotEqual(same.PatientId, other.PatientId);
            Assert.Equal(other.Id, Assert.Single(await ApiService.Instance.LoadImgsAsync(other.PatientId)).Id);
        }

        // The patient list's activity feed (LoadRecentActivityAsync: Patient/v2/recent over the last year at the user's
        // location): a patient with an image captured there shows as a row with that capture.
        [Fact]
        public async Task ActivityFeedShowsThePatientsWithCaptures()
        {
            string id = (await mApp.SeedPatientsAsync(new { FirstName = "Ava", LastName = "Feed", EmrId = "F-1" }))[0];
            long captured = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeMilliseconds();
            await ApiService.Instance.InsertImgAsync(new Img
            {
                Id = Guid.NewGuid(), PatientId = Guid.Parse(id), FileType = "JPG", ModalityName = "Fundus",
                LocationId = Guid.Parse(AlbeRo.App.aLocationId), CaptureDate = captured,
            });

            var rows = await ApiService.Instance.LoadRecentActivity();

            var row = Assert.Single(rows, p => p.Id == Guid.Parse(id));
            Assert.Equal(("Ava", "Fundus", captured), (row.Firstname, row.ModalityName, row.LastCaptureDate));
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
