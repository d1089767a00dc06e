/*
 * Checks where browse items' files can be found, looks up what the cloud already holds for a
 * patient's MRN, and throttles history conversion when uploads fall behind. The two BindRootAsync
 * overloads resolve a declared location against a granted root and set the item to NoLocation,
 * NeedsGrant, Reachable or Missing. BuildCloudFactsAsync matches one patient by identity or MRN
 * query, collects dated images, and caches the result per MRN key in mCloudCache.
 * UpdateHistoryBacklogHoldAsync feeds the Working backlog into a gate, records each change of
 * state, and while held asks for a working-folder pass, spaced by a one-minute timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;

namespace AlbeRo.Classes;

public sealed partial class ImageNet5ConnectorService
{
    private async Task BindRootAsync(ImageNet5BrowseItem item, string? octRoot, int? datasetIdent)
    {
        // Without both a root and a dataset number no path can be built, so DeclaredPath is left
        // as it was.
        if (string.IsNullOrWhiteSpace(octRoot) || datasetIdent is null)
        {
            item.Reachability = ImageNet5Reachability.NoLocation;
            return;
        }

        RootHandle root = await ResolveRootAsync(octRoot);
        // An ungranted root shows the raw root as the path and skips any existence check.
        if (root.State == ImageNet5RootState.NeedsGrant)
        {
            item.DeclaredPath = octRoot;
            item.Reachability = ImageNet5Reachability.NeedsGrant;
            return;
        }

        // The dataset number is formatted with the invariant culture, so 42 becomes "42" on any
        // machine. GrantedLocation and Folder are taken as set whenever the state is not
        // NeedsGrant.
        string[] candidates = ImageNet5PathResolver.ResolveOct(octRoot, datasetIdent.Value.ToString(CultureInfo.InvariantCulture),
            new[] { new ImageNet5GrantedRoot(root.GrantedLocation!, root.Folder!.Path) });
        // The first candidate, or the root when there is none, is set before probing, so a Missing
        // item still shows a path.
        item.DeclaredPath = candidates == null || candidates.Length == 0 ? octRoot : candidates[0];

        // Candidates are tried in order and the first that exists under the root is reported.
        foreach (string candidate in candidates ?? Array.Empty<string>())
        {
            if (!await ExistsUnderRootAsync(root, candidate))
            {
                continue;
            }

            item.DeclaredPath = candidate;
            item.Reachability = ImageNet5Reachability.Reachable;
            return;
        }

        item.Reachability = ImageNet5Reachability.Missing;
    }

    /// <summary>
    /// Same outcome as the dataset overload, but only one resolved path is built and checked.
    /// </summary>
    private async Task BindRootAsync(ImageNet5BrowseItem item, string? location, string? fileName, string? fileExt)
    {
        if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(fileName))
        {
            item.Reachability = ImageNet5Reachability.NoLocation;
            return;
        }

        RootHandle root = await ResolveRootAsync(location);
        if (root.State == ImageNet5RootState.NeedsGrant)
        {
            item.DeclaredPath = location;
            item.Reachability = ImageNet5Reachability.NeedsGrant;
            return;
        }

        string resolved = ImageNet5PathResolver.Resolve(location, fileName, fileExt,
            new[] { new ImageNet5GrantedRoot(root.GrantedLocation!, root.Folder!.Path) });
        item.DeclaredPath = resolved;
        item.Reachability = await ExistsUnderRootAsync(root, resolved) ? ImageNet5Reachability.Reachable : ImageNet5Reachability.Missing;
    }

    private async Task<CloudPatientFacts> BuildCloudFactsAsync(string mrnKey, Guid patientUid, string? mrnAsTyped)
    {
        // A cached entry is reused while younger than CloudCacheTtl, except a Failed one, which is
        // fetched again. The lock covers only the dictionary and is not held across awaits, so two
        // concurrent calls for one key may both fetch, and the last write wins.
        lock (mCloudCache)
        {
            if (mCloudCache.TryGetValue(mrnKey, out CloudPatientFacts? cached)
                && DateTimeOffset.UtcNow - cached.FetchedUtc < CloudCacheTtl
                && cached.Status != ImageNet5CloudPresence.Failed)
            {
                return cached;
            }
        }

        var facts = new CloudPatientFacts { FetchedUtc = DateTimeOffset.UtcNow };
        try
        {
            var patients = new List<Patient>();
            // An identity match is preferred; the MRN query runs only when it finds nothing.
            Patient? byIdentity = await TryMatchDatabasePatientAsync(patientUid, mrnKey);
            if (byIdentity is not null)
            {
                patients.Add(byIdentity);
            }
            else
            {
                IList<Patient>? fetched = await ApiService.Instance.LoadPatientsFromQueryAsync(
                    string.Empty, string.Empty, mrnAsTyped ?? mrnKey, App.aLocationId);
                IList<Patient> onMrn = fetched ?? new List<Patient>();
                // Keeps rows whose normalised EMRId equals mrnKey and groups them by Id. Two rows
                // with one Id therefore count as one patient, not as an ambiguous match.
                IEnumerable<IGrouping<Guid, Patient>> groups = onMrn.Where(p => LORVIDEX.Core.Reconciliation.PatientIdentityRules.NormalizeEmrId(p.EMRId, false) == mrnKey).GroupBy(p => p.Id);
                patients = groups.Select(g => g.First()).ToList();
            }

            // Zero patients gives PatientNotFound and more than one gives PatientAmbiguous;
            // neither sets PatientId or collects images.
            if (patients.Count == 0)
            {
                facts.Status = ImageNet5CloudPresence.PatientNotFound;
            }
            else if (patients.Count > 1)
            {
                facts.Status = ImageNet5CloudPresence.PatientAmbiguous;
            }
            else
            {
                facts.PatientId = patients[0].Id;
                IList<Img>? cloudImgs = await ApiService.Instance.LoadImgsAsync(patients[0].Id);
                IList<Img> imgs = cloudImgs ?? new List<Img>();
                foreach (Img img in imgs)
                {
                    // Images with no capture date are skipped. The millisecond capture time is
                    // converted, then shifted to local time.
                    if (img is null || img.CaptureDate == 0)
                    {
                        continue;
                    }

                    DateTime captured = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate);
                    facts.Facts.Add(new CloudImageFact(img.Id, captured.ToLocalTime(), img.Eye, img.ModalityName, img.DeviceName, img.FileType));
                }

                // The status is Absent however many image facts were gathered; the images
                // themselves are returned in Facts.
                facts.Status = ImageNet5CloudPresence.Absent;
            }
        }
        catch (Exception ex)
        {
            // Facts added before the exception stay in the result. The cache check treats Failed
            // as stale.
            facts.Status = ImageNet5CloudPresence.Failed;
            await RecordThrottledStageAsync("imagenet5-cloud-presence-failed", "The already-in-DradeZa check could not reach the cloud. "
                + "exceptionType=" + ex.GetType().Name);
        }

        lock (mCloudCache)
        {
            mCloudCache[mrnKey] = facts;
        }

        return facts;
    }

    public async Task<IReadOnlyList<ImageNet5ActivityEntry>> GetActivityAsync()
    {
        await EnsureActivityLoadedAsync();
        lock (mActivity)
        {
            // The copy is made under the lock so callers can enumerate it while activity keeps
            // changing.
            return mActivity.ToList().AsReadOnly();
        }
    }

    private async Task ForgetOwedBesideProofAsync(ConnectorOwedEntry entry, string why)
    {
        // Remove returns null for an unknown key, so telemetry and the stage record happen once
        // per key.
        if (mOwed.Remove(entry.Key) is null)
        {
            return;
        }

        mOwedSettlePolicies.Remove(entry.Key);
        // The settle policy is removed with the entry before persisting, so both leave together.
        await PersistOwedAsync();
        ConnectorOwedTelemetry.Gone(OwedConnector, entry.Lane, entry.Key,
            entry.Reason + "/" + why, entry.FirstOwedUtcTicks, entry.Attempts, mOwed.Count);
        await RecordStageAsync("imagenet5-owed-gone",
            "An owed row left the IMAGEnet database; it can no longer be saved. lane=" + entry.Lane + " reason=" + entry.Reason + " why=" + why
            + " key=" + entry.Key + " owedNow=" + mOwed.Count.ToString(CultureInfo.InvariantCulture));
    }

    private async Task<bool> UpdateHistoryBacklogHoldAsync()
    {
        int cap = RefreshHistoryBacklogCap();
        int backlog = CaptureMgr.WorkingHistoryBacklog;
        // The state before the update lets the stage be recorded only when hold flips.
        bool wasHeld = mHistoryBacklogGate.IsHeld;
        bool held = mHistoryBacklogGate.Update(backlog, cap);
        if (held != wasHeld)
        {
            await RecordStageAsync(held ? "imagenet5-history-held-for-uploads" : "imagenet5-history-resumed",
                (held
                    ? "Older scans wait: history waiting for upload in Working (every device's, one disk and one line) reached the cap. "
                    : "Uploads caught up; the catch-up converts again. ")
                + "workingHistoryBacklog=" + backlog.ToString(CultureInfo.InvariantCulture)
                + " cap=" + cap.ToString(CultureInfo.InvariantCulture)
                + " resumeAt=" + HistoryBacklogGate.ResumeAt(cap).ToString(CultureInfo.InvariantCulture)
                + " capOverride=" + (Volatile.Read(ref mHistoryBacklogCapOverridden) != 0 ? "true" : "false"));
        }

        if (held)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A pass is requested at most once a minute by this timestamp, and only while storage
            // is authenticated.
            if (nowTicks - Interlocked.Read(ref mHistoryHeldPassRequestUtcTicks) >= TimeSpan.TicksPerMinute && StorageMgr.CheckIfAuthenticated())
            {
                Interlocked.Exchange(ref mHistoryHeldPassRequestUtcTicks, nowTicks);
                // Started without awaiting, so the caller gets the hold state at once; failures of
                // the pass are not observed here.
                _ = Task.Run(() => CaptureMgr.RequestWorkingFolderPassAsync());
            }
        }

        return held;
    }
}
