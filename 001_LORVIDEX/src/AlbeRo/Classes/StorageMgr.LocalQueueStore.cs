using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The reads of local queue files that are not StorageMgr's own: a .SER file's bytes and text.</summary>
    internal static class LocalQueueFileExtensions
    {
        public static async Task<string> LoadStringAsync(this MemoryStream stream)
        {
            stream.Position = 0;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        public static async Task<byte[]> LoadAsBufferAsync(this StorageFile file)
        {
            using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
            using (var bytes = new MemoryStream())
            {
                await stream.CopyToAsync(bytes).ConfigureAwait(false);
                return bytes.ToArray();
            }
        }
    }

    /// <summary>
    /// One queued image as a serialized record (its .SER file read whole): the image, the bytes, their hash, and where the
    /// image's original file is.
    /// </summary>
    internal sealed class SerializedImgRecord
    {
        internal sealed class SharingAttributes
        {
            public string OriginalImageFilePath { get; set; }
        }

        public Img Img { get; set; }
        public byte[] ImgBytes { get; set; }
        public string StudyImageHash { get; set; }
        public SharingAttributes ImageSharingAttributes { get; set; }

        public bool IsUsable()
        {
            return Img != null && Img.Id != Guid.Empty;
        }
    }

    /// <summary>
    /// The local queue as records: this version keeps it as .SER files (DataContract XML of <see cref="Img"/>) in the unsaved
    /// and uploading folders; these nested helpers give the queue code that reads it as a record store that view.
    /// </summary>
    public partial class StorageMgr
    {
        /// <summary>The .SER extension of a queued image record.</summary>
        private static class NewImg
        {
            public const string NewImgExt = ".SER";
        }

        private static class ImgSerializerOptions
        {
            /// <summary>The most characters a serialized image record may hold when read back.</summary>
            public const int MaximumJsonCharacters = 4 * 1024 * 1024;
        }

        private enum LocalQueueCommitResult
        {
            Committed,
            Rejected
        }

        /// <summary>One queue record: the image id, the file it is in, its bytes.</summary>
        private sealed class LocalQueueRecord
        {
            public Guid Id { get; set; }
            public string SerializedFilepath { get; set; }
            public byte[] ImageBytes { get; set; }
        }

        private static class BroadcastMessage
        {
            /// <summary>How a record's location is named in a commit note.</summary>
            public const string ImageLocationFile = "file:";
        }

        /// <summary>The folders the serialized queue lives in.</summary>
        private static class LocalStorageHelper
        {
            public static StorageFolder LocalSerializedUnsavedImgFolder => App.aUnsavedFolder;
        }

        /// <summary>What this installation is: a Windows app, not the Android build, so Android storage never applies.</summary>
        private static class SettingsSystemInfoHelper
        {
            public static bool IsAndroid() => false;

            public static Task<string> ResolveAndroidItemPathAsync(string fileName, string externalMediaStoreDir) => Task.FromResult<string>(null);
        }

        /// <summary>This installation's device id, as the agent and the health reports name it.</summary>
        private static class PtsHelper
        {
            public static string GetDeviceId() => new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation().Id.ToString("D");
        }

        /// <summary>Named one-at-a-time lanes: a key is held from TryAdd until TryRemove.</summary>
        private static class IAHelper
        {
            public static class SafetyValve
            {
                private static readonly ConcurrentDictionary<string, int> sHeld = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

                public static bool TryAdd(int value, string key) => sHeld.TryAdd(key, value);

                public static bool IsRunning(string key) => sHeld.ContainsKey(key);

                public static bool TryRemove(string key, bool forceRemove) => sHeld.TryRemove(key, out _) || forceRemove;
            }
        }

        private static class Constants
        {
            public static class Options
            {
                /// <summary>How long after a save a waiting evidence re-check looks again when its lane was busy.</summary>
                public const int kEvidenceWaiterNudgeFollowUpSeconds = 15;
            }
        }

        /// <summary>Conversions the queue's change checks compare with.</summary>
        private static class CommonOps
        {
            /// <summary>A time as the number yyyyMMddHHmmssff (local time), the form file dates are compared in.</summary>
            public static ulong ConvertBytesToBytesUIntDouble(DateTimeOffset value)
            {
                return ulong.Parse(value.LocalDateTime.ToString("yyyyMMddHHmmssff", System.Globalization.CultureInfo.InvariantCulture));
            }

            /// <summary>A byte count as an unsigned number (negative counts as 0).</summary>
            public static ulong ConvertBytesToBytesUIntDouble(long bytes)
            {
                return bytes < 0 ? 0UL : (ulong)bytes;
            }
        }

        /// <summary>The record of one queued image as this version stores it (DataContract XML of the Img).</summary>
        private sealed class ServerSyncUnsavedEnvelope
        {
            private static readonly DataContractSerializer sSerializer = new DataContractSerializer(typeof(Img));

            public Img Img { get; private set; }

            public static Task<ServerSyncUnsavedEnvelope> LoadAsync(Stream stream)
            {
                Img img = (Img)sSerializer.ReadObject(stream);
                return Task.FromResult(img == null ? null : new ServerSyncUnsavedEnvelope { Img = img });
            }

            /// <summary>The image in the record's bytes; null when they are not a readable record.</summary>
            public static Img TryExtractStudyImage(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0)
                {
                    return null;
                }
                try
                {
                    using (var stream = new MemoryStream(bytes))
                    {
                        return (Img)sSerializer.ReadObject(stream);
                    }
                }
                catch (SerializationException)
                {
                    return null;
                }
                catch (System.Xml.XmlException)
                {
                    return null;
                }
            }

            /// <summary>True when the record is an EyeSuite photo carried by one of the merged patients' EMR ids.</summary>
            public bool RetainsEyeSuitePhotoKey(ICollection<string> photoKeys)
            {
                return CarrierSenderFk.RetainsEyeSuitePhotoKey(Img?.PatientEmrId, photoKeys);
            }
        }

        /// <summary>Reads what a merge needs from a record's text or file: the photo key (EMR id), the image, its patient.</summary>
        private static class UnsavedPatientRepairService
        {
            private static Img FromText(string text)
            {
                return ServerSyncUnsavedEnvelope.TryExtractStudyImage(Encoding.UTF8.GetBytes(text ?? string.Empty));
            }

            public static Task<string> GetPhi(string recordText) => Task.FromResult(FromText(recordText)?.PatientEmrId);

            public static Task<Guid> GetSenderPatientId(string recordText) => Task.FromResult(FromText(recordText)?.PatientId ?? Guid.Empty);

            public static async Task<Img> GetImg(string serializedFilePath)
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(serializedFilePath);
                return await DeserializeImgAsync(file).ConfigureAwait(false);
            }
        }

        /// <summary>The queue's records: every .SER file of the unsaved and uploading folders (staging .SER.tmp files included).</summary>
        private static class LocalQueueDatabase
        {
            public static async Task<List<LocalQueueRecord>> GetLocalQueueRecordsAsync()
            {
                var records = new List<LocalQueueRecord>();
                foreach (StorageFolder folder in new[] { App.aUnsavedFolder, App.aUploadingFolder })
                {
                    if (folder == null)
                    {
                        continue;
                    }
                    foreach (StorageFile file in await folder.GetFilesAsync())
                    {
                        if (!IsCanonicalSerializedImageFile(file) && !IsSerializedImageStagingFile(file))
                        {
                            continue;
                        }
                        records.Add(new LocalQueueRecord
                        {
                            Id = GetLocalQueueImageId(file),
                            SerializedFilepath = file.Path,
                            ImageBytes = await file.LoadAsBufferAsync().ConfigureAwait(false),
                        });
                    }
                }
                return records;
            }

            /// <summary>Writes the record's bytes as its image's .SER beside it (a staging .SER.tmp is promoted); rejected when they are no record.</summary>
            public static Task<LocalQueueCommitResult> CommitLocalQueueRecordAsync(LocalQueueRecord record, string deviceId, string note)
            {
                return CommitAsync(record);
            }

            public static Task<LocalQueueCommitResult> CommitLocalQueueRevisionAsync(LocalQueueRecord record, string note)
            {
                return CommitAsync(record);
            }

            private static Task<LocalQueueCommitResult> CommitAsync(LocalQueueRecord record)
            {
                Img img = ServerSyncUnsavedEnvelope.TryExtractStudyImage(record?.ImageBytes);
                if (img == null || img.Id == Guid.Empty || string.IsNullOrWhiteSpace(record.SerializedFilepath))
                {
                    return Task.FromResult(LocalQueueCommitResult.Rejected);
                }
                string directory = Path.GetDirectoryName(record.SerializedFilepath);
                string destination = Path.Combine(directory, img.Id.ToString("D") + NewImg.NewImgExt);
                ValidatedAtomicFile.Commit(destination, destination + ".commit.tmp", null,
                    stream => stream.Write(record.ImageBytes, 0, record.ImageBytes.Length),
                    SerializedLocalQueueImageStore.ValidateReadableImage);
                if (!string.Equals(destination, record.SerializedFilepath, StringComparison.OrdinalIgnoreCase) && File.Exists(record.SerializedFilepath))
                {
                    File.Delete(record.SerializedFilepath);
                }
                return Task.FromResult(LocalQueueCommitResult.Committed);
            }
        }

        /// <summary>The check a .SER write must pass before it replaces the record: it reads back as an image with an id.</summary>
        private static class SerializedLocalQueueImageStore
        {
            public static bool ValidateReadableImage(Stream written)
            {
                if (written.CanSeek)
                {
                    written.Position = 0;
                }
                try
                {
                    Img img = (Img)new DataContractSerializer(typeof(Img)).ReadObject(written);
                    return img != null && img.Id != Guid.Empty;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>Reads a .SER file whole: the image, the bytes and their hash, and the image's original file in the inbox.</summary>
        private static class ImgSerializer
        {
            public static async Task<SerializedImgRecord> LoadAsync(StorageFile file)
            {
                byte[] bytes = await file.LoadAsBufferAsync().ConfigureAwait(false);
                using (var stream = new MemoryStream(bytes))
                {
                    SerializedImgRecord record = await LoadAsync(stream, null).ConfigureAwait(false);
                    if (record != null)
                    {
                        record.ImgBytes = bytes;
                        record.StudyImageHash = Convert.ToBase64String(SHA256.HashData(bytes));
                    }
                    return record;
                }
            }

            /// <summary>The record in the stream (null when it is none); <paramref name="expectedImage"/>, when given, must be its image.</summary>
            public static Task<SerializedImgRecord> LoadAsync(Stream stream, Img expectedImage)
            {
                Img img;
                try
                {
                    img = (Img)new DataContractSerializer(typeof(Img)).ReadObject(stream);
                }
                catch (Exception)
                {
                    return Task.FromResult<SerializedImgRecord>(null);
                }
                if (img == null || (expectedImage != null && expectedImage.Id != img.Id))
                {
                    return Task.FromResult<SerializedImgRecord>(null);
                }
                string original = App.aImgInboxFolder == null || string.IsNullOrWhiteSpace(img.HdImgUrl)
                    ? null
                    : Path.Combine(App.aImgInboxFolder.Path, GetPreferredLocalFileName(img, img.HdImgUrl));
                return Task.FromResult(new SerializedImgRecord
                {
                    Img = img,
                    ImageSharingAttributes = new SerializedImgRecord.SharingAttributes { OriginalImageFilePath = original },
                });
            }
        }

        /// <summary>
        /// The local queue's write lease, held by the async flow that writes the queue (so a write already holding it does not
        /// wait for itself), the bounded read of a record, and the cleanup of a record once its replacement is confirmed.
        /// </summary>
        private static class KeepSync
        {
            public static class LeaseState
            {
                public enum Context
                {
                    LocalQueue
                }

                internal static readonly AsyncLocal<bool> sHeld = new AsyncLocal<bool>();

                public static bool HoldsLease(Context context) => sHeld.Value;
            }

            public static class Lease
            {
                private sealed class Held : IDisposable
                {
                    public void Dispose()
                    {
                        LeaseState.sHeld.Value = false;
                    }
                }

                public static IDisposable OpenWriteLocal(LeaseState.Context context)
                {
                    LeaseState.sHeld.Value = true;
                    return new Held();
                }

                /// <summary>Notes the stamp (yyyyMMddHHmmssff) a record write under the lease is made for, in the support log.</summary>
                public static Task WriteAsync(LeaseState.Context context, ulong stamp)
                {
                    if (!LeaseState.HoldsLease(context))
                    {
                        throw new InvalidOperationException("A local queue write needs the local queue lease.");
                    }
                    return App.AppendSupportDiagnosticAsync("LocalQueue", "stage=lease-write stamp=" + stamp);
                }
            }

            /// <summary>A read-only view of a stream that refuses to read more than a budget of characters (bytes).</summary>
            public sealed class ByteBudgetStream : Stream
            {
                private readonly Stream mInner;
                private long mLeft;

                public ByteBudgetStream(Stream inner, int budget)
                {
                    mInner = inner;
                    mLeft = budget;
                }

                public override bool CanRead => true;
                public override bool CanSeek => false;
                public override bool CanWrite => false;
                public override long Length => throw new NotSupportedException();
                public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

                public override int Read(byte[] buffer, int offset, int count)
                {
                    int read = mInner.Read(buffer, offset, count);
                    mLeft -= read;
                    if (mLeft < 0)
                    {
                        throw new InvalidDataException("The record is larger than a serialized image may be.");
                    }
                    return read;
                }

                public override void Flush()
                {
                }

                public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
                public override void SetLength(long value) => throw new NotSupportedException();
                public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            }

            public sealed class ExclusionResult
            {
                public bool IsSuccess { get; set; }
                public Exception Error { get; set; }
            }

            public static class NewImgExclusions
            {
                /// <summary>
                /// After a record was replaced in place: the staging copies of the image (.SER.tmp) are removed; the record
                /// itself stays when <paramref name="RetainFile"/>.
                /// </summary>
                public static async Task<ExclusionResult> ExcludeConfirmedCleanupAsync(StorageFile file, Guid ImageId, bool RetainFile)
                {
                    try
                    {
                        StorageFolder folder = await file.GetParentAsync();
                        foreach (StorageFile staged in (await folder.GetFilesAsync()).Where(f => IsSerializedImageStagingFile(f) && GetLocalQueueImageId(f) == ImageId))
                        {
                            await staged.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        }
                        if (!RetainFile)
                        {
                            await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        }
                        return new ExclusionResult { IsSuccess = true };
                    }
                    catch (Exception ex)
                    {
                        return new ExclusionResult { IsSuccess = false, Error = ex };
                    }
                }
            }
        }
    }
}
