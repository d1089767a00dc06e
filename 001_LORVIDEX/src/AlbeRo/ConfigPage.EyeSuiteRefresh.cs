/*
 * Refreshes the EyeSuite part of the settings page from the shared connector instance. It covers
 * the printouts and images folder lines, the health line, the problem sentence, progress, the
 * send-from-this-office controls and the patient list. RefreshEyeSuiteCardAsync is the entry
 * point: it runs RefreshEyeSuiteUiAsync, which calls RefreshEyeSuiteImagesUiAsync, logs any
 * exception from it, and then runs the table gate that decides whether the list reloads. Both
 * folder paths are cached in page fields with a UTC tick stamp. Each lookup waits at most five
 * seconds, so a slow storage call cannot hold up the refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using AlbeRo.Classes;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// watching is true only when the connector is enabled and a host is set, as computed by
        /// RefreshEyeSuiteUiAsync. Without it, only the folder line and the clear button are kept
        /// current.
        /// </summary>
        private async Task RefreshEyeSuiteImagesUiAsync(bool watching)
        {
            bool cAlsoImages = EyeSuiteConnectorService.AlsoSendImages;
            ShowEyeSuiteImagesPanels(cAlsoImages);
            // With image sending off, the panels are hidden and no field on this card is touched,
            // including the path cache.
            if (!cAlsoImages)
            {
                return;
            }

            bool cHaveImagesGrant = AlbeRo.Classes.ConfigService.HasEyeSuiteImagesGrant();
            long cNowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The images cache reloads once its age reaches the TTL; the printouts cache below
            // uses the mirror test. The stamp is written even when the lookup fails or times out,
            // so a folder that cannot be opened is retried only after another full TTL.
            if (cHaveImagesGrant
                && cNowTicks - mEyeSuiteImagesPathCacheUtcTicks >= EyeSuiteFolderCacheTtl.Ticks)
            {
                string cImagesFolderPath = null;
                try
                {
                    Task<StorageFolder> cLive = AlbeRo.Classes.ConfigService.GetEyeSuiteImagesFolder();
                    // If the five-second delay wins, the folder task keeps running unawaited and
                    // the cached path becomes null for this TTL period.
                    if (await Task.WhenAny(cLive, Task.Delay(TimeSpan.FromSeconds(5))) == cLive)
                    {
                        StorageFolder cFolder = await cLive;
                        cImagesFolderPath = cFolder?.Path;
                    }
                    else
                    {
                        // Reading Exception on the abandoned task marks a later fault as observed,
                        // so it does not surface as an unobserved task exception.
                        _ = cLive.ContinueWith(t => { _ = t.Exception; },
                            TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                catch
                {
                    // Any failure is treated like a timeout: a null path, which then falls back to
                    // the connector's own path or the placeholder sentence.
                    cImagesFolderPath = null;
                }
                mEyeSuiteImagesPathCache = cImagesFolderPath;
                mEyeSuiteImagesPathCacheUtcTicks = cNowTicks;
            }

            btnClearEyeSuiteImages.IsEnabled = cHaveImagesGrant;
            EyeSuiteConnectorService cConnector = EyeSuiteConnectorService.Instance;
            // The fallback order is the fresh lookup, then the connector's ImagesFolderPath, then
            // a fixed sentence. Without a grant the path is null, and FolderLine gets that null.
            string cImagesPath = cHaveImagesGrant
                ? (mEyeSuiteImagesPathCache ?? cConnector.ImagesFolderPath
                    ?? "the chosen folder (it cannot be opened right now)")
                : null;
            bool cTablePresent = cConnector.ImageTablePresent;
            txtEyeSuiteImagesFolder.Text = EyeSuiteImageCardText.FolderLine(
                cConnector.ImagesFolderCheck, cImagesPath, cConnector.ImagesFolderRoot);
            // The folder line is built on every pass but shown only when the connector reports an
            // image table.
            txtEyeSuiteImagesFolder.Visibility = cTablePresent
                ? Visibility.Visible : Visibility.Collapsed;

            if (!watching)
            {
                panelEyeSuiteImagesStatus.Visibility = Visibility.Collapsed;
                panelEyeSuiteImagesFirstSent.Visibility = Visibility.Collapsed;
                txtEyeSuiteImagesAttention.Visibility = Visibility.Collapsed;
                return;
            }

            EyeSuiteImagePlanCounts cPlan = cConnector.LastImagePlan;
            EyeSuiteImageStatusLine cStatus = EyeSuiteImageCardText.StatusLine(
                cPlan, cTablePresent, cConnector.ImagesFolderState, CultureInfo.CurrentCulture);
            txtEyeSuiteImagesStatus.Text = cStatus.Text;
            txtEyeSuiteImagesStatus.Foreground = cStatus.IsProblem
                ? EyeSuiteAmberBrush : EyeSuiteImagesPlainBrush;
            ToolTipService.SetToolTip(
                txtEyeSuiteImagesStatus,
                cTablePresent ? EyeSuiteImageCardText.ImagesLine(cPlan, true) : null);
            // The fix is kept in a page field alongside the link shown below. The link's content
            // is set to empty when LinkText is null so no stale text remains while collapsed.
            mEyeSuiteImagesFix = cStatus.Fix;
            lnkEyeSuiteImagesFix.Content = cStatus.LinkText ?? string.Empty;
            lnkEyeSuiteImagesFix.Visibility = cStatus.LinkText == null
                ? Visibility.Collapsed : Visibility.Visible;
            panelEyeSuiteImagesStatus.Visibility = Visibility.Visible;

            // The first-photo note is used only when the table is present. The field is cleared to
            // null otherwise, so it never keeps an earlier note.
            EyeSuiteFirstPhotoNote cFirstPhoto = cTablePresent ? cConnector.FirstPhotoNote : null;
            mEyeSuiteFirstPhoto = cFirstPhoto;
            txtEyeSuiteImagesFirstSent.Text = cFirstPhoto == null ? string.Empty : cFirstPhoto.Line;
            panelEyeSuiteImagesFirstSent.Visibility = cFirstPhoto == null
                ? Visibility.Collapsed : Visibility.Visible;

            // Without a table the attention list is empty, which gives empty text and a collapsed
            // block.
            IReadOnlyList<string> cAttention = cTablePresent
                ? EyeSuiteImageCardText.AttentionLines(cPlan, CultureInfo.CurrentCulture)
                : new string[0];
            txtEyeSuiteImagesAttention.Text = string.Join(Environment.NewLine, cAttention);
            txtEyeSuiteImagesAttention.Visibility = cAttention.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// An exception from the UI refresh is logged rather than rethrown, so the table gate still
        /// runs after a failed card refresh.
        /// </summary>
        private async Task RefreshEyeSuiteCardAsync()
        {
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception cEx)
            {
                App.LogTelemetry("EyeSuite card refresh failed", cEx);
            }

            await RunEyeSuiteTableGateSafelyAsync();
        }

        private async Task RunEyeSuiteTableGateSafelyAsync()
        {
            // Nothing runs until the table has been wired.
            if (!mEyeSuiteTableWired)
            {
                return;
            }

            {
                EyeSuiteConnectorService cConnector = EyeSuiteConnectorService.Instance;
                // These housekeeping steps run on every pass, even when a browse or a confirm
                // below blocks the reload.
                UpdateEyeSuiteBrowseEnabled();
                ApplyEyeSuiteManualStates(cConnector);
                ExpireEyeSuiteRefusals();
                RunDueEyeSuiteRechecks();
                RefreshEyeSuiteReportsPanel(cConnector);

                // The list is not reloaded while a browse is running or either confirm is open.
                if (mEyeSuiteBrowseInFlight || mEyeSuiteConfirmOpen || mEyeSuitePauseConfirmOpen)
                {
                    return;
                }

                int cVersion = cConnector.SnapshotVersion;
                // A negative version means the connector has no usable snapshot. Rows are cleared
                // if any are shown, or if a drop sentence exists and the list has loaded before.
                // The drop sentence is shown in preference to the waiting sentence.
                if (cVersion < 0)
                {
                    string cDrop = cConnector.SnapshotDropSentence;
                    if (mEyeSuitePatients.Count > 0 || (cDrop != null && mEyeSuiteListLoadedOnce))
                    {
                        ClearEyeSuiteRows(cDrop ?? EyeSuiteWaitingSentence());
                    }
                    return;
                }

                bool cTable = cConnector.IsRunning;
                // A change in running state asks for a reload, but only once the list has loaded.
                // Before that, the first-load branch below loads it anyway.
                if (cTable != mEyeSuiteLoadedRunning)
                {
                    mEyeSuiteLoadedRunning = cTable;
                    mEyeSuiteReloadWanted = mEyeSuiteListLoadedOnce;
                }

                // The first load uses Navigate mode and returns. Every later reload goes through
                // the quiet checks and uses Quiet mode.
                if (!mEyeSuiteListLoadedOnce)
                {
                    await RunEyeSuiteListAsync(mEyeSuitePageIndex, EyeSuiteListMode.Navigate);
                    return;
                }

                long cNowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // The quiet interval switches to EyeSuiteQuietEveryWhileSending while history is
                // still pending.
                TimeSpan cQuiet = cConnector.LastPlan.HistoryPending > 0
                    ? EyeSuiteQuietEveryWhileSending
                    : EyeSuiteQuietEvery;
                // && binds tighter than ||. The reload is skipped when nothing is wanted and the
                // version is unchanged, or when the last reload is younger than the quiet
                // interval. For example, a wanted reload 2 seconds after the previous one, with a
                // 10-second interval, still waits.
                if (!mEyeSuiteReloadWanted
                    && cVersion == mEyeSuiteLoadedVersion
                    || cNowTicks - mEyeSuiteReloadUtcTicks < cQuiet.Ticks)
                {
                    return;
                }

                await RunEyeSuiteListAsync(mEyeSuitePageIndex, EyeSuiteListMode.Quiet);
            }
        }

        private async Task RefreshEyeSuiteUiAsync()
        {
            // A call made during a running refresh returns at once and is not queued. The flag is
            // cleared in the finally block.
            if (mEyeSuiteRefreshInFlight)
            {
                return;
            }
            mEyeSuiteRefreshInFlight = true;

            try
            {
                bool cHavePrintoutsGrant = AlbeRo.Classes.ConfigService.HasEyeSuitePrintoutsGrant();
                string cPrintoutsFolderPath = null;
                long cNowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // A fresh cache is used without touching storage. Otherwise the folder is looked
                // up with the same five-second limit, and the result, even null, is cached with
                // the current stamp.
                if (cHavePrintoutsGrant
                    && cNowTicks - mEyeSuiteFolderCacheUtcTicks < EyeSuiteFolderCacheTtl.Ticks)
                {
                    cPrintoutsFolderPath = mEyeSuiteFolderPathCache;
                }
                else if (cHavePrintoutsGrant)
                {
                    try
                    {
                        Task<StorageFolder> cLive = AlbeRo.Classes.ConfigService.GetEyeSuitePrintoutsFolder();
                        if (await Task.WhenAny(cLive, Task.Delay(TimeSpan.FromSeconds(5))) == cLive)
                        {
                            StorageFolder cFolder = await cLive;
                            cPrintoutsFolderPath = cFolder?.Path;
                        }
                        else
                        {
                            _ = cLive.ContinueWith(t => { _ = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                        }
                    }
                    catch
                    {
                        cPrintoutsFolderPath = null;
                    }
                    mEyeSuiteFolderPathCache = cPrintoutsFolderPath;
                    mEyeSuiteFolderCacheUtcTicks = cNowTicks;
                }

                txtEyeSuitePrintoutsPath.Text = cHavePrintoutsGrant
                    ? (cPrintoutsFolderPath ?? "linked (cannot open it right now)")
                    : "not set (recreated copies go)";
                btnClearEyeSuitePrintouts.IsEnabled = cHavePrintoutsGrant;

                // The images section refreshes before the early return below, so its panels also
                // update when the connector is off or has no host.
                bool cImagesConnectorOn = App.aEyeSuiteConnectorEnabled;
                bool cImagesHostSet = !string.IsNullOrWhiteSpace(App.aEyeSuiteHost);
                await RefreshEyeSuiteImagesUiAsync(cImagesConnectorOn && cImagesHostSet);
                // Here the card shows a blank state. A problem sentence appears only when the
                // connector is on but the host is missing. The send controls and progress are
                // hidden, and the progress tracker is reset.
                if (!cImagesConnectorOn || !cImagesHostSet)
                {
                    var cBlankCard = EyeSuiteCardText.StateOf(
                        cImagesConnectorOn, cImagesHostSet, null, false, EyeSuitePauseReason.None);
                    txtEyeSuiteHealth.Text = EyeSuiteCardText.StatusLine(
                        cBlankCard, null, 0, 0, 0);
                    ToolTipService.SetToolTip(txtEyeSuiteHealth, null);
                    ShowEyeSuiteProblem(cImagesConnectorOn
                        ? EyeSuiteConnectorService.SentenceFor("not set up") : null);
                    btnEyeSuiteSendFromThisOffice.Visibility = Visibility.Collapsed;
                    lnkEyeSuiteSendFromThisOffice.Visibility = Visibility.Collapsed;
                    lnkEyeSuiteHeld.Visibility = Visibility.Collapsed;
                    panelEyeSuiteProgress.Visibility = Visibility.Collapsed;
                    mEyeSuiteProgress.Reset();
                    return;
                }

                EyeSuiteConnectorService cConnector = EyeSuiteConnectorService.Instance;
                string cHealthState = cConnector.HealthState;
                bool cFailure = EyeSuiteConnectorService.IsFailureState(cHealthState);
                EyeSuitePauseReason cPauseReason = cConnector.PauseReason;
                EyeSuiteCardState cState = EyeSuiteCardText.StateOf(
                    true, true, cHealthState, cFailure, cPauseReason);
                EyeSuitePlanCounts cPlan = cConnector.LastPlan;
                int cHeld = cConnector.ChartHeldNow;
                int cNotSupported = cConnector.NotSupportedCount;
                int cHeldHere = EyeSuiteCardText.HeldCount(cPlan, cHeld);
                DateTimeOffset cLastPoll = cConnector.LastPollUtc;
                // MinValue means no poll has happened yet, passed on as null.
                DateTime? cPolled = cLastPoll == DateTimeOffset.MinValue
                    ? null : cLastPoll.ToLocalTime().DateTime;
                txtEyeSuiteHealth.Text = EyeSuiteCardText.StatusLine(
                    cState, cPolled, cPlan.AlreadySent,
                    cHeldHere, cConnector.ErrorCount);
                ToolTipService.SetToolTip(
                    txtEyeSuiteHealth,
                    EyeSuiteDetailsText(cConnector, cPlan, cHeld, cNotSupported));

                // The problem sentence is chosen in priority order: failure or a listed problem
                // state, then a pause, then unsupported printouts with any owed line appended,
                // then the owed line alone. A null result clears the problem display. With
                // cNotSupported 1 the text starts "1 printout is a type".
                string cProblem = null;
                string cOwedLine = EyeSuiteCardText.OwedLine(cPlan.HeldOwed);
                if (cFailure || cState == EyeSuiteCardState.CouldNotRead
                    || cState == EyeSuiteCardState.FilesNotFound
                    || cState == EyeSuiteCardState.RecreatingPrintouts
                    || cState == EyeSuiteCardState.NotSending)
                {
                    cProblem = EyeSuiteProblemSentence(cConnector, cHealthState);
                }
                else if (cPauseReason != EyeSuitePauseReason.None)
                {
                    cProblem = cConnector.PauseLine;
                }
                else if (cNotSupported > 0)
                {
                    cProblem = (cNotSupported.ToString("N0", CultureInfo.CurrentCulture))
                        + (cNotSupported == 1 ? " printout is" : " printouts are")
                        + " a type DradeZa can't recreate yet; they go once EyeSuite's own"
                        + " PDF is in the printouts folder." + (cOwedLine.Length > 0 ? " " + cOwedLine : string.Empty);
                }
                else if (cOwedLine.Length > 0)
                {
                    cProblem = cOwedLine;
                }
                ShowEyeSuiteProblem(cProblem);
                // The advanced section is opened with the health state only for a failure; null is
                // passed otherwise.
                OpenEyeSuiteAdvancedForProblem(cFailure ? cHealthState : null);

                // The send-from-this-office controls are shown only while a pause reason is set.
                // The link is also hidden while the pause confirm is open or an offer deadline is
                // pending.
                bool cControlsVisible = cPauseReason != EyeSuitePauseReason.None;
                btnEyeSuiteSendFromThisOffice.Visibility = cControlsVisible
                    ? Visibility.Visible : Visibility.Collapsed;
                lnkEyeSuiteSendFromThisOffice.Visibility = cControlsVisible
                    && !mEyeSuitePauseConfirmOpen
                    && mEyeSuiteOfferConfirmUntilUtcTicks == 0L
                    ? Visibility.Visible : Visibility.Collapsed;

                string cHeldLink = EyeSuiteCardText.HeldLinkText(cHeldHere);
                lnkEyeSuiteHeld.Content = cHeldLink;
                lnkEyeSuiteHeld.Visibility = cHeldLink.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;

                int cRemaining = EyeSuiteCardText.RemainingToSend(cPlan, cHeld, cNotSupported);
                // The progress tracker is fed only when the plan has exams, so an empty plan
                // leaves its history unchanged.
                if (cPlan.Exams > 0)
                {
                    mEyeSuiteProgress.Observe(cNowTicks, cPlan.AlreadySent, cRemaining);
                }
                if (EyeSuiteCardText.ShowsProgress(cPlan, cRemaining))
                {
                    EyeSuiteProgress cProgress = mEyeSuiteProgress.Current(cNowTicks);
                    // The fraction is scaled to the bar's maximum and rounded. For example, 0.456
                    // with a maximum of 100 gives 46.
                    barEyeSuiteProgress.Value = Math.Round(cProgress.Fraction * barEyeSuiteProgress.Maximum);
                    txtEyeSuiteProgress.Text = WithHistoryLine(EyeSuiteCardText.ProgressLine(cProgress));
                    panelEyeSuiteProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    panelEyeSuiteProgress.Visibility = Visibility.Collapsed;
                }

                // A pending offer deadline is resolved here. If the pause now applies to today,
                // the confirm is offered and the deadline cleared. If the deadline has passed, it
                // is cleared, and the link above reappears on the next refresh because its
                // visibility was computed earlier in this pass.
                if (mEyeSuiteOfferConfirmUntilUtcTicks > 0L)
                {
                    if (EyeSuiteSendLock.PausesToday(cPauseReason))
                    {
                        mEyeSuiteOfferConfirmUntilUtcTicks = 0L;
                        OfferEyeSuiteConfirm();
                    }
                    else if (cNowTicks > mEyeSuiteOfferConfirmUntilUtcTicks)
                    {
                        mEyeSuiteOfferConfirmUntilUtcTicks = 0L;
                    }
                }
            }
            finally
            {
                // The flag is cleared even when the refresh throws, so a failure does not block
                // every later refresh.
                mEyeSuiteRefreshInFlight = false;
            }
        }
    }
}
