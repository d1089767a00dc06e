/*
 * Looks up a previously published dataset id in the local DICOM index, reads and validates a photo
 * file into an immutable snapshot, bounds a task wait by a timeout, and saves the outcome ledger.
 * Reading a snapshot takes the whole file into one buffer, hashes it, fully decodes it, then
 * compares size and modification time against an earlier observation before returning the bytes.
 * Saving the ledger writes a temp file, reads it back and validates it, then renames it over the
 * live file. Every exit from that save resets mOutcomesPersistInFlight, and a failure sets
 * mOutcomesDirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Security.Cryptography;

using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;

namespace AlbeRo.Classes
{
public sealed partial class ImageNet5ConnectorService
{
/// <summary>
/// Returns null on missing input, a non-.fda name, no usable row, or any query error, since the
/// catch swallows all exceptions.
/// </summary>
private async Task<Guid?> DatasetUidOfPublishedExamAsync(ImageNet5BrowseItem item)
{
if (item == null || string.IsNullOrWhiteSpace(item.Mrn) || string.IsNullOrWhiteSpace(item.DeclaredPath)) return null;
string workingName;
try { workingName = Path.GetFileName(item.DeclaredPath); } catch { return null; }
if (string.IsNullOrWhiteSpace(workingName) || !workingName.EndsWith(".fda", StringComparison.OrdinalIgnoreCase)) return null;
try
{
IReadOnlyList<LocalDicomIndexRecord> rows = await LocalDicomIndexStore.Instance.QueryInstancesAsync(new LocalDicomQueryCriteria
{
PatientId = item.Mrn.Trim(),
Modality = "OPT",
SourceWorkingName = workingName,
MaxResults = 50,
IncludeEvicted = true
});
string day = item.CaptureDate.HasValue ? item.CaptureDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null;
LocalDicomIndexRecord pick = null;
foreach (var row in rows ?? new List<LocalDicomIndexRecord>())
{
if (row == null || string.IsNullOrWhiteSpace(row.AppImageId)) continue;
// Rows with an empty StudyDate pass this filter; only a non-empty date that differs from the
// capture day in yyyyMMdd form is skipped.
if (day != null && !string.IsNullOrWhiteSpace(row.StudyDate) && !string.Equals(row.StudyDate, day, StringComparison.Ordinal)) continue;
// Keeps the row whose ReceivedUtc is ordinally greatest; a null value compares as empty, so any
// non-null value beats it.
if (pick == null || string.CompareOrdinal(row.ReceivedUtc ?? string.Empty, pick.ReceivedUtc ?? string.Empty) > 0) pick = row;
}
if (pick != null && Guid.TryParse(pick.AppImageId, out Guid existing) && existing != Guid.Empty) return existing;
}
catch { }
return null;
}

private async Task<ValidatedSnapshot> ReadValidatedSnapshotAsync(StorageFile file, OptosLocalFileObservation observation)
{
using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
{
// The buffer capacity and the ReadAsync count are uint, so larger streams cannot be read in one
// call.
if (stream.Size > uint.MaxValue)
throw new IOException("Photo payload exceeds the supported snapshot size.");

IBuffer buffer = await stream.ReadAsync(new Windows.Storage.Streams.Buffer((uint)stream.Size), (uint)stream.Size, InputStreamOptions.None);
// A short read fails here rather than hashing or returning a partial payload.
if (buffer.Length != stream.Size)
throw new IOException("Photo payload could not be read completely.");

string hashHex = HashHex(buffer);
string fileType;
using (InMemoryRandomAccessStream decodeStream = new InMemoryRandomAccessStream())
{
await decodeStream.WriteAsync(buffer);
// The write leaves the position at the end, so it is rewound before the decoder reads.
decodeStream.Seek(0);
BitmapDecoder decoder = await BitmapDecoder.CreateAsync(decodeStream);
fileType = PhotoFileTypeOf(decoder.DecoderInformation.CodecId);
if (fileType == null) throw new InvalidDataException("Photo payload is not a JPEG, PNG, BMP or TIFF image.");
// Decoding all pixels, not just the header, rejects payloads that are damaged after the header.
PixelDataProvider pixels = await decoder.GetPixelDataAsync();
byte[] pixelData = pixels.DetachPixelData();
if (pixelData == null || pixelData.Length == 0)
throw new InvalidDataException("Photo decode produced no pixels.");
}

BasicProperties properties = await file.GetBasicPropertiesAsync();
// A size or timestamp mismatch means the file changed after it was observed, so the read bytes may
// not be the observed file.
if (CheckedSize(properties.Size) != observation.SizeBytes || properties.DateModified.UtcDateTime.Ticks != observation.LastWriteUtcTicks)
throw new IOException("The photo changed during its final settle gate.");

CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
// A cut-off PNG can still decode, so its end chunk is checked on the raw bytes.
if (fileType == ".png" && !ImageNet5Codes.PngHasEnd(bytes)) throw new InvalidDataException("PNG ends before its end chunk (IEND): the file is cut off.");
return new ValidatedSnapshot(bytes, hashHex, fileType);
}
}
private static async Task<T> PropagatingExceptionAsync<T>(Task<T> task, TimeSpan timeout) where T : class
{
Task completed = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
// On timeout the task keeps running and is not cancelled.
if (!ReferenceEquals(completed, task))
{
// Reading Exception marks a later fault as observed, so it is not raised as an unobserved task
// exception.
task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
return null;
}
// A fault also returns null, so callers see a timeout and a failure the same way.
try { return await task.ConfigureAwait(false); } catch (Exception) { return null; }
}
private async Task PersistCopyLedgerAsync(TransferOutcomeLedger copy)
{
try
{
string body = copy.Serialize();
StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(OutcomesTempFileName, CreationCollisionOption.ReplaceExisting);
await FileIO.WriteTextAsync(file, body);
// The reload proves the written text deserializes before the rename replaces the live ledger; on
// failure the live file is left unchanged.
string reloaded = await FileIO.ReadTextAsync(file);
if (!TransferOutcomeLedger.TryDeserialize(reloaded, OutcomesHeader, out copy)) throw new InvalidDataException("The candidate IMAGEnet outcome ledger failed validation.");
await file.RenameAsync(OutcomesFileName, NameCollisionOption.ReplaceExisting);
}
catch (Exception ex)
{
mOutcomesDirty = true;
await RecordThrottledStageAsync("imagenet5-outcomes-io-failed", "write " + ex.GetType().Name);
}
finally { Interlocked.Exchange(ref mOutcomesPersistInFlight, 0); }
}
}

}
