/*
 * Click and key handlers for the EyeSuite part of the settings page. Most row buttons find their
 * view model through the clicked element's DataContext, check that it carries what the action
 * needs, and then hand off to shared page methods that open a patient, page the list, send photos
 * or save the password. The handlers read page state in mEyeSuiteFirstPhoto, mEyeSuiteImagesFix
 * and mEyeSuitePageIndex. Each handler is async void, so nothing awaits it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using AlbeRo.Classes;

using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async void btnEyeSuiteFirstPhoto_Click(object sender, RoutedEventArgs e)
        {
            // The field is read once so the null check and the call use the same photo.
            var photo = mEyeSuiteFirstPhoto;
            if (photo == null) { return; }
            try {
                await OpenEyeSuiteFirstPhotoAsync(photo);
            }
            catch (Exception ex) {
                App.LogTelemetry("EyeSuite open first photo failed", ex);
                SayEyeSuiteFirstPhoto("Couldn't open it in DradeZa just now. Try again in a moment.");
            }
        }

        private async void btnEyeSuiteFilter_ClickAsync(object sender, RoutedEventArgs e)
        {
            try {
                // Only two fix kinds act here; any other value of mEyeSuiteImagesFix makes the
                // link do nothing.
                if (mEyeSuiteImagesFix == EyeSuiteImageFix.ShowHeld) {
                    await ShowEyeSuiteBrowseFromTourAsync(EyeSuiteImageCardText.SeeWhyFilter(EyeSuiteConnectorService.Instance.LastImagePlan));
                }
                else if (mEyeSuiteImagesFix == EyeSuiteImageFix.PhotosFolder) {
                    // Scrolls the choose button into view and gives it focus so the user lands on
                    // the control that fixes the folder.
                    btnChooseEyeSuiteImages.StartBringIntoView();
                    btnChooseEyeSuiteImages.Focus(FocusState.Programmatic);
                }
            }
            catch (Exception ex) { App.LogTelemetry("EyeSuite photo status link failed", ex); }
        }

        private async void btnEyeSuiteChoosePhotos_Click(object sender, RoutedEventArgs e)
        {
            const EyeSuiteListMode mode = EyeSuiteListMode.Navigate;
            // Moves one page forward, for example from page index 2 to 3. The back button below
            // passes index minus one.
            await RunEyeSuiteListAsync(mEyeSuitePageIndex + 1, mode);
        }

        private async void btnEyeSuitePatientBack_Click(object sender, RoutedEventArgs e)
        {
            await RunEyeSuiteListAsync(mEyeSuitePageIndex - 1, EyeSuiteListMode.Navigate);
        }

        private async void btnEyeSuitePatient_Click(object sender, RoutedEventArgs e)
        {
            // The row carries its own patient on its button; no index lookup, so a stale or filtered index can't
            // target the wrong row.
            var tagged = sender as FrameworkElement;
            // A sender without an EyeSuitePatientVm in its DataContext is ignored.
            var vm = tagged?.DataContext as EyeSuitePatientVm;
            if (vm == null) { return; }
            await OpenEyeSuitePatientAsync(vm, null);
        }

        private async void btnEyeSuiteOpenLine_Click(object sender, RoutedEventArgs e)
        {
            var tagged = sender as FrameworkElement;
            var vm = tagged?.DataContext as EyeSuiteLineVm;
            // A line with no owner or no CloudImageId has nothing to open, so the click is
            // dropped.
            if (vm?.Owner == null || !vm.Unit.CloudImageId.HasValue) { return; }
            await OpenEyeSuitePatientAsync(vm.Owner, vm.Unit.CloudImageId);
        }

        // Carries a photo's own CloudImageId (the photo id).

        private async void btnEyeSuiteOpenPhoto_Click(object sender, RoutedEventArgs e)
        {
            var tagged = sender as FrameworkElement;
            var vm = tagged?.DataContext as EyeSuitePhotoLineVm;
            if (vm?.Owner == null || !vm.Line.CloudImageId.HasValue) { return; }
            await OpenEyeSuitePatientAsync(vm.Owner, vm.Line.CloudImageId);
        }

        private async void btnEyeSuitePhotoSend_Click(object sender, RoutedEventArgs e)
        {
            var tagged = sender as FrameworkElement;
            var vm = tagged?.DataContext as EyeSuitePhotoLineVm;
            if (vm == null || vm.SendMode == EyeSuiteSendMode.None) { return; }

            // One photo is sent in its own mode. The third argument is true only when it is held
            // back, and false and 0 fill the send-again arguments.
            await RequestEyeSuitePhotosAsync(new[] { vm }, vm.SendMode, vm.Line.Status == EyeSuiteImageStatus.HeldBack, false, 0);
        }

        private async void btnEyeSuitePhotoSendVisit_Click(object sender, RoutedEventArgs e)
        {
            var tagged = sender as FrameworkElement;
            var vm = tagged?.DataContext as EyeSuitePhotoVisitVm;
            if (vm == null || vm.SendMode == EyeSuiteSendMode.None) { return; }

            var mode = vm.SendMode;
            // Only the visit's photos whose SendMode matches the visit's mode are sent.
            var photos = vm.Photos.Where(line => line.SendMode == mode).ToList();

            if (mode == EyeSuiteSendMode.Again)
            {
                // A non-null refusal text is shown in place of sending.
                var refusal = vm.Visit.VisitSendAgainRefusal;
                if (refusal != null)
                {
                    txtEyeSuiteSendStatus.Text = refusal;
                    return;
                }

                // The keys are compared ordinally. With keys {a, b} and photos a and c, only a is
                // sent.
                var missing = new System.Collections.Generic.HashSet<string>(
                    vm.Visit.VisitSendAgainKeys, StringComparer.Ordinal);
                var unsent = photos.Where(line => missing.Contains(line.Key)).ToList();
                // No match means the list on screen no longer fits the visit's keys, so the user
                // is asked to refresh.
                if (unsent.Count == 0)
                {
                    txtEyeSuiteSendStatus.Text =
                        "Nothing was sent: the photo list changed. Press Refresh list, then try again.";
                    return;
                }

                await RequestEyeSuitePhotosAsync(unsent, mode,
                    unsent.Any(line => line.Line.Status == EyeSuiteImageStatus.HeldBack),
                    true, vm.Visit.VisitSendAgainAlreadyThere);
                return;
            }

            await RequestEyeSuitePhotosAsync(photos, mode,
                photos.Any(line => line.Line.Status == EyeSuiteImageStatus.HeldBack), false, 0);
        }

        private async void btnEyeSuiteOpenVisit_Click(object sender, RoutedEventArgs e)
        {
            // Opens the visit at its first photo that has a CloudImageId, if any.
            var tagged = sender as FrameworkElement;
            var vm = tagged?.DataContext as EyeSuitePhotoVisitVm;
            if (vm?.Owner == null) { return; }
            // FirstOrDefault over nullable ids yields null when no photo has a CloudImageId, and
            // that null still opens the patient.
            var firstPhoto = vm.Visit.Photos.Where(photo => photo.CloudImageId.HasValue)
                                        .Select(photo => photo.CloudImageId).FirstOrDefault();
            await OpenEyeSuitePatientAsync(vm.Owner, firstPhoto);
        }

        private async void txtEyeSuitePassword_KeyDownAsync(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter) { return; }
            // Marking Enter handled stops it from being processed further.
            e.Handled = true;
            await SaveEyeSuitePasswordAsync();
        }

        private async void txtEyeSuitePassword_LostFocusAsync(object sender, RoutedEventArgs e)
        {
            // Losing focus also saves, so pressing Enter and then leaving the box calls
            // SaveEyeSuitePasswordAsync twice.
            await SaveEyeSuitePasswordAsync();
        }
    }
}
