/*
 * Handles the two operator-driven actions of the connector service: importing a chosen list of
 * browse items, and listing one page of photos and OCT datasets. Both read connection settings
 * from the app, take the poll gate shared with the watcher under a timeout, load the ledgers, open
 * one SQL reader for the whole run and release the gate in a finally block. Failures come back as
 * a FailureSentence on the returned object rather than as exceptions, and Ok is set only when the
 * run completes. Import results also feed three service-wide counters that are logged after each
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>Imports the operator-chosen browse items through the per-row photo and OCT paths.</summary>
        public async Task<ImageNet5ImportSummary> ImportSelectedAsync(IReadOnlyList<ImageNet5BrowseItem> items, bool reimportLedgered, IProgress<ImageNet5ImportOutcome> progress)
        {
            // A null or empty list returns Ok with no outcomes, before any settings check, gate or
            // stage record.
            var summary = new ImageNet5ImportSummary();
            if (items == null || items.Count == 0)
            {
                summary.Ok = true;
                return summary;
            }

            // Preconditions are checked in this order, and the first that fails returns with Ok
            // false. The gate is not held yet, so these returns skip ExitPollGate and the stage
            // record.
            ImageNet5ConnectionSettings settings = ImageNet5ConnectionSettings.FromApp();
            if (!settings.IsConfigured)
            {
                summary.FailureSentence = "Set the SQL Server, database and sign-in above, then Test connection.";
                return summary;
            }
            if (!StorageMgr.CheckIfAuthenticated())
            {
                summary.FailureSentence = "Sign in to DradeZa first. Imports land in the signed-in location.";
                return summary;
            }
            if (!App.aAutoSave)
            {
                summary.FailureSentence = "Turn on AutoSave in DradeZa settings first. Imports travel through it.";
                return summary;
            }
            if (App.aWorkingFolder == null)
            {
                summary.FailureSentence = "DradeZa's Working folder is not ready yet. Try again in a moment.";
                return summary;
            }

            // If the gate is not free within ImportGateTimeout, nothing is read or imported. Past
            // this point the finally block always releases it.
            if (!await TryEnterPollAsync(ImportGateTimeout))
            {
                summary.FailureSentence = "The IMAGEnet watcher is busy converting a scan. Try again in a moment.";
                return summary;
            }

            try
            {
                // Ledgers and handoff reservations are loaded once per run, under the gate and
                // before the reader opens, so every per-item call below sees them.
                await EnsurePhotoLedgerLoadedAsync();
                await EnsureOctLedgerLoadedAsync();
                await EnsureHandoffReservationsLoadedAsync();
                using (ImageNet5SqlReader reader = await ImageNet5SqlReader.OpenAsync(settings))
                {
                    // The archive-column probe runs once per connection; its result is not used on
                    // the import path.
                    await EnsureOctArchiveColumnsKnownAsync(reader);
                    // These caches last for the whole loop and go to every per-item call. Whatever
                    // one call stores for a patient is visible to later items in the same run.
                    var photoRowsByPatient = new Dictionary<Guid, List<PatientPhotoRow>>();
                    var octRowsByPatient = new Dictionary<Guid, List<OctDatasetRow>>();
                    foreach (ImageNet5BrowseItem item in items)
                    {
                        ImageNet5ImportOutcome outcome;
                        try
                        {
                            // Every kind other than Photo goes down the OCT path.
                            if (item.Kind == ImageNet5BrowseItemKind.Photo)
                            {
                                outcome = await ImportPhotoAsync(reader, item, reimportLedgered, photoRowsByPatient);
                            }
                            else
                            {
                                outcome = await ImportOneOctAsync(reader, item, reimportLedgered, octRowsByPatient);
                            }
                        }
                        catch (ImageNet5SqlException)
                        {
                            // SQL failures end the whole import. The outer catch turns them into a
                            // sentence, and outcomes already added stay in the summary while Ok
                            // stays false.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is limited to this item: it is logged with kind
                            // and uid, recorded as Failed, and the loop continues.
                            await App.AppendSupportDiagnosticAsync("ImageNet5Import",
                                "A manual import threw. kind=" + item.Kind.ToString() + " uid=" + item.Uid.ToString("D"), ex);
                            outcome = new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Failed,
                                "Import failed (" + ex.GetType().Name + "). Send support log if it repeats.");
                        }

                        summary.Outcomes.Add(outcome);
                        // Only Imported and AlreadyImported have their own counters; every other
                        // result adds to the failed total. The counters are fields that outlive
                        // the run, so they are updated with Interlocked.
                        switch (outcome.Result)
                        {
                            case ImageNet5ImportResult.Imported:
                                Interlocked.Increment(ref mManualImportedCount);
                                break;
                            case ImageNet5ImportResult.AlreadyImported:
                                Interlocked.Increment(ref mManualSkippedCount);
                                break;
                            default:
                                Interlocked.Increment(ref mManualFailedCount);
                                break;
                        }
                        // Progress is reported once per item, in input order, after the outcome is
                        // in the summary.
                        progress?.Report(outcome);
                    }
                }
                // Reached only if no exception escaped the loop.
                summary.Ok = true;
            }
            catch (ImageNet5SqlException ex)
            {
                summary.FailureSentence = DescribeBrowseSqlFailure(ex, settings);
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException is read here as an incomplete sign-in, whatever its
                // source.
                summary.FailureSentence = "The IMAGEnet sign-in is not complete. Use Test connection above.";
            }
            catch (Exception ex)
            {
                summary.FailureSentence = "The import stopped (" + ex.GetType().Name + "). Send support log if it repeats.";
            }
            finally
            {
                // Releases the gate on success and on every caught failure.
                ExitPollGate();
            }

            // Logs this run's counts next to the running totals. For example, three items with one
            // of each result give imported=1 alreadyImported=1 failed=1, while the totals also
            // include earlier runs.
            await RecordStageAsync("imagenet5-manual-import", string.Concat(new[]
            {
                "Operator-chosen IMAGEnet items were imported through the lanes' per-row path. requested=",
                items.Count.ToString(CultureInfo.InvariantCulture),
                " imported=",
                summary.Imported.ToString(CultureInfo.InvariantCulture),
                " alreadyImported=",
                summary.Skipped.ToString(CultureInfo.InvariantCulture),
                " failed=",
                summary.Failed.ToString(CultureInfo.InvariantCulture),
                " reimport=",
                reimportLedgered.ToString(),
                " ok=",
                summary.Ok.ToString(),
                " totals: imported=",
                Interlocked.Read(ref mManualImportedCount).ToString(CultureInfo.InvariantCulture),
                " skipped=",
                Interlocked.Read(ref mManualSkippedCount).ToString(CultureInfo.InvariantCulture),
                " failed=",
                Interlocked.Read(ref mManualFailedCount).ToString(CultureInfo.InvariantCulture)
            }));
            return summary;
        }

        /// <summary>Lists one page of IMAGEnet photos and OCT datasets matching the search term and capture window.</summary>
        public async Task<ImageNet5ImageListPage> BrowseImagesAsync(string term, string windowKey, int pageIndex)
        {
            // Browsing checks only the connection settings. Sign-in, AutoSave and the working
            // folder are not required.
            var page = new ImageNet5ImageListPage();
            ImageNet5ConnectionSettings settings = ImageNet5ConnectionSettings.FromApp();
            if (!settings.IsConfigured)
            {
                page.FailureSentence = "Set the SQL Server, database and sign-in above, then Test connection.";
                return page;
            }

            // The search pattern and the start of the capture window are built before the gate is
            // taken. The window is measured back from local DateTime.Now.
            string likePattern = ImageNet5Search.ToLikePattern(term);
            DateTime? sinceLocal = ImageNet5ImageWindow.SinceLocal(windowKey, DateTime.Now);

            // Browsing waits on its own BrowseGateTimeout.
            if (!await TryEnterPollAsync(BrowseGateTimeout))
            {
                page.FailureSentence = "The IMAGEnet watcher is busy converting a scan. Try again in a moment.";
                return page;
            }

            try
            {
                await EnsurePhotoLedgerLoadedAsync();
                await EnsureOctLedgerLoadedAsync();
                using (ImageNet5SqlReader reader = await ImageNet5SqlReader.OpenAsync(settings))
                {
                    bool archiveColumnsKnown = await EnsureOctArchiveColumnsKnownAsync(reader);
                    // The count comes first so the requested page index can be clamped against the
                    // real total before any rows are fetched.
                    long total = await reader.CountImagesAsync(likePattern, sinceLocal);
                    int clampedPageIndex = ImageNet5Paging.ClampPageIndex(pageIndex, total);

                    List<ImageListRow> rows;
                    // A zero total skips the list query; the page is still Ok, with no items.
                    if (total == 0L)
                    {
                        rows = new List<ImageListRow>();
                    }
                    else
                    {
                        // The page size of 25 here has to match what ImageNet5Paging uses for Skip
                        // and PageCount, or pages would overlap or leave gaps.
                        rows = await reader.ListImagesAsync(likePattern, sinceLocal, ImageNet5Paging.Skip(clampedPageIndex), 25, archiveColumnsKnown);
                    }

                    var browseItems = new List<ImageNet5BrowseItem>(rows.Count);
                    foreach (ImageListRow row in rows)
                    {
                        var item = new ImageNet5BrowseItem
                        {
                            Kind = row.IsOct ? ImageNet5BrowseItemKind.Oct : ImageNet5BrowseItemKind.Photo,
                            Uid = row.Uid,
                            PatientUid = row.PatientUid,
                            Mrn = row.Mrn,
                            PatientDisplayName = row.DisplayName,
                            CaptureDate = row.Captured,
                            Eye = row.Eye,
                            Description = row.Description,
                            IsOctSessionPhoto = row.IsOctSessionPhoto
                        };

                        // An archived OCT dataset with a location is checked for reachability by
                        // disk number. Every other OCT row binds its root from location and
                        // dataset ident, and all of them are then marked against the OCT ledger.
                        if (row.IsOct)
                        {
                            item.IsArchived = row.IsArchived;
                            if (row.IsArchived && !string.IsNullOrWhiteSpace(row.Location))
                            {
                                await ProbeReachabilityAsync(item, row.DiskNumber.Value, row.DatasetIdent);
                            }
                            else
                            {
                                await BindRootAsync(item, row.Location, row.DatasetIdent);
                            }
                            FillImported(item, mOctLedger);
                        }
                        else
                        {
                            // Photos bind their root from location, file name and extension, and
                            // are marked against the photo ledger.
                            await BindRootAsync(item, row.Location, row.FileName, row.FileExt);
                            FillImported(item, mPhotoLedger);
                        }
                        browseItems.Add(item);
                    }

                    // The page fields are filled only here, so a failed listing returns Ok false
                    // with these values left at their defaults.
                    page.Ok = true;
                    page.Total = total;
                    page.PageIndex = clampedPageIndex;
                    page.PageCount = ImageNet5Paging.PageCount(total);
                    page.Items = browseItems.AsReadOnly();
                }
            }
            catch (ImageNet5SqlException ex)
            {
                page.FailureSentence = DescribeBrowseSqlFailure(ex, settings);
            }
            catch (InvalidOperationException)
            {
                // The wording depends on the auth mode: a Windows sign-in failure, or a SQL
                // password that is not saved.
                page.FailureSentence = settings.UsesWindowsAuth
                    ? "Windows sign-in to " + settings.Server + " failed. Use Test connection above."
                    : "The SQL password is not saved. Enter it above, then Test connection.";
            }
            catch (Exception ex)
            {
                page.FailureSentence = "Listing IMAGEnet images failed (" + ex.GetType().Name + "). Test connection above, then try again.";
            }
            finally
            {
                // Released on every path once the gate was taken.
                ExitPollGate();
            }
            return page;
        }
    }
}
