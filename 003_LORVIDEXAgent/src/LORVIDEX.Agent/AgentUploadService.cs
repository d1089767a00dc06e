/*
 * Uploads one image to the back end through a fixed sequence of HTTP calls and reports what
 * happened. UploadNewImageAsync drives the sequence. GetUploadPlanAsync fetches per-file SAS
 * upload URLs, PutFileToSasAsync PUTs the HD file and any thumbnail and converted PNG to them, and
 * then one of two insert calls registers the record. Optional server thumbnail generation and, for
 * unassigned images, an auto-save follow. Each API call gets a fresh bearer token from
 * AttachBearerAsync and a URI built from the configured API base, while blob PUTs rely on the SAS
 * URI alone. The nested private classes are the JSON shapes sent and received, serialized with
 * shared relaxed-escaping options, and all traffic goes through one HttpClient owned by the
 * service.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using LORVIDEX.Core.Upload;

namespace LORVIDEX.Agent;

/// <summary>
/// Holds a single HttpClient for its whole lifetime; Dispose releases that client, so the service
/// cannot send anything afterwards.
/// </summary>
internal sealed class AgentUploadService : IDisposable
{
    private readonly AgentSettings mSettings;
    /// <summary>
    /// Invoked once per API request just before sending, so each request carries whatever token the
    /// delegate returns at that moment.
    /// </summary>
    private readonly Func<Task<string>> mGetAccessTokenAsync;
    private readonly IDiagnosticsSink mLog;
    private readonly HttpClient mHttpClient;

    public AgentUploadService(
        AgentSettings settings,
        Func<Task<string>> getAccessTokenAsync,
        IDiagnosticsSink log,
        HttpMessageHandler? handlerOverride = null)
    {
        mSettings = settings ?? throw new ArgumentNullException(nameof(settings));
        mGetAccessTokenAsync = getAccessTokenAsync ?? throw new ArgumentNullException(nameof(getAccessTokenAsync));
        mLog = log ?? throw new ArgumentNullException(nameof(log));
        // With an override the client sends through that handler, and the
        // HttpClient(HttpMessageHandler) constructor also makes the client dispose it; otherwise
        // the default handler is used.
        mHttpClient = handlerOverride is null ? new HttpClient() : new HttpClient(handlerOverride);
    }

    public void Dispose()
    {
        mHttpClient.Dispose();
    }

    /// <summary>
    /// End-to-end new-image flow: ask the API for SAS URLs, upload the payload artifacts to Blob
    /// Storage, register the image record (either <c>Image/new</c> for assigned or
    /// <c>UnsavedImage</c> for unassigned), then optionally request server-side thumbnail
    /// generation and (unassigned-only) call <c>UnsavedImage/save</c> to persist the record.
    /// Returns a populated <see cref="UploadOutcome"/>.
    /// </summary>
    public async Task<UploadOutcome> UploadNewImageAsync(ImgUploadRequest request, CancellationToken cancellationToken = default)
    {
        // Stage is advanced before each step, so after a caught exception it still names the step
        // that failed: plan, upload, insert, thumbnails or autosave.
        var outcome = new UploadOutcome { ImageId = request.Id, Stage = "plan" };

        // Every exception, cancellation included, is caught below and turned into a failed
        // outcome, so callers learn of errors only through Succeeded and Error.
        try
        {
            // Both input checks run before any network call, so a bad request fails in the plan
            // stage without contacting the API.
            if (request.Id == Guid.Empty)
            {
                throw new InvalidOperationException("ImgUploadRequest.Id must be set.");
            }
            // Only the HD file is checked up front; a missing thumbnail or converted file surfaces
            // later as an exception from File.OpenRead during the upload stage.
            if (string.IsNullOrWhiteSpace(request.HdFilePath) || !System.IO.File.Exists(request.HdFilePath))
            {
                throw new System.IO.FileNotFoundException("HD file for upload not found.", request.HdFilePath ?? "(null)");
            }

            // Throws when the API gives no HD URI; the thumbnail and converted URIs may come back
            // null and only matter if those files are uploaded.
            var plan = await GetUploadPlanAsync(request.Id, request.FileType, cancellationToken);

            outcome.Stage = "upload";
            // The stopwatch times only the blob uploads, not the plan request or the insert, and
            // its elapsed time feeds the generated name.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            long bytes = 0;
            int files = 0;

            // The HD file always goes up first; each PutFileToSasAsync returns the local file
            // length, which is summed into bytes.
            bytes += await PutFileToSasAsync(plan.HdUploadUri, request.HdFilePath, plan.HdFileName, isConvertedPng: false, cancellationToken);
            files++;

            // A local thumbnail decides two later branches: the converted PNG is uploaded only
            // inside this block, and server-side thumbnail generation runs only when there is no
            // local thumbnail.
            bool hasLocalThumbnail = !string.IsNullOrWhiteSpace(request.ThumbnailFilePath);
            if (hasLocalThumbnail)
            {
                bytes += await PutFileToSasAsync(plan.ThumbnailUploadUri, request.ThumbnailFilePath!, plan.ThumbnailFileName, isConvertedPng: false, cancellationToken);
                files++;

                // The converted PNG is sent only for PDF, TIF and DCM with a non-blank converted
                // path; the comparisons are exact and case-sensitive, so "pdf" does not qualify.
                if (IsConvertedEligible(request.FileType) && !string.IsNullOrWhiteSpace(request.ConvertedFilePath))
                {
                    bytes += await PutFileToSasAsync(plan.ConvertedUploadUri, request.ConvertedFilePath!, plan.ConvertedFileName, isConvertedPng: true, cancellationToken);
                    files++;
                }
            }

            watch.Stop();
            outcome.FilesUploaded = files;
            outcome.BytesUploaded = bytes;

            // Name becomes `{kbytes}_{elapsedMs}` unless a TIF/PDF upload already carries one.
            if ((request.FileType != "TIF" && request.FileType != "PDF") || request.Name is null)
            {
                // Example: 2,345,678 bytes uploaded in 1,234 ms gives "2345_1234". Integer
                // division drops the remainder, so anything under 1,000 bytes gives a "0_" prefix.
                request.Name = ((ulong)bytes / 1000) + "_" + (float)watch.ElapsedMilliseconds;
            }

            outcome.Stage = "insert";
            // IsUnassigned picks the endpoint: the UnsavedImage record embeds the plan's SAS URIs,
            // while the Image/new body does not use the plan at all.
            if (request.IsUnassigned)
            {
                await InsertUnassignedAsync(request, plan, cancellationToken);
            }
            else
            {
                await InsertAssignedAsync(request, cancellationToken);
            }

            // Runs for assigned and unassigned images whenever no local thumbnail was uploaded. A
            // non-success status is not thrown, so ServerThumbnailsRequested means the request was
            // sent, not that thumbnails were made.
            if (!hasLocalThumbnail)
            {
                outcome.Stage = "thumbnails";
                await RequestServerThumbnailsAsync(request.PatientId, request.Id, cancellationToken);
                outcome.ServerThumbnailsRequested = true;
            }

            // Auto-save applies only to unassigned images whose request asks for it; its HTTP
            // result is logged, not checked.
            if (request.IsUnassigned && request.AttemptApiAutoSave)
            {
                outcome.Stage = "autosave";
                await ApiAutoSaveUnassignedAsync(request.Id, cancellationToken);
            }

            outcome.Stage = "done";
            outcome.Succeeded = true;
        }
        catch (Exception ex)
        {
            outcome.Succeeded = false;
            outcome.Error = ex.Message;
        }

        // The summary is logged once per call on both the success and failure paths, after the
        // try/catch; an exception from AppendAsync itself is not caught here.
        await mLog.AppendAsync("AgentUpload", outcome.Describe());
        return outcome;
    }

    /// <summary>
    /// Calls <c>GET /Image/upload?id=&lt;guid&gt;&amp;filetype=&lt;type&gt;</c> with the tenant bearer
    /// and parses the three SAS URLs into an <see cref="ImgUploadPlan"/>.
    /// </summary>
    public async Task<ImgUploadPlan> GetUploadPlanAsync(Guid imageId, string? fileType, CancellationToken cancellationToken = default)
    {
        // Only the file type is escaped, and a null type is sent as an empty filetype value; the
        // Guid is written in its default hyphenated form.
        var apiPath = $"Image/upload?id={imageId}&filetype={Uri.EscapeDataString(fileType ?? string.Empty)}";
        var request = new HttpRequestMessage(HttpMethod.Get, BuildApiUri(apiPath));
        try
        {
            // A token failure throws before anything is sent, and the finally block still disposes
            // the request.
            await AttachBearerAsync(request);
            using var response = await mHttpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check but is used only when the status is a
            // success.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"Unable to retrieve image upload URL (HTTP {(int)response.StatusCode}).");
            }

            // Case-insensitive matching lets imgUrl, ImgUrl or IMGURL bind the same property;
            // malformed JSON throws JsonException, which the caller's catch reports.
            var parsed = JsonSerializer.Deserialize<UploadPlanResponse>(payload, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (parsed is null || string.IsNullOrWhiteSpace(parsed.HdImgUrl))
            {
                throw new InvalidOperationException("Image/upload response did not include an HD upload URI.");
            }

            // Each URL is trimmed, and blank optional URLs become null so that PutFileToSasAsync
            // rejects them only if that particular file is actually uploaded.
            return ImgUploadPlan.Create(
                imageId,
                fileType,
                parsed.HdImgUrl!.Trim(),
                string.IsNullOrWhiteSpace(parsed.ThumbnailUrl) ? null : parsed.ThumbnailUrl.Trim(),
                string.IsNullOrWhiteSpace(parsed.ImgUrl) ? null : parsed.ImgUrl.Trim());
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>
    /// An exact, case-sensitive match against three upper-case type codes; null gives false.
    /// </summary>
    private static bool IsConvertedEligible(string? fileType)
        => fileType == "PDF" || fileType == "TIF" || fileType == "DCM";

    /// <summary>
    /// Returns the file length taken when the stream is opened, not a byte count reported by the
    /// server.
    /// </summary>
    private async Task<long> PutFileToSasAsync(string? sasUri, string filePath, string fileNameHeader, bool isConvertedPng, CancellationToken cancellationToken)
    {
        // A missing SAS URI fails the upload.
        if (string.IsNullOrWhiteSpace(sasUri))
        {
            throw new InvalidOperationException("No SAS upload URI available for " + fileNameHeader + ".");
        }

        // Using declarations dispose in reverse order: first the response, then the request with
        // its StreamContent, then this stream.
        using var stream = System.IO.File.OpenRead(filePath);
        var length = stream.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(sasUri))
        {
            Content = new StreamContent(stream),
        };
        // Headers are added without validation so the custom Filename and sv values pass through
        // unchanged; x-ms-blob-type BlockBlob makes Blob Storage create or replace the blob in a
        // single PUT.
        request.Headers.TryAddWithoutValidation("Filename", fileNameHeader);
        request.Headers.TryAddWithoutValidation("x-ms-version", "2020-10-02");
        request.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob");
        request.Headers.TryAddWithoutValidation("sv", "2020-10-02");
        if (isConvertedPng)
        {
            // Only the converted upload gets an explicit content type; the HD and thumbnail files
            // are sent without one.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        }

        using var response = await mHttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Blob upload failed for {fileNameHeader} (HTTP {(int)response.StatusCode}).");
        }
        return length;
    }

    // Assigned-image branch: POST the insert DTO to Image/new; 409 (conflict) is treated as benign.
    private async Task InsertAssignedAsync(ImgUploadRequest request, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(BuildInsertDto(request), sWireJsonOptions);
        var insertRequest = new HttpRequestMessage(HttpMethod.Post, BuildApiUri("Image/new"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        try
        {
            await AttachBearerAsync(insertRequest);
            using var response = await mHttpClient.SendAsync(insertRequest, cancellationToken);
            // A 409 Conflict counts as success, so inserting a record that already exists does not
            // fail the flow. Other failures are logged here with their status and then thrown, and
            // the caller logs the outcome again.
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Conflict)
            {
                await mLog.AppendAsync("AgentUpload", $"stage=insert imageId={request.Id} outcome=http-{(int)response.StatusCode}");
                throw new HttpRequestException(
                    $"Unable to insert image record (HTTP {(int)response.StatusCode}).");
            }
        }
        finally
        {
            insertRequest.Dispose();
        }
    }

    // Unassigned-image branch: posts `{ "UnsavedImages": [ {...wire record...} ] }` to /UnsavedImage;
    // 409 (conflict) is treated as benign.
    private async Task InsertUnassignedAsync(ImgUploadRequest request, ImgUploadPlan plan, CancellationToken cancellationToken)
    {
        // The record carries the local file paths and the plan's SAS URIs side by side.
        var record = BuildImgWireRecord(request, plan);
        // The envelope always holds exactly one record.
        var envelope = new UnsavedImagesEnvelope { UnsavedImages = new[] { record } };
        var body = JsonSerializer.Serialize(envelope, sWireJsonOptions);
        var insertRequest = new HttpRequestMessage(HttpMethod.Post, BuildApiUri("UnsavedImage"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        try
        {
            await AttachBearerAsync(insertRequest);
            using var response = await mHttpClient.SendAsync(insertRequest, cancellationToken);
            // Same 409 rule as the assigned branch, but nothing is logged here before throwing.
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Conflict)
            {
                throw new HttpRequestException(
                    $"Unable to insert unassigned image (HTTP {(int)response.StatusCode}).");
            }
        }
        finally
        {
            insertRequest.Dispose();
        }
    }

    // Asks the API to generate server-side thumbnails for the inserted image. A non-success
    // status is logged but not thrown, since the upload and insert have already succeeded.
    private async Task RequestServerThumbnailsAsync(Guid patientId, Guid imageId, CancellationToken cancellationToken)
    {
        // Asks for thumbnails of just this one image.
        var body = JsonSerializer.Serialize(new ThumbnailsRequest
        {
            PatientId = patientId,
            ImageIds = new[] { imageId },
        }, sWireJsonOptions);
        var thumbnailsRequest = new HttpRequestMessage(HttpMethod.Put, BuildApiUri("Image/thumbnails"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        try
        {
            await AttachBearerAsync(thumbnailsRequest);
            using var response = await mHttpClient.SendAsync(thumbnailsRequest, cancellationToken);
            // A non-success status is only logged, so the thumbnails stage still completes and the
            // flow moves on.
            if (!response.IsSuccessStatusCode)
            {
                await mLog.AppendAsync("AgentUpload", $"stage=thumbnails imageId={imageId} outcome=http-{(int)response.StatusCode}");
            }
        }
        finally
        {
            thumbnailsRequest.Dispose();
        }
    }

    // Calls `POST /UnsavedImage/save` with a `{ ImageId }` body right after the unassigned insert.
    // The resulting status is logged, never thrown: a failure leaves the row unsaved.
    private async Task ApiAutoSaveUnassignedAsync(Guid imageId, CancellationToken cancellationToken)
    {
        // ImageId is sent as a string, unlike the Guid values in ThumbnailsRequest.
        var body = JsonSerializer.Serialize(new AutoSaveRequest { ImageId = imageId.ToString() }, sWireJsonOptions);
        var saveRequest = new HttpRequestMessage(HttpMethod.Post, BuildApiUri("UnsavedImage/save"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        try
        {
            await AttachBearerAsync(saveRequest);
            using var response = await mHttpClient.SendAsync(saveRequest, cancellationToken);
            // Every status, success included, is logged and none is thrown; only a token failure
            // or a transport exception escapes to the caller.
            await mLog.AppendAsync("AgentUpload", $"stage=autosave imageId={imageId} outcome=http-{(int)response.StatusCode}");
        }
        finally
        {
            saveRequest.Dispose();
        }
    }

    private async Task AttachBearerAsync(HttpRequestMessage request)
    {
        // A null or whitespace token throws before the request is sent.
        var token = await mGetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("No access token available for API call.");
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Example: a base ending in "/api" becomes "/api/", and appending "Image/new" gives
    /// ".../api/Image/new"; a base that already ends in a slash is used as is.
    /// </summary>
    private Uri BuildApiUri(string relativePathAndQuery)
        => new(EnsureTrailingSlash(mSettings.ApiUrl) + relativePathAndQuery);

    /// <summary>
    /// A null or empty base is returned unchanged, and new Uri then rejects the resulting relative
    /// path with UriFormatException.
    /// </summary>
    private static string EnsureTrailingSlash(string url)
        => !string.IsNullOrEmpty(url) && !url.EndsWith("/", StringComparison.Ordinal) ? url + "/" : url;

    // Shared JSON serialization options for the wire DTOs. Relaxed escaping lets patient names
    // and file paths go out without escaping non-ASCII characters.
    private static readonly JsonSerializerOptions sWireJsonOptions = new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Response shape of GET /Image/upload: converted (png), thumbnail and HD upload URLs.
    private sealed class UploadPlanResponse
    {
        /// <summary>
        /// Bound case-insensitively in GetUploadPlanAsync; only HdImgUrl is required there.
        /// </summary>
        public string? ImgUrl { get; set; }
        public string? ThumbnailUrl { get; set; }
        public string? HdImgUrl { get; set; }
    }

    // Build the Image/new wire body for the assigned-image flow.
    private static ImgInsertDto BuildInsertDto(ImgUploadRequest request) => new()
    {
        Id = request.Id.ToString(),
        Name = request.Name,
        PatientId = request.PatientId.ToString(),
        PatientName = null,
        PatientLastName = request.PatientLastName,
        PatientFirstName = request.PatientFirstName,
        PatientDob = request.PatientDob,
        PatientEmrId = request.PatientEmrId,
        PatientGender = request.PatientGender,
        ModalityId = request.ModalityId.ToString(),
        ModalityName = request.ModalityName,
        DeviceId = request.DeviceId.ToString(),
        DeviceName = request.DeviceName,
        DeviceTypeId = request.DeviceTypeId?.ToString(),
        LocationId = request.LocationId.ToString(),
        CaptureDate = request.CaptureDate,
        CreatedAt = request.CreatedAt,
        CreatedAtInternal = request.CreatedAt,
        IsHidden = request.IsHidden,
        Eye = request.Eye,
        FileType = request.FileType,
        IsFAMarker = request.IsFAMarker,
        FATime = request.FATime ?? string.Empty,
        FAInterval = request.FAInterval ?? string.Empty,
    };

    // Build the unassigned-image wire record from the request and the upload plan.
    private static ImgWireRecord BuildImgWireRecord(ImgUploadRequest request, ImgUploadPlan? plan)
    {
        // IsShared is false only when the tenant claim parses and matches the image's tenant.
        var isShared = !int.TryParse(request.TenantIdClaim, out var claimTenantId) || request.TenantId != claimTenantId;
        // Both names must be non-blank; with only one present, LastFirstToString falls back to "No
        // Patient Assigned".
        var hasName = !string.IsNullOrWhiteSpace(request.PatientLastName) && !string.IsNullOrWhiteSpace(request.PatientFirstName);
        // Example for IsShared: claim "12" with TenantId 12 gives false, while TenantId 7, a
        // non-numeric claim or a null claim gives true. The three local paths go into ImgUrl,
        // ThumbnailUrl and HdImgUrl, the SAS URIs go into the upload URL fields, and IsDirty is
        // always true.
        return new ImgWireRecord
        {
            Id = request.Id,
            Name = request.Name,
            PatientId = request.PatientId,
            PatientLastName = request.PatientLastName,
            PatientFirstName = request.PatientFirstName,
            PatientDob = request.PatientDob,
            PatientEmrId = request.PatientEmrId,
            PatientGender = request.PatientGender,
            TenantId = request.TenantId,
            IsShared = isShared,
            ModalityId = request.ModalityId,
            ModalityName = request.ModalityName,
            DeviceId = request.DeviceId,
            DeviceName = request.DeviceName,
            DeviceTypeId = request.DeviceTypeId,
            LocationId = request.LocationId,
            LocationName = request.LocationName,
            CaptureDate = request.CaptureDate,
            CreatedAt = request.CreatedAt,
            IsHidden = request.IsHidden,
            Eye = request.Eye,
            FileType = request.FileType,
            ImgUrl = request.ConvertedFilePath,
            ThumbnailUrl = request.ThumbnailFilePath,
            HdImgUrl = request.HdFilePath,
            DataUrl = null,
            ImgUploadUrl = plan?.ConvertedUploadUri,
            ThumbnailUploadUrl = plan?.ThumbnailUploadUri,
            HdImgUploadUrl = plan?.HdUploadUri,
            IsDirty = true,
            Ignored = false,
            LastFirstToString = hasName
                ? request.PatientLastName + ", " + request.PatientFirstName
                : "No Patient Assigned",
            IsFAMarker = request.IsFAMarker,
            FATime = request.FATime ?? string.Empty,
            FAInterval = request.FAInterval ?? string.Empty,
        };
    }

    // Wire DTO for the POST /Image/new body. Properties without an explicit annotation serialize
    // under their PascalCase property name.
    private sealed class ImgInsertDto
    {
        /// <summary>
        /// Ids here are strings produced by Guid.ToString, whereas ImgWireRecord sends the same
        /// values as Guids.
        /// </summary>
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? PatientId { get; set; }
        public string? PatientName { get; set; }
        /// <summary>
        /// JSON names are mixed: patient, modality and device name fields are lowercase, while the
        /// id fields and flags keep PascalCase.
        /// </summary>
        [JsonPropertyName("patientlastname")] public string? PatientLastName { get; set; }
        [JsonPropertyName("patientfirstname")] public string? PatientFirstName { get; set; }
        [JsonPropertyName("patientdob")] public long? PatientDob { get; set; }
        [JsonPropertyName("patientemrid")] public string? PatientEmrId { get; set; }
        [JsonPropertyName("patientgender")] public bool? PatientGender { get; set; }
        [JsonPropertyName("ModalityId")] public string? ModalityId { get; set; }
        [JsonPropertyName("modalityname")] public string? ModalityName { get; set; }
        [JsonPropertyName("DeviceId")] public string? DeviceId { get; set; }
        [JsonPropertyName("devicename")] public string? DeviceName { get; set; }
        public string? LocationId { get; set; }
        public long? CaptureDate { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        /// <summary>
        /// CreatedAt goes out twice, as CreatedAt and as __createdAt, and both are filled from
        /// request.CreatedAt.
        /// </summary>
        [JsonPropertyName("__createdAt")] public DateTimeOffset? CreatedAtInternal { get; set; }
        [JsonPropertyName("IsHidden")] public bool IsHidden { get; set; }
        public string? Eye { get; set; }
        public string? FileType { get; set; }
        /// <summary>
        /// BuildInsertDto leaves these URL fields and DataUrl unset, so they serialize as null.
        /// </summary>
        public string? ImgUrl { get; set; }
        public string? ThumbnailUrl { get; set; }
        public string? HdImgUrl { get; set; }
        public string? DataUrl { get; set; }
        public string? DeviceTypeId { get; set; }
        public string? ImgUploadUrl { get; set; }
        public string? ThumbnailUploadUrl { get; set; }
        public string? HdImgUploadUrl { get; set; }
        [JsonPropertyName("IsFAMarker")] public bool IsFAMarker { get; set; }
        public string? FATime { get; set; }
        public string? FAInterval { get; set; }
    }

    // Wire record for the `POST /UnsavedImage` body. `IsHidden` goes out as `hidden`.
    private sealed class ImgWireRecord
    {
        /// <summary>
        /// Every JSON name here is lowercase except IsShared and LastFirstToString, which keep
        /// their casing.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("patientid")]
        public Guid PatientId { get; set; }

        [JsonPropertyName("patientlastname")]
        public string? PatientLastName { get; set; }

        [JsonPropertyName("patientfirstname")]
        public string? PatientFirstName { get; set; }

        [JsonPropertyName("patientdob")]
        public long PatientDob { get; set; }

        [JsonPropertyName("patientemrid")]
        public string? PatientEmrId { get; set; }

        [JsonPropertyName("patientgender")]
        public bool? PatientGender { get; set; }

        [JsonPropertyName("tenantid")]
        public int TenantId { get; set; }

        /// <summary>
        /// Computed from the tenant claim in BuildImgWireRecord.
        /// </summary>
        [JsonPropertyName("IsShared")]
        public bool IsShared { get; set; }

        [JsonPropertyName("modalityid")]
        public Guid ModalityId { get; set; }

        [JsonPropertyName("modalityname")]
        public string? ModalityName { get; set; }

        [JsonPropertyName("deviceid")]
        public Guid DeviceId { get; set; }

        [JsonPropertyName("devicename")]
        public string? DeviceName { get; set; }

        [JsonPropertyName("devicetypeid")]
        public Guid? DeviceTypeId { get; set; }

        [JsonPropertyName("locationid")]
        public Guid LocationId { get; set; }

        [JsonPropertyName("locationname")]
        public string? LocationName { get; set; }

        [JsonPropertyName("capturedate")]
        public long CaptureDate { get; set; }

        [JsonPropertyName("createdat")]
        public DateTimeOffset CreatedAt { get; set; }

        [JsonPropertyName("hidden")]
        public bool IsHidden { get; set; }

        [JsonPropertyName("eye")]
        public string? Eye { get; set; }

        [JsonPropertyName("filetype")]
        public string? FileType { get; set; }

        [JsonPropertyName("imgurl")]
        public string? ImgUrl { get; set; }

        [JsonPropertyName("thumbnailurl")]
        public string? ThumbnailUrl { get; set; }

        [JsonPropertyName("hdimgurl")]
        public string? HdImgUrl { get; set; }

        [JsonPropertyName("dataurl")]
        public string? DataUrl { get; set; }

        [JsonPropertyName("imguploadurl")]
        public string? ImgUploadUrl { get; set; }

        [JsonPropertyName("thumbnailuploadurl")]
        public string? ThumbnailUploadUrl { get; set; }

        [JsonPropertyName("hdimguploadurl")]
        public string? HdImgUploadUrl { get; set; }

        [JsonPropertyName("isdirty")]
        public bool IsDirty { get; set; }

        [JsonPropertyName("ignored")]
        public bool Ignored { get; set; }

        /// <summary>
        /// Either "Last, First" built from the patient names or the fixed text "No Patient
        /// Assigned".
        /// </summary>
        [JsonPropertyName("LastFirstToString")]
        public string? LastFirstToString { get; set; }

        [JsonPropertyName("isfamarker")]
        public bool IsFAMarker { get; set; }

        [JsonPropertyName("fatime")]
        public string? FATime { get; set; }

        [JsonPropertyName("fainterval")]
        public string? FAInterval { get; set; }
    }

    // Outer wrapper for the POST /UnsavedImage body.
    private sealed class UnsavedImagesEnvelope
    {
        /// <summary>
        /// InsertUnassignedAsync always fills this with a single record.
        /// </summary>
        [JsonPropertyName("UnsavedImages")]
        public ImgWireRecord[]? UnsavedImages { get; set; }
    }

    // PUT /Image/thumbnails body: `{PatientId, ImageIds: [Guid]}`.
    private sealed class ThumbnailsRequest
    {
        [JsonPropertyName("PatientId")]
        public Guid PatientId { get; set; }

        /// <summary>
        /// A single-element array holding the inserted image's id.
        /// </summary>
        [JsonPropertyName("ImageIds")]
        public Guid[]? ImageIds { get; set; }
    }

    // Body of POST /UnsavedImage/save — `{ ImageId }` and nothing else.
    private sealed class AutoSaveRequest
    {
        /// <summary>
        /// Holds the Guid's default string form from Guid.ToString.
        /// </summary>
        [JsonPropertyName("ImageId")]
        public string? ImageId { get; set; }
    }
}
