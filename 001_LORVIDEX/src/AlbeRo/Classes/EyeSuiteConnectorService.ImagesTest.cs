using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>The photo test run through the connector (TestImagesStandaloneAsync): the server it tests, the test itself, and which files are ready.</summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private EyeSuiteConnectionSettings mImagesTestEndpoint;

        /// <summary>The EyeSuite server the next photo test reads.</summary>
        internal void ConfigureEndpoint(EyeSuiteConnectionSettings settings)
        {
            Volatile.Write(ref mImagesTestEndpoint, settings);
        }

        /// <summary>
        /// Tests the photos of the configured server: its photo list read once, a sample of the files looked for under
        /// <paramref name="roots"/> (one per root when <paramref name="quick"/>), counting only the photos
        /// <paramref name="isUnsent"/> accepts.
        /// </summary>
        internal EyeSuiteImagesTest TestImagesViaService(List<string> devices, Func<EyeSuiteImageRecord, bool> isUnsent,
            EyeSuiteImageRoots roots, bool quick)
        {
            EyeSuiteConnectionSettings settings = Volatile.Read(ref mImagesTestEndpoint) ?? CurrentSettings();
            StorageFolder chosen = null;
            try
            {
                if (ConfigService.HasEyeSuiteImagesGrant())
                    chosen = GuardAsync(ConfigService.GetEyeSuiteImagesFolder(), FolderLookupTimeout,
                        CancellationToken.None, "photos folder lookup").GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                chosen = null;
            }
            EyeSuiteImagesTest tested = RunImagesTest(settings, chosen, roots, ImageDeviceChoice, devices ?? new List<string>(), quick, isUnsent);
            if (tested.FolderCheck != null)
                NoteImagesConnection(settings);
            return tested;
        }

        /// <summary>False while the running connector holds the photo with this file name as still being written.</summary>
        internal static bool ConfirmedReady(string fileStem)
        {
            if (string.IsNullOrEmpty(fileStem))
                return false;
            if (!sInstance.IsValueCreated)
                return true;
            EyeSuiteConnectorService service = sInstance.Value;
            lock (service.mStateLock)
            {
                IReadOnlyList<EyeSuiteImageRecord> rows = service.mImageRows;
                if (rows == null)
                    return true;
                foreach (KeyValuePair<string, EyeSuiteImageFileHold> hold in service.mImageFileHolds)
                {
                    if (hold.Value.Problem != EyeSuiteImageFileProblem.StillBeingWritten)
                        continue;
                    foreach (EyeSuiteImageRecord row in rows)
                    {
                        if (string.Equals(EyeSuiteImageKeys.Key(service.mDatabaseId, row), hold.Key, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(row.FileStem, fileStem, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                }
            }
            return true;
        }
    }
}
