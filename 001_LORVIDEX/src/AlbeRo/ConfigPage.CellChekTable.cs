/*
 * Drives several connector panels on the configuration page. It lists one page of CellChek exams
 * and starts background file and cloud checks for that page, probes the CIRRUS folder, reads which
 * connectors are installed within a time limit, and runs a one-shot cloud check over listed
 * EyeSuite people. The methods share page fields: in-flight flags, page generation counters and a
 * cancellation source. Background work records the generation it started under and compares it
 * before touching shared state. Slow calls run on Task.Run inside named UI sections, and controls
 * are updated after the await resumes.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using static System.String;
using Task = System.Threading.Tasks.Task;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
/// <summary>
/// Lists one page of CellChek exams and starts the file and cloud checks for it.
/// </summary>
private async Task LoadCellChekPageAsync(int pageIndex)
{
    // The call returns without queueing anything if a listing is already running, the search box
    // does not exist yet, or the table is not wired.
    if (mCellChekBrowseInFlight || txtCellChekSearch == null || !mCellChekTableWired)
    {
        return;
    }

    // A negative page index becomes 0, but the page index returned by the service is the one kept
    // afterwards.
    var query = new CellChekBrowseQuery
    {
        Window = mCellChekWindow,
        Filter = mCellChekFilter,
        Search = txtCellChekSearch.Text,
        PageIndex = pageIndex < 0 ? 0 : pageIndex,
    };
    // The scope text is built from three parts. For example, a filter labelled "Pending" with the
    // search " abc " gives " (pending) for "abc"" after the window words.
    string scopeWords = OptosVisitScopeWords(mCellChekWindow);
    string filterWords = mCellChekFilter == default
        ? Empty
        : " (" + CellChekBrowse.FilterLabel(mCellChekFilter).ToLowerInvariant() + ")";
    string searchWords = IsNullOrWhiteSpace(query.Search)
        ? Empty
        : " for \"" + query.Search.Trim() + "\"";
    string scope = scopeWords + filterWords + searchWords;

    // The flag is set before the first await so that re-entrant calls stop at the guard. The outer
    // finally clears it on every path.
    mCellChekBrowseInFlight = true;
    mCellChekListLoadedOnce = true;
    mCellChekReloadWanted = false;
    mCellChekReloadUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
    // Cancelling here stops the file and cloud checks of the previous page. A new source is
    // created only if the new page has rows.
    if (mCellChekPageCts != null)
    {
        mCellChekPageCts.Cancel();
        mCellChekPageCts = null;
    }
    UpdateCellChekBrowseEnabled();
    btnCellChekPrevPage.IsEnabled = false;
    btnCellChekNextPage.IsEnabled = false;
    txtCellChekBrowseStatus.Text = "Loading…";

    try
    {
        CellChekBrowseResult result = await InUiSection("ConfigPage.CellChek.List",
            () => Task.Run(() => CellChekConnectorService.Instance.BrowseAsync(query)));

        var listShowBusy = App.EnterUiSection("ConfigPage.CellChek.ListShow");
        try
        {
            mCellChekPatients.Clear();
            // The list is cleared and the generation bumped even when the listing failed. Checks
            // still running for an older page then see a mismatch.
            int generation = ++mCellChekPageGeneration;
            if (!result.Ok)
            {
                // A version of -1 marks that no listing is currently loaded.
                mCellChekLoadedVersion = -1;
                txtCellChekPage.Text = Empty;
                txtCellChekBrowseStatus.Text = result.FailureSentence;
                return;
            }

            CellChekBrowsePage page = result.Page;
            mCellChekPageIndex = page.PageIndex;
            mCellChekLoadedVersion = result.Version;
            mCellChekStaleSentence = result.StaleSentence;
            IReadOnlyDictionary<string, CellChekManualSend> manualStates =
                CellChekConnectorService.Instance.GetManualSendStates();
            foreach (var patient in page.Patients)
            {
                mCellChekPatients.Add(BuildCellChekPatient(patient, result.ResultsByKey, result.ReportsByPictureKey, manualStates));
            }

            // A single page shows no counter. For example, index 2 of 5 pages shows "Page 3 of 5".
            txtCellChekPage.Text = page.PageCount <= 1
                ? Empty
                : "Page " + (page.PageIndex + 1).ToString(CultureInfo.CurrentCulture)
                  + " of " + page.PageCount.ToString(CultureInfo.CurrentCulture);
            btnCellChekPrevPage.IsEnabled = page.HasPrevious;
            btnCellChekNextPage.IsEnabled = page.HasNext;

            // For example, 1 patient with 3 pictures gives "1 patient, 3 cell pictures " followed
            // by the scope and a full stop.
            mCellChekLastScope = page.TotalPatients != 0
                ? page.TotalPatients.ToString("N0", CultureInfo.CurrentCulture)
                  + (page.TotalPatients == 1 ? " patient, " : " patients, ")
                  + page.TotalPictures.ToString("N0", CultureInfo.CurrentCulture)
                  + (page.TotalPictures == 1 ? " cell picture " : " cell pictures ")
                  + scope + "."
                : "No CellChek exams " + scope + ".";
            UpdateCellChekListStatus(page.Patients.Count > 0);

            if (page.Patients.Count > 0)
            {
                var cts = new CancellationTokenSource();
                mCellChekPageCts = cts;
                // Both checks run without being awaited. They share the generation and token, so a
                // later listing can cancel them and recognise their results as stale.
                _ = RunCellChekFileCheckAsync(page, generation, cts.Token);
                _ = RunCellChekCloudCheckAsync(page.Patients, generation, cts.Token);
            }
        }
        finally
        {
            listShowBusy?.Dispose();
        }
    }
    catch (Exception ex)
    {
        // Only the exception type name reaches the status line.
        txtCellChekBrowseStatus.Text = "Listing failed (" + ex.GetType().Name + "). Send support log if it repeats.";
    }
    finally
    {
        mCellChekBrowseInFlight = false;
        UpdateCellChekBrowseEnabled();
    }
}

private async Task RefreshCellChekTableAsync()
{
    try
    {
        // Any failure is logged to telemetry instead of thrown, so callers can start this without
        // awaiting it.
        await RefreshCellChekTableGateAsync();
    }
    catch (Exception ex)
    {
        App.LogTelemetry("CellChek table refresh failed", ex, null, null);
    }
}

/// <summary>
/// Probes the CIRRUS folder and, when it is not usable, shows what the share itself says.
/// </summary>
private async Task TestCirrusFolderAsync()
{
    // A probe already running makes this call a no-op.
    if (mCirrusProbeInFlight)
    {
        return;
    }

    mCirrusProbeInFlight = true;
    btnCirrusTestFolder.IsEnabled = false;
    txtCirrusTestResult.Foreground = new SolidColorBrush(Colors.LightGray);
    txtCirrusTestResult.Text = "Checking the CIRRUS folder...";
    // This clears the tooltip left by an earlier failed test.
    ToolTipService.SetToolTip(txtCirrusTestResult, null);

    try
    {
        CirrusProbeResult probe = await CirrusConnectorService.Instance.TryProbeAsync();
        sCirrusLastProbe = probe;
        ShowCirrusProbe(probe);
        // The share's own failure text is fetched only when the probe failed or found zero
        // buckets. When it exists, it replaces the probe's message, and the probe sentence moves
        // into the tooltip.
        if (probe != null && !(probe.Ok && probe.Buckets != 0))
        {
            string shareFailure = await CirrusShareFailureAsync();
            if (shareFailure != null)
            {
                ShowCirrusProblem(shareFailure);
                ToolTipService.SetToolTip(txtCirrusTestResult, "The folder test said: " + probe.Sentence);
            }
        }
    }
    catch (Exception ex)
    {
        ShowCirrusProblem("Test CIRRUS folder failed (" + ex.GetType().Name + "). Send support log if it repeats.");
    }
    finally
    {
        btnCirrusTestFolder.IsEnabled = true;
        mCirrusProbeInFlight = false;
    }
}

/// <summary>
/// Reads which connectors are present on this PC, giving up after a timeout.
/// </summary>
private async Task LoadConnectorFoundChecksAsync()
{
    try
    {
        // The lookup runs on the thread pool, racing a delay of FoundChecksTimeout.
        Task<Dictionary<string, string>> found = Task.Run(() => FindInstalledConnectorsAsync());
        // On timeout, fault or cancellation, mConnectorsFound keeps its old value. A timed-out
        // lookup keeps running, but its result is never read.
        if (await Task.WhenAny(found, Task.Delay(FoundChecksTimeout)) != found || found.IsFaulted || found.IsCanceled)
        {
            return;
        }

        // A null result becomes an empty dictionary, so later readers never see null.
        mConnectorsFound = found.Result ?? new Dictionary<string, string>();
        // The refresh is skipped once the user has left the connectors view.
        if (!mConnectorsNavigatedAway)
        {
            RefreshConnectorsSoon();
        }
    }
    catch
    {
    }
}

/// <summary>
/// Checks the cloud state of each listed EyeSuite person once, marking the rows
/// as being checked while the check runs.
/// </summary>
private async Task RunEyeSuiteCloudCheckAsync(IReadOnlyList<EyeSuiteBrowsePatient> patients, int generation, bool showChecking, CancellationToken ct)
{
    string deviceName;
    List<EyeSuiteBrowsePatient> toCheck;
    var cloudCheckBusy = App.EnterUiSection("ConfigPage.EyeSuite.CloudCheck");
    try
    {
        deviceName = EyeSuiteConnectorService.Instance.TableDeviceName;
        // Rows with no key are skipped, and duplicate keys collapse to their first row using
        // ordinal comparison.
        toCheck = patients
            .Where(patient => !IsNullOrEmpty(patient.Key))
            .GroupBy(patient => patient.Key, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        foreach (var patient in toCheck)
        {
            // Every key joins the checking set. showChecking only decides whether the rows visibly
            // switch to Checking.
            mEyeSuiteCheckingPatients.Add(patient.Key);
            EyeSuitePatientVm row = FindEyeSuitePatient(patient.Key);
            if (showChecking && row != null)
            {
                EyeSuiteBrowse.ApplyCloud(row.Patient,
                    new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Checking, null, null),
                    deviceName, EyeSuitePhotoDeviceOf);
                row.Refresh();
            }
        }
    }
    finally
    {
        cloudCheckBusy?.Dispose();
    }
    // The UI section is released before this early return.
    if (toCheck.Count == 0)
    {
        return;
    }

    // Progress captures the current synchronisation context, so each person's result is applied
    // back on that context as it arrives.
    var progress = new Progress<EyeSuitePersonCheck>(check => ApplyEyeSuitePersonCheck(check, deviceName, generation));
    // This counter lets the status line report whether any EyeSuite check is still running.
    mEyeSuiteChecksInFlight++;
    try
    {
        await InUiSection("ConfigPage.EyeSuite.CloudCheck",
            () => Task.Run(() => EyeSuiteConnectorService.Instance.CheckPersonsAsync(toCheck, progress, ct), ct));
    }
    catch (Exception)
    {
        // A check that cannot be read leaves the rows as they are.
    }
    finally
    {
        mEyeSuiteChecksInFlight--;
        // The checking marks are removed only if this page is still current. A newer page owns its
        // own marks.
        if (generation == mEyeSuitePageGeneration)
        {
            foreach (var patient in toCheck)
            {
                mEyeSuiteCheckingPatients.Remove(patient.Key);
            }
        }
    }

    // The list status is left alone while a newer listing runs or another page is shown.
    if (generation == mEyeSuitePageGeneration && !mEyeSuiteBrowseInFlight)
    {
        UpdateEyeSuiteListStatus(mEyeSuiteChecksInFlight > 0);
    }
}
}
}
