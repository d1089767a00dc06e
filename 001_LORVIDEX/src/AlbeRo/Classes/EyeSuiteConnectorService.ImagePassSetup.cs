/*
 * Gathers the inputs for one image pass and the list of folders the connector must keep out of.
 * BuildImagePassStateAsync resolves the image folders and wraps them in a file probe and a root
 * guard. It also attaches a device lookup and the already-sent image keys to a new ImagePassState.
 * CollectProtectedFoldersAsync fills a caller-supplied list from the application's own folders and
 * the configured grants, and returns a description of the first folder that failed to resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

#nullable enable

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        #region Imaging

        // Builds the state for one image pass. Returns null when there is no plan.
        private async Task<ImagePassState?> BuildImagePassStateAsync(
            EyeSuiteImagePlan? plan,
            List<string>? deviceNames,
            IEnumerable<string>? sentKeys,
            CancellationToken ct)
        {
            if (plan == null)
                return null;

            // Taken once, before any await, so the slow-root set is judged at the moment the pass
            // starts.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A changed image location clears the shared root backoff before the next pass.
            if (Interlocked.Exchange(ref mImageRootsChanged, 0) != 0)
                mImageRootBackoff.Clear();

            StorageFolder? imagesFolder = await ImagesFolderAsync(ct).ConfigureAwait(false);
            string thisPcRoot = await ThisPcImagesRootAsync(ct).ConfigureAwait(false);

            // Copied into locals so the DeviceOf lambda keeps the choice and device list fixed for
            // this pass, even if ImageDeviceChoice changes later.
            string chosenDevice = ImageDeviceChoice;
            // A null device list becomes empty, so the lambda never receives null.
            List<string> devices = deviceNames ?? new List<string>();

            var roots = new EyeSuiteImageRoots
            {
                SavesOnThisPc = ImagesSavedOnThisPc,
                ThisPcRoot = thisPcRoot,
                AlternateRoot = imagesFolder?.Path
            };
            WantPhotoSizeCount(roots, imagesFolder);

            var probe = new EyeSuiteUwpFileProbe(roots, imagesFolder, ImageStepTimeout);
            var state = new ImagePassState
            {
                Plan = plan,
                DeviceOf = image => EyeSuiteImageIdentity.DeviceNameFor(image, chosenDevice, devices),
                Roots = roots,
                Probe = probe,
                Guard = new EyeSuiteRootGuardProbe(probe, mImageRootBackoff.SlowRoots(nowTicks))
            };

            // A null sentKeys adds nothing, and only keys recognised as image keys are kept in the
            // state.
            foreach (string key in sentKeys ?? Enumerable.Empty<string>())
            {
                if (EyeSuiteImageKeys.IsImageKey(key))
                    state.SentKeys.Add(key);
            }

            return state;
        }

        #endregion

        // Adds every folder the connector must never touch. Returns the description of the
        // first folder that could not be resolved, or null when all of them were added.
        private async Task<string?> CollectProtectedFoldersAsync(
            List<EyeSuiteProtectedFolder> folders,
            CancellationToken ct)
        {
            // Each ??= below evaluates its right side only while failed is still null. After the
            // first failure, every later probe is skipped and its folder is never added.
            string? failed = null;

            // If the printouts folder is already held, its path is added directly. It is resolved
            // through ProbeProtectedFolderAsync only when it is not held and a grant exists.
            StorageFolder? ownFolder = Volatile.Read(ref mOwnFolder);
            if (ownFolder != null)
            {
                folders.Add(new EyeSuiteProtectedFolder("EyeSuite's printouts folder", ownFolder.Path));
            }
            else if (ConfigService.HasEyeSuitePrintoutsGrant())
            {
                failed ??= await ProbeProtectedFolderAsync(ConfigService.GetEyeSuitePrintoutsFolder(),
                    "EyeSuite's printouts folder", folders, ct).ConfigureAwait(false);
            }

            failed ??= await ProbeProtectedFolderAsync(ConfigService.GetInboxRootFolder(),
                "the Inbox folder", folders, ct).ConfigureAwait(false);

            StorageFolder? workingFolder = App.aWorkingFolder;
            if (workingFolder != null)
                folders.Add(new EyeSuiteProtectedFolder("DradeZa's Working folder", workingFolder.Path));

            // Reading LocalFolder can throw. The exception is swallowed, so this folder is simply
            // left out and is not reported as a failure.
            try
            {
                folders.Add(new EyeSuiteProtectedFolder("DradeZa's own data folder",
                    ApplicationData.Current.LocalFolder.Path));
            }
            catch (Exception)
            {
            }

            if (ConfigService.HasCellChekRootGrant())
            {
                failed ??= await ProbeProtectedFolderAsync(ConfigService.GetCellChekRootFolder(),
                    "the CellChek folder", folders, ct).ConfigureAwait(false);
            }

            failed ??= await ProbeProtectedFolderAsync(ConfigService.GetHeyexRootFolder(),
                "the HEYEX folder", folders, ct).ConfigureAwait(false);
            failed ??= await ProbeProtectedFolderAsync(ConfigService.GetHeyexExportFolder(),
                "the HEYEX export folder", folders, ct).ConfigureAwait(false);
            failed ??= await ProbeProtectedFolderAsync(ConfigService.GetOptosLocalStoreFolder(),
                "the Optos store folder", folders, ct).ConfigureAwait(false);
            failed ??= await ProbeProtectedFolderAsync(ConfigService.GetOptosAdvanceStoreFolder(),
                "the Optos Advance store folder", folders, ct).ConfigureAwait(false);

            try
            {
                foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                {
                    // Only FutureAccessList tokens carrying this exact, case-sensitive prefix name
                    // IMAGEnet roots. Any other entry is ignored.
                    if (entry.Token == null || !entry.Token.StartsWith("ImageNet5Root_", StringComparison.Ordinal))
                        continue;

                    failed ??= await ProbeProtectedFolderAsync(StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token).AsTask(),
                        "an IMAGEnet image location", folders, ct).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // An exception while enumerating or fetching the entries yields this general
                // description, unless an earlier failure was already recorded.
                failed ??= "the IMAGEnet image locations";
            }

            return failed;
        }
    }
}
