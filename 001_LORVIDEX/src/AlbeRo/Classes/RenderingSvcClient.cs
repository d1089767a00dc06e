using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.RenderingSvc
{
    /// <summary>One file sent to the rendering service (a device print) and, in its answer, the rendered output.</summary>
    public sealed class FileDTO
    {
        public string FileName { get; set; }
        public byte[] SourceFileBytes { get; set; }
        public int SourceFileSizeInBytes { get; set; }
        public string Engine { get; set; }
        public string OutputFileType { get; set; }
        public int RenderingTimeoutSec { get; set; }
        public int EngineMaxMemoryMB { get; set; }
        public Dictionary<string, string> EngineArgs { get; set; }
        public byte[] OutputFileBytes { get; set; }
        public int OutputFileSizeInBytes { get; set; }
        public string Errors { get; set; }
    }

    /// <summary>
    /// The cloud rendering service that turns a device print (.prn) into an image: the file is posted as JSON to the
    /// address in the setting "renderingserviceurl" and the answer carries the rendered file or its errors.
    /// </summary>
    public sealed class RenderingSvcClient
    {
        private const string UrlSettingKey = "renderingserviceurl";

        public async Task<FileDTO> RenderFileAsync(FileDTO source)
        {
            string url = ApplicationData.Current.LocalSettings.Values[UrlSettingKey] as string;
            if (string.IsNullOrWhiteSpace(url))
            {
                return new FileDTO { FileName = source?.FileName, Errors = "No rendering service address is set (" + UrlSettingKey + ")." };
            }

            int timeoutSec = source != null && source.RenderingTimeoutSec > 0 ? source.RenderingTimeoutSec : 20;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec + 10) })
            {
                if (!string.IsNullOrEmpty(App.aApiToken))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", App.aApiToken);
                }
                var content = new StringContent(JsonConvert.SerializeObject(source), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.PostAsync(url.Trim(), content).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new FileDTO { FileName = source?.FileName, Errors = "The rendering service answered " + (int)response.StatusCode + "." };
                    }
                    return JsonConvert.DeserializeObject<FileDTO>(body)
                        ?? new FileDTO { FileName = source?.FileName, Errors = "The rendering service sent no answer." };
                }
            }
        }
    }
}
