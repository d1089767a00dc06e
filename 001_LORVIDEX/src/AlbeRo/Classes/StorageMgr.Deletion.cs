/*
 * Counts and deletes locally queued image records, and deletes images and patients through the
 * cloud API. Counting scans the unsaved and uploading folders for canonical serialized image
 * files, deserializes each one, and matches it by patient id or by normalized EMR id. Deleting an
 * unsaved image removes each payload file first and the serialized metadata file last.
 * Authorization is checked again before every delete, and any failed check stops the deletion with
 * false. Cloud deletions run only when mUseCloud is set.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Upload;
using Auth0.OidcClient;
using CSJ2K;
using Newtonsoft.Json;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using System.Security.Cryptography;
using Windows.Graphics.Imaging;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// A record with a non-empty PatientId counts only if that id equals patientIdA or
        /// patientIdB. A record with an empty PatientId counts if its normalized EMR id equals
        /// either normalized input, compared ordinally. Each matching file adds one, so one record
        /// in each folder counts twice.
        /// </summary>
        public async Task<int> GetValidPatientDuplicateEmrCountAsync(string emrIdA, string emrIdB, Guid patientIdA, Guid patientIdB)
        {
            var normalizedA = LORVIDEX.Core.Patients.DuplicatePatientRules.NormalizeText(emrIdA);
            var normalizedB = LORVIDEX.Core.Patients.DuplicatePatientRules.NormalizeText(emrIdB);
            var validCount = 0;

            // A folder that is null is skipped rather than failing the whole count.
            foreach (var folder in new[] { App.aUnsavedFolder, App.aUploadingFolder })
            {
                if (folder == null) continue;
                var files = (await folder.GetFilesAsync()).Where(IsCanonicalSerializedImageFile).ToList();
                foreach (var file in files)
                {
                    try
                    {
                        var img = await DeserializeImgAsync(file);
                        if (img == null) continue;
                        // The id takes precedence: a record that has an id but a different one is
                        // never matched by EMR id, even if its EMR id matches.
                        if (img.PatientId != Guid.Empty)
                        {
                            if (img.PatientId == patientIdA || img.PatientId == patientIdB) validCount++;
                            continue;
                        }

                        var emrId = LORVIDEX.Core.Patients.DuplicatePatientRules.NormalizeText(img.PatientEmrId);
                        // A record whose EMR id normalizes to null never counts, even when an
                        // input also normalizes to null.
                        if (emrId != null && (
                            string.Equals(emrId, normalizedA, StringComparison.Ordinal)
                            || string.Equals(emrId, normalizedB, StringComparison.Ordinal)))
                            validCount++;
                    }
                    catch (Exception)
                    {
                        // Missing or corrupt sidecars do not contribute valid pending references.
                    }
                }
            }

            return validCount;
        }

        public async Task<int> GetUnsavedQueueCountAsync(bool localQueueMutationLeaseHeld)
        {
            // Its boolean result is discarded; the call is only awaited before the counts are
            // refreshed.
            await HasLocalQueueDurabilityFailureAsync(localQueueMutationLeaseHeld);
            // Legacy serialized entries are included, so the unsaved count reflects them too.
            var snapshot = await RefreshLocalQueueCountsAsync(includeSerializedLegacy: true);
            return snapshot.UnsavedCount;
        }

        internal async Task<bool> DeleteAuthorizedUnsavedImageAsync(
            AlbeRo.Entities.Img img, Windows.Storage.StorageFile serFile,
            string consumer, bool localQueueMutationLeaseHeld)
        {
            if (img == null || serFile == null) return false;
            // Payload paths are checked in HD, thumbnail, then image order. Blank paths are
            // dropped and duplicates are collapsed, so a path shared by two properties is deleted
            // once.
            var candidatePayloadPaths = new[] { img.HdImgUrl, img.ThumbnailUrl, img.ImgUrl }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct();
            foreach (var payloadPath in candidatePayloadPaths)
            {
                // Payloads go before the metadata file. If any payload cannot be deleted, the
                // serialized file stays, so the record is still found by later scans.
                if (!await DeleteLocalQueuePayloadIfAuthorizedAsync(
                    img, payloadPath, consumer))
                    return false;
            }
            // Authorization is checked again after all payload deletes and just before the
            // metadata file is removed.
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(
                img.Id, consumer, true);
            if (!IsAuthorizedUnsavedDeletion(authorization))
                return false;
            try { await serFile.DeleteAsync(StorageDeleteOption.PermanentDelete); return true; }
            catch (Exception ex)
            {
                Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                    $"Failed to delete authorized local queue metadata {serFile.Name}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when the payload was deleted or was already absent. Returns false when
        /// authorization fails or another error occurs.
        /// </summary>
        private async Task<bool> DeleteLocalQueuePayloadIfAuthorizedAsync(
            AlbeRo.Entities.Img img, string payloadPath, string consumer)
        {
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(
                img.Id, consumer, true);
            if (!IsAuthorizedUnsavedDeletion(authorization))
                return false;
            try
            {
                // A FileNotFoundException from this lookup or the delete counts as success,
                // because the payload is already gone.
                var file = await StorageFile.GetFileFromPathAsync(payloadPath);
                // Authorization is checked again after the asynchronous lookup, immediately before
                // the delete.
                authorization = await AuthorizeSerializedLocalQueueImageAsync(
                    img.Id, consumer, true);
                if (!IsAuthorizedUnsavedDeletion(authorization)) return false;
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (FileNotFoundException) { }
            catch (Exception ex)
            {
                Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.FileSystem.ToString(),
                    ex.Message, "Failed to delete authorized local queue payload");
                return false;
            }
            return true;
        }

        public async Task DeleteImgOnCloudAsync(AlbeRo.Entities.Img img)
        {
            // When cloud use is off, nothing is sent and the method completes without error.
            if (mUseCloud)
            {
                var claims = new Dictionary<string, string>();
                claims.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                claims.Add("username", App.aAuth0User.Profile["name"].ToString());
                claims.Add("patientid", CurrentPatient.Id.ToString());
                // ReduceImgProperties runs on the passed img before it is sent to the API.
                ReduceImgProperties(img);
                await ApiService.Instance.DeleteImgAsync(img);
            }
        }

        public async Task DeleteImgOnCloud(AlbeRo.Entities.Patient patient)
        {
            if (mUseCloud)
            {
                var claims = new Dictionary<string, string>();
                claims.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                claims.Add("username", App.aAuth0User.Profile["name"].ToString());
                claims.Add("patientid", patient.Id.ToString());
                await ApiService.Instance.DeletePatientAsync(patient);
                // The patient's caches are invalidated only after DeletePatientAsync returns
                // without throwing.
                InvalidatePatientCaches(patient.Id);
            }
        }
    }
}
