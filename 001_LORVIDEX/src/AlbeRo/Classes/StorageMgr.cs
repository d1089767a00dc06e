/*
 * Runs delayed background follow-ups for evidence nudges and unsaved-patient retries, and builds
 * deferred jobs that publish a newly added image into the gallery collection. Each follow-up
 * runner resets its scheduling flag in a finally block, so a later run can be scheduled even after
 * a failure. A publication job waits for a slot, prepares the HD bitmap off the UI thread, then
 * applies it and adds the image on the UI thread. The same publish check is rerun after every
 * await, because the page, patient or collection can change in between.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using AlbeRo.Entities;
using Newtonsoft.Json;
using LORVIDEX.Core;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Trial;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private async Task RunEvidenceNudgeFollowUpAsync()
        {
            try
            {
                try
                {
                    // The first pass runs after 10 seconds and the second 30 seconds after that,
                    // so a full run takes up to 40 seconds.
                    int[] delaysInSeconds = new int[] { 10, 30 };
                    for (int i = 0; i < delaysInSeconds.Length; i++)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delaysInSeconds[i])).ConfigureAwait(false);
                        // Short-circuit: StartEvidenceNudgePass is called only while nudges
                        // remain, and the loop stops once it returns true.
                        if (!AnyEvidenceNudge() || StartEvidenceNudgePass())
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        App.LogTelemetry("AutoSaveEvidenceRecheck failed", ex, null, null);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // The reset sits in finally so the flag clears even when logging itself throws.
                Volatile.Write(ref sEvidenceNudgeFollowUpScheduled, 0);
            }
        }

        private async Task RunUnsavedPatientRetriesAsync()
        {
            // Set only when a check finds no nudges; a failed pass or an exception leaves it
            // false.
            bool nudgesCleared = false;
            try
            {
                try
                {
                    // At most four passes, stopping early when a pass reports false.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        if (!AnyEvidenceNudge())
                        {
                            nudgesCleared = true;
                            break;
                        }

                        if (!await RunUnsavedPatientRetryPassAsync(true).ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        App.LogTelemetry("AutoSaveEvidenceRecheck failed", ex, null, null);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                Volatile.Write(ref sUnsavedPatientRetryRunning, 0);
            }

            // Runs after the running flag has been cleared and outside the try, so an exception
            // here is not logged by this method.
            if (nudgesCleared)
            {
                StartEvidenceNudgePassIfPending();
            }
        }

        private Func<Task> CreateNewImgPublication(Patient patient, Img img, string source, ObservableCollection<Img> collection, Func<bool> isCurrentScope)
        {
            // True only if the scope is still current, the gallery page is shown, the collection
            // is still mImgs and the patient is still the same object. The image must also be held
            // or match the patient's Id, and source must equal the shown URL. For example, a
            // frame-navigable image with a blank CurrentFrameUrl is compared against HdImgUrl
            // instead.
            Func<bool> canPublish = () =>
            {
                if (isCurrentScope() && App.aCurrentView == typeof(GalleryGridPage) && collection == mImgs && ReferenceEquals(patient, CurrentPatient))
                {
                    if (img.IsHeldForOpenPatient() || patient != null && patient.Id == img.PatientId)
                    {
                        var shownUrl = img.HasFrameNavigation && !string.IsNullOrWhiteSpace(img.CurrentFrameUrl) ? img.CurrentFrameUrl : img.HdImgUrl;
                        return string.Equals(source, shownUrl, StringComparison.OrdinalIgnoreCase);
                    }
                }
                return false;
            };

            // Nothing runs until the returned delegate is invoked; each invocation starts a new
            // thread-pool task.
            return () => Task.Run(async () =>
            {
                // The semaphore limits how many publications run at once; the finally below always
                // returns the slot.
                await mGalleryPublicationSlots.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (!canPublish())
                    {
                        return;
                    }

                    var loader = new ImgLoadMgr();
                    ImgLoadMgr.PreparedHdBitmap prepared = null;
                    try
                    {
                        // On failure prepared stays null, and the image is still added, with
                        // status "Refresh".
                        prepared = await loader.PrepareHdBitmapForPublicationAsync(img).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        App.LogTelemetry("Gallery preview preparation failed", ex, null, null);
                    }

                    using (prepared)
                    {
                        await RunOnUiThreadAsync(async () =>
                        {
                            if (!canPublish())
                            {
                                return;
                            }

                            // An image already in the gallery is not prepared again or added
                            // twice.
                            if (mImgs != null && mImgs.Any(item => item.Id == img.Id))
                            {
                                return;
                            }

                            bool applied = false;
                            try
                            {
                                // canPublish is passed in so applying can stop if the view
                                // changes; a null prepared bitmap skips the call entirely.
                                applied = prepared != null && await loader.ApplyPreparedHdBitmapAsync(img, prepared, canPublish);
                            }
                            catch (Exception ex)
                            {
                                App.LogTelemetry("Gallery preview apply failed", ex, null, null);
                            }

                            // Rechecked because the view or patient may have changed while the
                            // apply was awaited.
                            if (!canPublish())
                            {
                                return;
                            }

                            using (App.EnterUiSection("StorageMgr.AddNewImg.publish"))
                            {
                                if (mImgs == null)
                                {
                                    mImgs = new ObservableCollection<Img>();
                                }

                                // Repeated inside the UI section, since another publication may
                                // have added the same Id during the awaits above.
                                if (mImgs.Any(item => item.Id == img.Id))
                                {
                                    return;
                                }

                                // An empty status marks a successful apply, while "Refresh" marks
                                // a bitmap that was not applied.
                                img.Status = applied ? string.Empty : "Refresh";
                                img.IsInProgress = false;
                                mImgs.Add(img);
                                AddImgType(img.ModalityName);
                            }
                        }).ConfigureAwait(false);
                    }
                }
                finally
                {
                    mGalleryPublicationSlots.Release();
                }
            });
        }
    }
}
