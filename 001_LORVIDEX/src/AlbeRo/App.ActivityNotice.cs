/*
 * Two static helpers drive the activity notice. ApplyLiveTowerUpdate writes a caption and spinner
 * state into the live tower, and opens a popup when the tower text is not in the live tree. After
 * six seconds it closes that popup and, when asked, clears the tower. The clear happens only if no
 * later update has claimed the shared generation counter. CreateActivityNoticeTappedHandler
 * returns a tap handler that either opens the web app or loads a patient and navigates to the
 * gallery. Both use the caller's isCurrent callback to drop stale work.
 */
using System;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    sealed partial class App : Application
    {
        #region Activity Notice
        /// <summary>
        /// Shows the caption in the live tower, opening a popup when the tower is not visible,
        /// and clears it again after a delay.
        /// </summary>
        static async void ApplyLiveTowerUpdate(Func<bool> isCurrent, bool isActive, string progText, bool ensureVisible, bool timeOut)
        {
            try
            {
                // A stale request returns here, before it touches any shared tower state.
                if (!isCurrent())
                {
                    return;
                }

                Popup noticePopup = null;
                int generation;
                using (EnterUiSection("UpdateLiveTower.apply"))
                {
                    // Each update bumps the shared counter and keeps its own value. For example,
                    // update A takes 5 and update B arrives during A's delay and takes 6. A's
                    // clear step then sees 5 against 6 and leaves B's caption in place.
                    generation = ++aLiveTowerGeneration;
                    aLiveTowerProgressRing.IsActive = isActive;
                    ApplyLiveTowerTextLayout(progText);
                    aLiveTowerProgressText.Text = progText;
                    AlbeRo.Classes.StatusMark.NoteLiveMessage();

                    if (ensureVisible && !IsLiveTowerTextInLiveTree())
                    {
                        noticePopup = ShowLiveTowerNoticePopup(progText);
                    }
                }

                // With no timeout and no popup there is nothing to undo, so the method skips the
                // delay entirely.
                if (!timeOut && noticePopup == null)
                {
                    return;
                }

                // The wait sits outside any UI section, so the section is not held for the six
                // seconds.
                await Task.Delay(6000);

                using (EnterUiSection("UpdateLiveTower.clear"))
                {
                    if (noticePopup != null)
                    {
                        // The popup belongs only to this call, so it closes whether or not timeOut
                        // is set.
                        noticePopup.IsOpen = false;
                    }

                    if (timeOut && isCurrent() && generation == aLiveTowerGeneration)
                    {
                        aLiveTowerProgressRing.IsActive = false;
                        aLiveTowerProgressText.Text = string.Empty;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the handler that opens the patient's gallery, or the web app, when the notice is tapped.
        /// </summary>
        static TappedEventHandler CreateActivityNoticeTappedHandler(Func<bool> isCurrent, Guid patientId, Guid? imgId, Frame currentFrame)
        {
            return async (s1, e1) =>
            {
                // The notice is hidden before the isCurrent check, so even a stale tap dismisses
                // it.
                HideActivityNotice();
                if (!isCurrent())
                {
                    return;
                }

                try
                {
                    if (patientId == Guid.Empty)
                    {
                        await Launcher.LaunchUriAsync(new Uri(WebAppUrl));
                    }
                    else
                    {
                        // Selection and current patient are reset before the load, so a failed or
                        // empty lookup leaves no previous patient current.
                        AlbeRo.Classes.StorageMgr.Instance.ClearDirtyImgs();
                        AlbeRo.Classes.StorageMgr.Instance.ClearSelectedImgs();
                        AlbeRo.Classes.StorageMgr.Instance.CurrentPatient = null;

                        AlbeRo.Classes.StorageMgr.Instance.CurrentPatient = await AlbeRo.Classes.StorageMgr.Instance.GetPatient(patientId, true);
                        if (AlbeRo.Classes.StorageMgr.Instance.CurrentPatient != null && AlbeRo.Classes.StorageMgr.Instance.CurrentPatient.Id != Guid.Empty)
                        {
                            // An empty image id counts as no target, so the gallery opens without
                            // focusing an image.
                            Guid? targetImg = imgId.HasValue && imgId.Value != Guid.Empty ? imgId : null;
                            AlbeRo.Classes.GlobalHandlers.GlobalNavToPage(currentFrame, typeof(GalleryGridPage), true, targetImg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The handler is an async void lambda, so failures are logged here instead of
                    // escaping to the caller.
                    AlbeRo.Classes.Utils.WriteErrorLogAsync("ActivityNotice", ex.Message, "Activity notice navigation failed");
                }
            };
        }
        #endregion
    }
}
