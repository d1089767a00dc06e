/*
 * Holds per-file working state for photo and OCT candidates, validated file snapshots, handoff
 * reservations and cached cloud patient facts, and works out which configured storage roots can be
 * read. DiscoverRootsAsync keys roots by rewritten location and groups their paths by parent
 * folder. For each group it tries a direct folder first, then a saved grant, and otherwise marks
 * the group as needing a grant, returning one status per group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Dicom.Topcon;
using LORVIDEX.Core.Topcon;
using AlbeRo.Entities;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        private sealed partial class PhotoCandidate
        {
            /// <summary>
            /// Photo candidate state is set through public setters, so these flags and the file,
            /// root and source names can change after construction.
            /// </summary>
            internal bool Skip { get; set; }
            internal bool Blocked { get; set; }
            internal OptosLocalFileObservation Observation { get; set; }
            internal StorageFile File { get; set; }
            internal RootHandle Root { get; set; }
            internal string SourceFolderPath { get; set; }
            internal string SourceFileName { get; set; }
        }

        /// <summary>
        /// Unlike the photo candidate, an OCT candidate is built from its dataset row and adds
        /// flags for waiting on an archive folder, holding for a file and being handed to working.
        /// </summary>
        private sealed class OctCandidate
        {
            /// <summary>
            /// Row has a private setter, so this constructor is the only place it is assigned.
            /// </summary>
            internal OctCandidate(OctDatasetRow row) { Row = row; }
            internal OctDatasetRow Row { get; private set; }
            internal bool Skip { get; set; }
            internal bool Blocked { get; set; }
            internal bool WaitsForArchiveFolder { get; set; }
            internal bool HoldForFile { get; set; }
            internal OptosLocalFileObservation Observation { get; set; }
            internal StorageFile File { get; set; }
            internal RootHandle Root { get; set; }
            internal string SourceFolderPath { get; set; }
            internal string SourceFileName { get; set; }
            internal bool HandedToWorking { get; set; }
        }

        private sealed class ValidatedSnapshot
        {
            internal ValidatedSnapshot(byte[] bytes, string contentSha256, string fileType)
            {
                // The byte array reference is stored as given, so changes the caller makes to that
                // array show through Bytes.
                Bytes = bytes; ContentSha256 = contentSha256; FileType = fileType;
            }

            internal byte[] Bytes { get; private set; }
            internal string ContentSha256 { get; private set; }
            internal string FileType { get; private set; }
        }

        private sealed class DurableHandoffReservation
        {
            internal DurableHandoffReservation(string workingDisplayName, string originalFileName,
                int tenantId, Guid locationId, string storeFingerprintSha256,
                IDictionary<string, string> extractedData)
            {
                WorkingDisplayName = workingDisplayName;
                OriginalFileName = originalFileName;
                TenantId = tenantId;
                LocationId = locationId;
                StoreFingerprintSha256 = storeFingerprintSha256;
                // Copying into a new ordinal dictionary keeps the reservation's data apart from
                // later edits to the caller's dictionary; a null extractedData makes this
                // constructor throw ArgumentNullException.
                ExtractedData = new Dictionary<string, string>(extractedData, StringComparer.Ordinal);
            }

            internal string WorkingDisplayName { get; private set; }
            internal string OriginalFileName { get; private set; }
            internal int TenantId { get; private set; }
            internal Guid LocationId { get; private set; }
            internal string StoreFingerprintSha256 { get; private set; }
            internal Dictionary<string, string> ExtractedData { get; private set; }
        }

        private sealed class CloudPatientFacts
        {
            internal DateTimeOffset FetchedUtc;
            /// <summary>
            /// Facts starts as an empty list, so a fresh instance never has a null Facts.
            /// </summary>
            internal List<CloudImageFact> Facts = new List<CloudImageFact>();
            internal ImageNet5CloudPresence Status;
            internal Guid? PatientId;
        }

        /// <summary>
        /// A null storageRoots yields an empty list; otherwise the list holds one status per parent
        /// group, not one per root.
        /// </summary>
        public static async Task<List<ImageNet5RootStatus>> DiscoverRootsAsync(IReadOnlyList<ImageNet5StorageRoot> storageRoots = null)
        {
            var result = new List<ImageNet5RootStatus>();
            if (storageRoots != null)
            {
                // Keys compare case-insensitively, so roots whose rewritten locations differ only
                // by case share one entry.
                var pipelineByPath = new Dictionary<string, ImageNet5StorageRoot>(StringComparer.OrdinalIgnoreCase);
                var pipelinePaths = new List<string>(storageRoots.Count);
                foreach (var root in storageRoots)
                {
                    if (root == null || string.IsNullOrWhiteSpace(root.Location)) continue;
                    pipelinePaths.Add(root.Location);
                    // The raw location goes to grouping, while the lookup key is its rewritten
                    // form.
                    var key = ImageNet5PathResolver.RewriteLocation(root.Location, null);
                    // When two roots rewrite to the same key, the first one keeps the entry.
                    if (!pipelineByPath.ContainsKey(key)) pipelineByPath[key] = root;
                }
                foreach (var group in ImageNet5RootGrouping.GroupByParent(pipelinePaths))
                {
                    // If no entry matches the group's sample child, storageRoot stays null and the
                    // usage fields below pass as null.
                    pipelineByPath.TryGetValue(group.SampleChild, out var storageRoot);
                    string accepted = null;
                    ImageNet5RootState state;
                    // Direct needs a folder with a usable path; otherwise a
                    // saved grant is tried before asking for one.
                    var direct = await ConfigService.TryGetDirectFolderAsync(group.SampleChild);
                    if (direct != null && !string.IsNullOrWhiteSpace(direct.Path))
                    {
                        state = ImageNet5RootState.Direct;
                        accepted = direct.Path;
                    }
                    else
                    {
                        ConfigService.ImageNet5RootGrant grant = null;
                        try
                        {
                            grant = await ConfigService.FindImageNet5RootGrantAsync(group.SampleChild);
                        }
                        catch
                        {
                            grant = null;
                        }
                        // A grant counts only when it carries a folder with a non-blank path; a
                        // grant with no folder falls through to NeedsGrant.
                        if (grant != null && grant.Folder != null && !string.IsNullOrWhiteSpace(grant.Folder.Path))
                        {
                            state = ImageNet5RootState.Granted;
                            accepted = grant.Folder.Path;
                        }
                        else
                        {
                            // No accepted path is recorded here, so accepted stays null for this
                            // group.
                            state = ImageNet5RootState.NeedsGrant;
                        }
                    }
                    // Each status reports the group's parent path, its child count, whether it is
                    // a parent, and the sample child that was probed.
                    result.Add(new ImageNet5RootStatus(
                        storageRoot?.Usage,
                        storageRoot?.UsageName,
                        group.Parent,
                        state,
                        accepted,
                        group.ChildCount,
                        group.IsParent,
                        group.SampleChild));
                }
                return result;
            }
            return result;
        }
    }
}
