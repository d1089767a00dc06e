/*
 * Rewrites the serialized record of an image waiting in the Uploading folder after a patient
 * merge, so the stored copy carries the image's current patient id. While holding the local queue
 * mutation lease, it confirms through the queue authorization that the image is found, allowed,
 * uploading and has no unsaved copy. It then takes tenant and location from that authorization,
 * serializes the Img in memory and commits it through a sibling temp file with a validator. The
 * committed file is re-read and returned only when its Id and PatientId match; each refusal or
 * failure yields null, and exceptions are logged after temp cleanup.
 */
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using StorageFile = Windows.Storage.StorageFile;
using File = System.IO.File;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private async Task<StorageFile> RestampUploadingImageStampAfterPatientMergeAsync(AlbeRo.Entities.Img img)
        {
            // Invalid input returns null before the lease is taken, so no file is touched.
            if (img == null || img.Id == Guid.Empty || img.PatientId == Guid.Empty)
            {
                return null;
            }

            // The lease covers the whole check, serialize and commit sequence, and passing
            // localQueueMutationLeaseHeld: true tells the authorization call that the caller
            // already holds it.
            using (await AcquireLocalQueueMutationLeaseAsync())
            {
                SerializedLocalQueueAuthorization permission = await AuthorizeSerializedLocalQueueImageAsync(
                    img.Id,
                    "patient-merge-restamp",
                    localQueueMutationLeaseHeld: true);
                // Any other state, for example an image that is allowed but also has an unsaved
                // copy, returns null with no write.
                if (!permission.Found
                    || !permission.Allowed
                    || !permission.HasUploading
                    || permission.HasUnsaved)
                {
                    return null;
                }

                // Tenant is always overwritten from the authorization, while location is filled
                // only when empty, so an existing location is kept.
                img.TenantId = permission.TenantId;
                if (img.LocationId == Guid.Empty)
                {
                    img.LocationId = permission.LocationId;
                }

                StorageFile uploadingFile = await StorageMgr.TryGetSerializedImageAsync(aUploadingFolder, img.Id);
                if (uploadingFile == null)
                {
                    return null;
                }

                string committedPath = uploadingFile.Path;
                // The temp name is the committed path plus a fixed suffix, so it sits in the same
                // folder as the file it replaces.
                string replacementPath = committedPath + ".patient-merge.tmp";
                try
                {
                    using (App.EnterUiSection("StorageMgr.RestampUploading.cleanup"))
                    {
                        // A leftover temp file is deleted only while the committed file still
                        // exists, so a temp that might be the only surviving copy is kept.
                        if (File.Exists(replacementPath) && File.Exists(committedPath))
                        {
                            File.Delete(replacementPath);
                        }
                    }

                    byte[] serializedBytes;
                    using (App.EnterUiSection("StorageMgr.RestampUploading.serialize"))
                    {
                        DataContractSerializer serializer = new DataContractSerializer(typeof(Img));
                        using (MemoryStream stream = new MemoryStream())
                        {
                            serializer.WriteObject(stream, img);
                            serializedBytes = stream.ToArray();
                        }
                    }

                    // Captured once so the commit validator and the final check compare against
                    // the same patient id.
                    Guid expectedPatientId = img.PatientId;
                    using (App.EnterUiSection("StorageMgr.RestampUploading.commit"))
                    {
                        ValidatedAtomicFile.Commit(
                            committedPath,
                            replacementPath,
                            null,
                            stream => stream.Write(serializedBytes, 0, serializedBytes.Length),
                            output =>
                            {
                                // The validator reads the output from its start, so a seekable
                                // stream is rewound first.
                                if (output.CanSeek)
                                {
                                    output.Position = 0;
                                }

                                Guid observedImageId;
                                Guid observedPatientId;
                                // Checks short-circuit left to right: the version must be readable
                                // for "urn:AlbeRo:Img", Id must equal img.Id, and the first
                                // PatientId element must equal the expected id.
                                return AltVersionChecker.TryReadSemanticVersion(
                                        output,
                                        "urn:AlbeRo:Img",
                                        "Img",
                                        out _)
                                    && AltVersionChecker.TryExtractDataContractGuidElement(
                                        output,
                                        null,
                                        "Img",
                                        "Id",
                                        out observedImageId)
                                    && observedImageId == img.Id
                                    && AltVersionChecker.TryReadFirstDataContractGuidElement(
                                        output,
                                        null,
                                        "Img",
                                        "PatientId",
                                        out observedPatientId)
                                    && observedPatientId == expectedPatientId;
                            });
                    }

                    // The file is fetched and deserialized again as a check separate from the
                    // commit validator.
                    StorageFile committedFile = await StorageMgr.TryGetSerializedImageAsync(aUploadingFolder, img.Id);
                    if (committedFile == null)
                    {
                        return null;
                    }

                    Img observed = await DeserializeImgAsync(committedFile);
                    return observed != null
                        && observed.Id == img.Id
                        && observed.PatientId == expectedPatientId
                        ? committedFile
                        : null;
                }
                catch (Exception ex)
                {
                    // Cleanup failures are swallowed so the original exception still reaches the
                    // error log.
                    try
                    {
                        if (File.Exists(replacementPath) && File.Exists(committedPath))
                        {
                            File.Delete(replacementPath);
                        }
                    }
                    catch
                    {
                    }

                    await Utils.WriteErrorLogAsync(
                        Utils.ErrorCategory.FileSystem.ToString(),
                        ex.Message,
                        "Patient merge recovery could not restamp Uploading metadata for " + img.Id.ToString());
                    return null;
                }
            }
        }
    }
}
