using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo
{
    /// <summary>
    /// The EyeSuite card's shared photos folder: the lines its test and the first-photo note say, the route's chart
    /// folder and its spot-check, and opening a photo's patient from the photo lines.
    /// </summary>
    public sealed partial class ConfigPage
    {
        private const string EyeSuiteImagesTestNoFolderLine =
            "No shared photos folder is chosen. Choose the folder EyeSuite saves photos in (Photos folder > Choose...).";
        private const string EyeSuiteImagesTestReadableLine = "The photos folder can be read and holds dated folders";
        private const string EyeSuiteImagesTestNoDatedLine = "The photos folder can be read but holds no dated folders";
        private const string EyeSuiteEmptyPeriod = ".";
        private const string EyeSuiteImagesTestSeeingPrefix = "; the newest are ";
        private const string EyeSuiteImagesTestLooksLikeDatedFolderSuffix =
            " The chosen folder looks like one day's folder (or the device's folder) itself: choose the folder above it.";
        private const string EyeSuiteImagesTestPatientFilesHereSuffix = " Photos also lie directly in it, outside any dated folder.";
        private const string EyeSuiteImagesTestMatchingFoldersSuffix = " It also holds patient folders of JPG photos.";
        private const string EyeSuiteImagesTestCannotReadLine =
            "The photos folder cannot be read from this PC. Check that its share answers, or choose the folder again.";
        private const string EyeSuiteImagesTestRecheckLine = " Press Test photos again after changing it.";
        private const string EyeSuiteImagesTestQuickPrefix = "The newest day's photos were found in ";
        private const string EyeSuiteImagesTestQuickSecondsSuffix = " s";
        private const string EyeSuitePhotosTestLooksAtSuffix = "; the test looks at ";
        private const string EyeSuiteImagesTestQuickPluralPrefix = " with photos: ";
        private const string EyeSuiteImagesTestQuickFirstSuffix = " (newest photo first).";
        private const string EyeSuitePhotosTestCheckingLine = " Checking the photos EyeSuite lists against it…";
        private const string EyeSuiteFirstPhotoNothingToIgnoreLine =
            "Nothing to set aside: photos are not sent through Optos Advance's folder.";
        private const string EyeSuiteFirstPhotoIgnoredLine = "Got it: that photo is no longer looked for in Optos Advance's folder.";

        // Which route's chart folder the spot-check under the work list shows: the chart folder (EMR) or Optos Advance's.
        private bool mEyeSuiteImagesSpotCheckShowsEmr = true;

        /// <summary>The saved EyeSuite connection with its route and chart folder.</summary>
        private static EyeSuiteConnectionSettings CurrentEyeSuiteConnectionSettings()
        {
            return EyeSuiteConnectorService.CurrentSettings()
                .WithRoute(EyeSuiteConnectorService.CloudMode, EyeSuiteConnectorService.ChartFolderPath);
        }

        /// <summary>The same settings with the chart folder's trailing separator taken off.</summary>
        private static EyeSuiteConnectionSettings RemoveTrailingSlash(EyeSuiteConnectionSettings settings)
        {
            return settings.WithRoute(settings.Mode, settings.FolderPath.TrimEnd('\\', '/'));
        }

        /// <summary>True when both name the same EyeSuite database (server, port, database and user).</summary>
        private static bool EyeSuiteImagesConnectionSettingsMatch(EyeSuiteConnectionSettings settings, EyeSuiteConnectionSettings tested)
        {
            return settings != null && tested != null
                && string.Equals(settings.Describe(), tested.Describe(), StringComparison.OrdinalIgnoreCase);
        }

        private static string TextOf(string text)
        {
            return (text ?? string.Empty).Trim();
        }

        /// <summary>Shows the route's chart folder above the work list and what the quick photo test now makes of it.</summary>
        private async Task RunEyeSuiteImagesSpotCheckAsync(EyeSuiteConnectionSettings settings)
        {
            EyeSuiteConnectionSettings saved = settings.WithRoute(settings.Mode, EyeSuiteConnectorService.ChartFolderPath);
            mEyeSuiteImagesSpotCheckShowsEmr = saved.Mode == EyeSuiteCloudMode.Emr;
            (mEyeSuiteImagesSpotCheckShowsEmr ? txtEyeSuiteEmrFolder : txtEyeSuiteOptosFolder).Text = saved.FolderPath;
            EyeSuiteImagesTest tested = await EyeSuiteConnectorService.Instance.TestImagesStandaloneAsync(saved, true);
            ShowEyeSuiteImagesTest(tested.Summary ?? string.Join(" ", tested.Lines));
            await RefreshEyeSuiteImagesUiAsync(watching: false);
        }

        /// <summary>The frame a link from the card opens its page in.</summary>
        private Frame FinalLinkTarget()
        {
            return Frame ?? Window.Current?.Content as Frame;
        }

        /// <summary>The DradeZa image of a photo line; false while DradeZa holds none for it.</summary>
        private bool TryResolveOwnPhotoId(EyeSuitePhotoLineVm photoVm, out Guid id)
        {
            return TryFindOwnPhotoLine(photoVm?.Key, out id, out _, out _);
        }

        /// <summary>Says <paramref name="text"/> under the photo buttons, naming the photo it is about.</summary>
        private void SayEyeSuitePhotoHere(string text, string key)
        {
            EyeSuitePhotoLineVm line = string.IsNullOrEmpty(key) ? null : mEyeSuitePatients
                .SelectMany(patient => patient.PhotoVisits)
                .SelectMany(visit => visit.Photos)
                .FirstOrDefault(photo => string.Equals(photo.Key, key, StringComparison.OrdinalIgnoreCase));
            SayEyeSuiteSent(line == null ? text : "Photo " + line.Number + ": " + text);
        }

        private sealed partial class EyeSuitePhotoVisitVm
        {
            /// <summary>The visit's photo lines.</summary>
            public IEnumerable<EyeSuitePhotoLineVm> Images()
            {
                return Photos;
            }
        }

        private sealed partial class EyeSuitePhotoLineVm
        {
            /// <summary>The photo's image in DradeZa; null while DradeZa holds none.</summary>
            public Guid? ImageId
            {
                get { return Line.CloudImageId; }
            }
        }
    }
}
