using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using LORVIDEX.Core.Upload;
using LORVIDEX.Tests.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // An image through the app's queue and upload, as StorageMgr joins them: SerializeUnsavedImgCoreAsync writes the .SER
    // record (DataContract XML of Img) and checks it with SerializedLocalQueueImageStore.ValidateReadableImage,
    // DeserializeImgAsync reads it back, UploadThenInsertNewImgAsync registers it with ApiService.InsertImgAsync
    // (Image/new, a patient) or InsertUnsavedImgAsync (UnsavedImage, none), whose body is JsonConvert of ImgDTO. The
    // agent registers its images on the same routes (AgentUploadService.UploadNewImageAsync), and the app reads image
    // records back with ApiService.DeserializeImageDTO. (ApiClient resolves routes under App.aApiUrl, a LocalSettings
    // value, so the app's POST itself is not made here.)
    public class ImgSerializationTests
    {
        static readonly HttpClient Http = new HttpClient();

        // What the cloud reads of an image record: ids, patient, files, dates.
        static readonly string[] Fields =
        {
            "patientid", "locationid", "deviceid", "modalityid", "devicetypeid", "patientlastname", "patientfirstname",
            "patientdob", "patientemrid", "filetype", "eye", "hdimgurl", "thumbnailurl", "capturedate", "createdat",
        };

        static JsonNode Field(JsonObject record, string name) =>
            record.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        static string Text(JsonNode node) =>
            node == null ? null : DateTimeOffset.TryParse(node.ToString(), out var when) && node.ToString().Contains('T')
                ? when.UtcDateTime.ToString("o") : node.ToString();

        static async Task<JsonObject> AgentRecordAsync(Img img, bool assigned, string folder)
        {
            using var cloud = await Cloud.StartAsync();
            await cloud.SeedAsync("rt-img");
            using var grant = await Http.PostAsync(cloud.Url + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = "rt-img", ["client_id"] = "agent",
            }));
            string token = (string)JsonNode.Parse(await grant.Content.ReadAsStringAsync())["access_token"];
            var request = new ImgUploadRequest
            {
                Id = Guid.NewGuid(), PatientId = img.PatientId, LocationId = img.LocationId, DeviceId = img.DeviceId,
                ModalityId = img.ModalityId, DeviceTypeId = img.DeviceTypeId, TenantId = img.TenantId,
                PatientLastName = img.PatientLastName, PatientFirstName = img.PatientFirstName, PatientDob = img.PatientDob,
                PatientEmrId = img.PatientEmrId, ModalityName = img.ModalityName, DeviceName = img.DeviceName,
                CaptureDate = img.CaptureDate, CreatedAt = img.CreatedAt, Eye = img.Eye, FileType = img.FileType,
                HdFilePath = img.HdImgUrl, ThumbnailFilePath = img.ThumbnailUrl,
            };
            using var upload = (IDisposable)Internal.New("AgentUploadService", new AgentSettings { ApiUrl = cloud.Url + "/" },
                () => Task.FromResult(token), new FileDiagnosticsLog(Path.Combine(folder, "agent.log")), null);
            var outcome = (UploadOutcome)await Internal.Await(Internal.Call(upload, "UploadNewImageAsync", request, CancellationToken.None));
            Assert.True(outcome.Succeeded, outcome.Error);
            return (await cloud.StateAsync())[assigned ? "Images" : "UnsavedImages"][request.Id.ToString()].AsObject();
        }

        // The queued image keeps its fields through its .SER record; the body the app registers it with carries them under
        // the names the agent's record of the same image uses; and the app reads the agent's record back as that image.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task QueuedImageIsRegisteredAsTheAgentRegistersIt(bool assigned)
        {
            var folder = Directory.CreateTempSubdirectory("lorvidex-img-").FullName;
            try
            {
                string hd = Path.Combine(folder, "DOE_JOHN_19700102_OD_E-12345_-HFA3-_.jpg"), thumb = Path.Combine(folder, "THUMB.jpg");
                File.WriteAllBytes(hd, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1 });
                File.WriteAllBytes(thumb, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 2 });
                var img = new Img
                {
                    Id = Guid.NewGuid(), Name = "DOE_JOHN", TenantId = 7, PatientId = assigned ? Guid.NewGuid() : Guid.Empty,
                    LocationId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), ModalityId = Guid.NewGuid(), DeviceTypeId = Guid.NewGuid(),
                    PatientLastName = "DOE", PatientFirstName = "JOHN", PatientDob = 2000000000000, PatientEmrId = "E-12345",
                    ModalityName = "Fundus", DeviceName = "HFA3", CaptureDate = 1773133200000, Eye = "OD", FileType = "JPG",
                    CreatedAt = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero), HdImgUrl = hd, ThumbnailUrl = thumb,
                };

                var serializer = new DataContractSerializer(typeof(Img));
                using var record = new MemoryStream();
                serializer.WriteObject(record, img);
                var validate = typeof(StorageMgr).GetNestedType("SerializedLocalQueueImageStore", BindingFlags.NonPublic).GetMethod("ValidateReadableImage");
                Assert.True((bool)validate.Invoke(null, new object[] { record }));
                record.Position = 0;
                var queued = (Img)serializer.ReadObject(record);
                var body = JsonNode.Parse(JsonConvert.SerializeObject(new ImgDTO(queued))).AsObject();

                var agent = await AgentRecordAsync(img, assigned, folder);
                Assert.Equal(img.Id.ToString(), Text(Field(body, "id")));
                foreach (var name in Fields.Where(n => Field(agent, n) != null))
                    Assert.True(Text(Field(agent, name)) == Text(Field(body, name)), $"{name}: agent {Field(agent, name)}, app {Field(body, name)?.ToJsonString() ?? "(none)"}");
                Assert.All(new[] { "patientid", "locationid", "deviceid", "patientlastname", "patientdob", "capturedate", "createdat" },
                    name => Assert.NotNull(Field(agent, name)));

                var read = (Img)typeof(ApiService).GetMethod("DeserializeImageDTO", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { JObject.Parse(agent.ToJsonString()) });
                Assert.Equal((img.PatientId, img.LocationId, img.DeviceId, img.PatientLastName, img.PatientDob, img.CaptureDate, img.CreatedAt, img.FileType),
                    (read.PatientId, read.LocationId, read.DeviceId, read.PatientLastName, read.PatientDob, read.CaptureDate, read.CreatedAt, read.FileType));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
