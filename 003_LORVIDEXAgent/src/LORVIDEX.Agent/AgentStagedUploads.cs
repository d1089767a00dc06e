using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Upload;

namespace LORVIDEX.Agent;

/// <summary>
/// Assembles the images <see cref="AgentIngestSource"/> staged into upload requests and hands them
/// to <see cref="AgentUploadService"/>. The agent knows no patient record, so each goes up
/// unassigned with the names the filename parser found. One the upload refuses stays staged for
/// the next pass.
/// </summary>
internal static class AgentStagedUploads
{
    public static async Task UploadStagedAsync(AgentIngestSource ingest, AgentUploadService upload, CancellationToken cancellationToken)
    {
        foreach (var staged in ingest.StagedImages.ToArray())
        {
            var outcome = await upload.UploadNewImageAsync(ToUploadRequest(staged), cancellationToken);
            if (outcome.Succeeded)
            {
                ingest.StagedImages.Remove(staged);
            }
        }
    }

    public static ImgUploadRequest ToUploadRequest(AgentStagedImage staged)
    {
        var parsed = staged.ParsedMetadata;
        return new ImgUploadRequest
        {
            Id = staged.ImageId,
            PatientLastName = parsed.GetValueOrDefault("lastname"),
            PatientFirstName = parsed.GetValueOrDefault("firstname"),
            PatientEmrId = parsed.GetValueOrDefault("emrid"),
            PatientDob = long.TryParse(parsed.GetValueOrDefault("dob"), out var dob) ? dob : 0,
            DeviceName = parsed.GetValueOrDefault("device"),
            DeviceTypeId = Guid.TryParse(parsed.GetValueOrDefault("devicetypeid"), out var deviceTypeId) ? deviceTypeId : null,
            CaptureDate = long.TryParse(parsed.GetValueOrDefault("capturedate"), out var captured)
                ? captured
                : IngestDateParsing.ConvertDateTimeToMillis(File.GetLastWriteTime(staged.FilePath)),
            CreatedAt = DateTimeOffset.UtcNow,
            Eye = parsed.GetValueOrDefault("eye") ?? "OU",
            FileType = staged.FileType,
            HdFilePath = staged.FilePath,
        };
    }
}
