using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using AlbeRo.Entities;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The photos' side of the EyeSuite card's settings: the shared photos folder (its grant token, saved and reloaded),
    /// the route's chart folder, the connection the folder was last tested with, and the folder read as it is.
    /// </summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private const string ChartFolderSetting = "eyesuitechartfolder";
        private const string CloudModeSetting = "eyesuitecloudmode";
        private static readonly TimeSpan OpenPatientLookupTimeout = TimeSpan.FromSeconds(20);

        // A token set on the card and not saved yet (SaveSettings); null while nothing is waiting.
        private static string sImagesFolderTokenStaged;
        private static EyeSuiteConnectionSettings sImagesConnection;

        /// <summary>The token the shared photos folder is granted under; empty while no folder is chosen. A new value waits for <see cref="SaveSettings"/>.</summary>
        public static string ImagesFolderToken
        {
            get
            {
                string staged = Volatile.Read(ref sImagesFolderTokenStaged);
                if (staged != null)
                    return staged;
                return ConfigService.HasEyeSuiteImagesGrant() ? ConfigService.EyeSuiteImagesGrantToken : string.Empty;
            }
            set
            {
                Volatile.Write(ref sImagesFolderTokenStaged, value ?? string.Empty);
            }
        }

        /// <summary>Saves what the card changed: an emptied photos folder token gives the folder's grant up.</summary>
        public static void SaveSettings()
        {
            string staged = Interlocked.Exchange(ref sImagesFolderTokenStaged, null);
            if (staged != null && staged.Length == 0)
                ConfigService.ClearEyeSuiteImagesFolder();
        }

        /// <summary>Has the connector read its photos folder again from the saved settings.</summary>
        public static async Task LoadAsync()
        {
            EyeSuiteConnectorService service = Instance;
            service.NoteImagesFolderChanged();
            await service.GetImagesFolderAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Forgets the photos folder's path until the folder is read again.</summary>
        internal void ClearImagesFolderPath()
        {
            mImagesFolder = null;
            Volatile.Write(ref mImagesFolderPath, null);
            NoteImagesFolderChanged();
        }

        /// <summary>The chart folder the route sends through, as saved on the card; empty while none is.</summary>
        public static string ChartFolderPath
        {
            get { return App.ReadSettingText(ChartFolderSetting) ?? string.Empty; }
        }

        /// <summary>The route the photos take, as saved; the chart folder (EMR) unless Optos is saved.</summary>
        public static EyeSuiteCloudMode CloudMode
        {
            get
            {
                EyeSuiteCloudMode mode;
                return Enum.TryParse(App.ReadSettingText(CloudModeSetting), true, out mode) ? mode : EyeSuiteCloudMode.Emr;
            }
        }

        /// <summary>Saves the route's chart folder.</summary>
        public static void SavePath(string folderPath)
        {
            App.WriteSettingText(ChartFolderSetting, (folderPath ?? string.Empty).Trim());
            if (sInstance.IsValueCreated)
                sInstance.Value.TouchSnapshot();
        }

        /// <summary>The connection the photos folder was last tested with (a test that checked the folder); null before one.</summary>
        public static EyeSuiteConnectionSettings ImagesConnection
        {
            get { return Volatile.Read(ref sImagesConnection); }
        }

        private static void NoteImagesConnection(EyeSuiteConnectionSettings settings)
        {
            Volatile.Write(ref sImagesConnection, settings);
        }

        /// <summary>Who saves into the photos folder when that is one PC only: this PC when every photo is saved here; null otherwise.</summary>
        public static string ImagesSavedOnSingleFacility()
        {
            return ImagesSavedOnThisPc ? "this PC" : null;
        }

        /// <summary>The device photos are filed under when the photo itself names none: the chosen one, else EyeSuite's default.</summary>
        public static string DeviceName
        {
            get
            {
                List<string> devices;
                try
                {
                    devices = StorageMgr.Instance.Devices == null
                        ? new List<string>()
                        : StorageMgr.Instance.Devices.Where(device => device != null).Select(device => device.Name).ToList();
                }
                catch (InvalidOperationException)
                {
                    devices = new List<string>();
                }
                return EyeSuiteImageIdentity.DeviceNameFor(null, ImageDeviceChoice, devices);
            }
        }

        /// <summary>The photos folder as it is on the disk now: reachable, its dated folders (in it or in the device's folder), photos lying in it.</summary>
        public static EyeSuiteImageFolderReading ReadImageFolderState(string deviceName)
        {
            string folder = Instance.ImagesFolderPath;
            var reading = new EyeSuiteImageFolderReading();
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return reading;
                reading.Reachable = true;
                List<string> dated = EyeSuiteImageFolder.DatedFolders(folder).ToList();
                if (!string.IsNullOrWhiteSpace(deviceName))
                    dated.AddRange(EyeSuiteImageFolder.DatedFolders(Path.Combine(folder, deviceName.Trim())));
                reading.Dated = dated.Count > 0;
                reading.DatedFolders = dated.Select(Path.GetFileName).Take(3).ToList();
                reading.PatientFilesHere = EyeSuiteImageFolder.MostRecentImages(folder).Count > 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reading.Reachable = false;
            }
            return reading;
        }

        /// <summary>
        /// Opens a patient in DradeZa from the EyeSuite card: the patient is looked up by name and birth date, loaded, and
        /// the gallery opened at the photo in <paramref name="target"/>.
        /// </summary>
        public static async Task<EyeSuiteOpenOutcome> OpenPatientInOptosAdvanceAsync(Frame target, string lastName, string firstName,
            DateTime? dateOfBirth, Guid imgId, EyeSuiteConnectionSettings settings)
        {
            if (target == null || string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName) || !dateOfBirth.HasValue)
                return new EyeSuiteOpenOutcome(false, "no usable name and birth date");
            Task<CellChekPersonCloudFacts> lookup = OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(lastName, firstName, dateOfBirth);
            if (await Task.WhenAny(lookup, Task.Delay(OpenPatientLookupTimeout)) != lookup)
            {
                _ = lookup.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                return new EyeSuiteOpenOutcome(false, "DradeZa did not answer in time");
            }
            CellChekPersonCloudFacts found = await lookup;
            EyeSuitePersonCloudFacts facts = found == null
                ? new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)
                : new EyeSuitePersonCloudFacts(found.Status, found.PatientId, found.Facts);
            if (!facts.PatientFound || !facts.PatientId.HasValue)
                return new EyeSuiteOpenOutcome(false, "the patient is not in DradeZa");
            StorageMgr.Instance.ClearDirtyImgs();
            StorageMgr.Instance.ClearSelectedImgs();
            StorageMgr.Instance.CurrentPatient = null;
            Patient patient = await StorageMgr.Instance.GetPatient(facts.PatientId.Value, true);
            if (patient == null || patient.Id == Guid.Empty)
                return new EyeSuiteOpenOutcome(false, "DradeZa did not return the patient");
            StorageMgr.Instance.CurrentPatient = patient;
            _ = RecordStageAsync("eyesuite-open-patient", "server=" + (settings == null ? "none" : settings.Describe()));
            bool opened = GlobalHandlers.GlobalNavToPage(target, typeof(GalleryGridPage), true, imgId == Guid.Empty ? null : imgId);
            return new EyeSuiteOpenOutcome(opened, opened ? null : "the gallery could not be opened");
        }
    }

    /// <summary>What opening a patient from the EyeSuite card came to.</summary>
    public sealed class EyeSuiteOpenOutcome
    {
        public EyeSuiteOpenOutcome(bool success, string problem)
        {
            Success = success;
            Problem = problem;
        }

        public bool Success { get; }

        /// <summary>Why it did not open; null when it did.</summary>
        public string Problem { get; }
    }

    /// <summary>The shared photos folder as read from the disk.</summary>
    public sealed class EyeSuiteImageFolderReading
    {
        public bool Reachable { get; internal set; }

        /// <summary>Whether the folder holds dated (one per day) folders.</summary>
        public bool Dated { get; internal set; }

        /// <summary>The newest dated folders' names, newest first (at most three).</summary>
        public IReadOnlyList<string> DatedFolders { get; internal set; } = new string[0];

        /// <summary>Whether photos lie directly in the folder instead of in dated folders.</summary>
        public bool PatientFilesHere { get; internal set; }
    }

    /// <summary>How a transfer names things from its route's folder.</summary>
    internal static class EyeSuiteTransfer
    {
        /// <summary>The device a route's chart folder stands for: its last folder's name; EyeSuite's default device while no folder is saved.</summary>
        public static string DeviceName(string folderPath)
        {
            string trimmed = (folderPath ?? string.Empty).Trim().TrimEnd('\\', '/');
            string leaf = trimmed.Length == 0 ? string.Empty : Path.GetFileName(trimmed.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(leaf) ? EyeSuiteImageIdentity.DefaultDeviceName : leaf;
        }
    }

    /// <summary>Patient folders of JPGs in the photos folder (one folder per patient, as EyeSuite's export writes them).</summary>
    internal static class EyeSuiteImagesPatientFolderTable
    {
        /// <summary>True when a folder directly below <paramref name="folder"/> holds JPG files.</summary>
        public static bool HasMatchingJpgFolder(string folder)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)
                    && Directory.EnumerateDirectories(folder).Any(sub =>
                        Directory.EnumerateFiles(sub, "*.jpg").Any() || Directory.EnumerateFiles(sub, "*.jpeg").Any());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
