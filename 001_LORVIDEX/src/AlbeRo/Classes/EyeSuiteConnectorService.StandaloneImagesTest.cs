/*
 * Runs a standalone EyeSuite photo test for settings the user picked, and keeps this PC's photo
 * root in a short-lived cache. TestImagesStandaloneAsync gathers three inputs: cached device
 * names, the granted photos folder (looked up under its own timeout) and this PC's photo root.
 * From these it builds a filter for unsent records, then runs the service's test on a worker
 * thread under a deadline. A finished test that carried out a folder check is noted on the
 * instance only if that instance already exists. ReadThisPcImagesRootCachedAsync returns the
 * stored root until its next-look time passes, then reads it again and logs any change.
 */
using AlbeRo.Entities;
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// The whole photo test (saved photos, folder check and this PC's photo root) under
        /// one deadline, so a check that never returns becomes one clear line instead of the
        /// box hanging forever.
        /// </summary>
        public async Task<EyeSuiteImagesTest> TestImagesStandaloneAsync(
            EyeSuiteConnectionSettings settings = null, bool quick = false)
        {
            // Missing or unusable settings return a failed test at once, before any device list or
            // folder is touched. Null settings get a prompt to choose a PC; unusable settings get
            // settings.Problem as the message.
            if (settings == null || !settings.IsUsable)
            {
                return new EyeSuiteImagesTest(false, new[]
                {
                    settings == null
                        ? "Choose the EyeSuite PC: This PC, or type the other PC's name"
                          + " or IP address. Then press Test connection."
                        : settings.Problem
                });
            }

            List<string> devices = new List<string>();
            try
            {
                // Device names are taken only when the list was loaded for App.aLocationId;
                // otherwise devices stays empty.
                if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId) && StorageMgr.Instance.Devices != null)
                {
                    devices = StorageMgr.Instance.Devices
                        .Where(device => device != null)
                        .Select(device => device.Name)
                        .ToList();
                }
            }
            catch { devices = new List<string>(); } // no cached names: the photo scan runs without the proof list

            string chosenDevice = EyeSuiteConnectorService.ImageDeviceChoice;
            bool ownSavesOnThisPc = EyeSuiteConnectorService.ImagesSavedOnThisPc;
            StorageFolder chosen = null;
            try
            {
                if (ConfigService.HasEyeSuiteImagesGrant())
                {
                    // Its own bounded lookup: a folder on a share that does not answer must
                    // not block the whole test.
                    chosen = await EyeSuiteConnectorService.GuardAsync(
                        ConfigService.GetEyeSuiteImagesFolder(), EyeSuiteConnectorService.FolderLookupTimeout,
                        CancellationToken.None, "photos folder lookup").ConfigureAwait(false);
                }
            }
            catch { chosen = null; }

            // This PC's saved-photo root, read from EyeSuite's imaging settings.
            string thisPcRoot = await EyeSuiteConnectorService.GetImageBoxBySearchAsync(
                CancellationToken.None).ConfigureAwait(false);
            EyeSuiteImageRoots roots = new EyeSuiteImageRoots
            {
                SavesOnThisPc = ownSavesOnThisPc,
                ThisPcRoot = thisPcRoot,
                AlternateRoot = chosen?.Path
            };
            // The would-send set is read only if the lazy instance was already created, so running
            // a test never creates it. A null set excludes nothing.
            HashSet<uint> wouldSend = EyeSuiteConnectorService.sInstance.IsValueCreated
                ? EyeSuiteConnectorService.sInstance.Value.LastImageWouldSend() : null;
            // A record counts as unsent only when all of these hold: it is eligible for the device
            // names, its file stem is confirmed ready, and it lies under an allowed root. Any path
            // is allowed when own saves are on this PC; otherwise the path must start with this
            // PC's root or the chosen folder, ignoring case. It must also be missing from the
            // would-send set. Example: with no own saves, thisPcRoot "D:\Img" and no chosen
            // folder, "d:\img\a.jpg" passes the root check and "E:\x.jpg" fails it.
            Func<EyeSuiteImageRecord, bool> isUnsent = record => LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagingRules.IsEligibleForDevice(record, devices)
                && EyeSuiteConnectorService.ConfirmedReady(record.FileStem)
                && (ownSavesOnThisPc
                    || (!string.IsNullOrWhiteSpace(thisPcRoot)
                        && record.FilePath.StartsWith(thisPcRoot, StringComparison.OrdinalIgnoreCase))
                    || (chosen != null && !string.IsNullOrWhiteSpace(chosen.Path)
                        && record.FilePath.StartsWith(chosen.Path, StringComparison.OrdinalIgnoreCase)))
                && !(wouldSend != null && wouldSend.Contains(record.ImageKey));

            // The service test runs on the thread pool so the wait below can be bounded. Instance
            // gets these settings through ConfigureEndpoint before the test starts.
            Task<EyeSuiteImagesTest> work = Task.Run(delegate
            {
                EyeSuiteConnectorService service = EyeSuiteConnectorService.Instance;
                service.ConfigureEndpoint(settings);
                return service.TestImagesViaService(devices,
                    isUnsent,
                    roots, quick);
            });
            EyeSuiteImagesTest tested;
            try
            {
                // If ImagesTestTimeout passes first, the timeout exception becomes a failed result
                // with a fixed message and summary.
                tested = await EyeSuiteConnectorService.GuardAsync(work, EyeSuiteConnectorService.ImagesTestTimeout,
                    CancellationToken.None, "photo test").ConfigureAwait(false);
            }
            catch (EyeSuiteFolderTimeoutException)
            {
                // The test never finished: nothing is remembered from it.
                return new EyeSuiteImagesTest(false, new[]
                {
                    "The photo test did not finish in 2 minutes: EyeSuite's photos folder"
                    + " (or its share) does not answer. Choose the folder EyeSuite saves"
                    + " photos in, then test again."
                }) { Summary = "Photos: the photos folder did not answer in 2 minutes."
                    + " Choose the folder EyeSuite saves photos in (Photos folder)." };
            }

            // Only a test that carried out a folder check is remembered by the service.
            if (tested.FolderCheck != null && EyeSuiteConnectorService.sInstance.IsValueCreated)
            {
                EyeSuiteConnectorService.sInstance.Value.NoteImagesFolderTested(
                    tested.FolderCheck, tested.RecordedRoot);
            }
            return tested;
        }

        /// <summary>
        /// This PC's photo root, looked up again only once the cached answer has aged out;
        /// a changed root is logged.
        /// </summary>
        private async Task<string> ReadThisPcImagesRootCachedAsync(CancellationToken ct)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Before the next-look time, the last stored root is returned, which may be null.
            if (nowTicks < Interlocked.Read(ref this.mImagesThisPcRootNextLookUtcTicks))
            {
                return Volatile.Read(ref this.mImagesThisPcRoot);
            }
            // The next-look time is pushed forward before the lookup is awaited. Callers arriving
            // during the lookup therefore get the old root instead of starting their own lookup.
            Interlocked.Exchange(ref this.mImagesThisPcRootNextLookUtcTicks,
                nowTicks + EyeSuiteConnectorService.FolderIndexMaxAge.Ticks);
            string root = await EyeSuiteConnectorService.GetImageBoxBySearchAsync(ct).ConfigureAwait(false);
            // Exchange stores the new root and returns the old one. The stage is logged only when
            // the two differ ignoring case, including a change between null and a path.
            if (!string.Equals(Interlocked.Exchange(ref this.mImagesThisPcRoot, root), root, StringComparison.OrdinalIgnoreCase))
            {
                await this.RecordThrottledStageAsync("eyesuite-image-this-pc-root",
                    "This PC's EyeSuite photo root (its imaging ini) was read. root=" + (root ?? "none")).ConfigureAwait(false);
            }
            return root;
        }
    }
}
