/*
 * Lists the Keratograph printout folder on a throttled schedule, keeps one record per file name in
 * mPrintouts, and loads the exam sizes saved for the current state scope from the app's local
 * folder. RefreshPrintoutsAsync finds the configured folder and runs the conflict test when the
 * folder path changes. It then lists the files and matches the kept names against mPrintouts,
 * sweeps the records, checks for printed-again files and publishes the held set. Failures set
 * mPrintoutFolderState and may start a back-off. Writes to the refusal and read-problem fields are
 * taken under mStateLock.
 */
namespace AlbeRo.Classes;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Oculus;

/// <summary>
/// Lists the Keratograph's printout folder, tracks the printouts it holds and
/// loads the exam sizes saved for the current state scope.
/// </summary>
public sealed partial class KeratographConnectorService
{
    /// <summary>
    /// Search the named folder and store what it holds, naming printouts as
    /// they arrive.
    /// </summary>
    private async Task RefreshPrintoutsAsync(CancellationToken ct)
    {
        // One timestamp per pass serves both the throttle test and the FirstSeenUtcTicks of any
        // new record.
        var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        // Returns early while a back-off is running, or before the next listing time unless
        // mExamsVersion has changed since the last listing, which forces an early pass.
        if (nowTicks < Interlocked.Read(ref this.mPrintoutFolderBackoffUntilUtcTicks)
            || (nowTicks < Interlocked.Read(ref this.mNextPrintoutListUtcTicks)
                && this.mPrintoutListExamsVersion == this.mExamsVersion))
            return;
        // The next listing time is set before any await, so a call within PrintoutListEvery
        // returns early even if this pass then fails.
        Interlocked.Exchange(ref this.mNextPrintoutListUtcTicks, nowTicks + PrintoutListEvery.Ticks);
        this.mPrintoutListExamsVersion = this.mExamsVersion;
        // Snapshot of mPrintoutFolderPicks; the later comparisons let a pass that another pick has
        // overtaken leave the folder state and back-off alone.
        var pass = Volatile.Read(ref this.mPrintoutFolderPicks);
        var sw = Stopwatch.StartNew();

        try
        {
            var folder = await GuardAsync(ConfigService.GetKeratographPrintoutsFolderAsync(App.aKeratographPrintoutFolder), FolderLookupTimeout, ct, "printout folder").ConfigureAwait(false);
            // With no folder, every record is dropped and an empty held set is published, so
            // nothing from a previous folder is still reported.
            if (folder == null)
            {
                this.mPrintouts.Clear();
                this.PublishPrintoutsHeld();
                this.mPrintoutFolder = null;
                this.mPrintoutFolderPath = null;
                this.mPrintoutFolderState = "none";
                lock (this.mStateLock) { this.mPrintoutRefusal = null; this.mPrintoutReadProblem = null; }
                return;
            }

            // Paths are compared ignoring case, so the conflict test runs only on a first read or
            // a real change of folder, not on a change of letter case.
            if (!string.Equals(this.mPrintoutFolderPath, folder.Path, StringComparison.OrdinalIgnoreCase))
            {
                // New folder or first read of one: answer the conflict test
                // before anything else.
                var refusal = await GuardAsync(ConfigService.DescribeKeratographPrintoutsConflictAsync(folder), FolderLookupTimeout, ct, "printout folder check")
                    .ConfigureAwait(false);
                // The folder changed: names and ordering from the old one no
                // longer apply.
                this.mPrintouts.Clear();
                this.PublishPrintoutsHeld();
                this.mPrintoutsListedOnce = false;
                this.mPrintoutNamesListed = null;
                this.mPrintoutFirstNames = null;
                this.mPrintoutFirstPointLocal = null;
                this.mLastStatTimeoutName = null;
                this.mPrintoutListing.Reset();
                this.mPrintoutFolderPath = folder.Path;
                // The refusal is tied to the path, so later passes on the same path stay refused
                // without testing again.
                this.mPrintoutRefusedPath = refusal == null ? null : folder.Path;
                lock (this.mStateLock) this.mPrintoutRefusal = refusal;
                if (refusal != null)
                    await RecordStageAsync("keratograph-printout-folder-refused", $"{refusal} folder={folder.Path}").ConfigureAwait(false);
            }
            if (this.mPrintoutRefusedPath != null)
            {
                this.mPrintoutFolder = null;
                this.mPrintoutFolderState = "refused";
                return;
            }

            this.mPrintoutFolder = folder;
            var priorListed = this.mPrintoutsListedOnce;
            var watchNames = priorListed ? this.mPrintoutNamesListed : null;
            // The predicate accepts every file; mPrintoutListing carries listing state between
            // passes and is reset whenever the folder changes.
            var all = await ListFolderAsync(folder, _ => true, this.mPrintoutListing, new string[0], ct, "printout folder")
                    .ConfigureAwait(false);
            var allNames = new HashSet<string>(all.Select(file => file.Name), StringComparer.OrdinalIgnoreCase);
            // The names present at the first listing become the baseline, and files first seen
            // then are marked InBaseline with mPassCatchUpLocal as their time.
            if (!priorListed || this.mPrintoutFirstNames == null)
            {
                this.mPrintoutFirstNames = new HashSet<string>(allNames, StringComparer.OrdinalIgnoreCase);
                this.mPrintoutFirstPointLocal = this.mPassCatchUpLocal;
            }

            // watchNames is null on a folder's first listing, so only later passes give the
            // selection the names already seen.
            var keep = this.SelectPrintFolderFiles(all, watchNames, this.mPrintoutListing.LastSorted);
            var present = new HashSet<string>(keep.Select(file => file.Name), StringComparer.OrdinalIgnoreCase);
            // ToList copies the stale keys first, so removing them does not change the dictionary
            // while it is being enumerated.
            foreach (var gone in this.mPrintouts.Keys.Where(name => !present.Contains(name)).ToList())
                this.mPrintouts.Remove(gone);

            foreach (var file in keep)
            {
                // An existing record keeps its first-seen time and flags; only its File is
                // refreshed further down.
                if (!this.mPrintouts.TryGetValue(file.Name, out var look))
                {
                    var baseline = this.mPrintoutFirstNames.Contains(file.Name);
                    look = new KeratographConnectorService.PrintoutLook
                    {
                        FirstSeenUtcTicks = nowTicks,
                        InBaseline = baseline,
                        BaselineSinceLocal = baseline ? this.mPrintoutFirstPointLocal : null,
                    };
                    // A PDF name that matches the printout pattern supplies NameTimeTicks from its
                    // exam date; a name that does not parse leaves it unset.
                    if (IsPdfName(file.Name)
                        && KeratographPrintoutName.TryParse(file.Name, out var isPdfObservation))
                        look.NameTimeTicks = isPdfObservation.ExamDate.Ticks;
                    // Every non-PDF file counts as a screen, and its source and exam date are
                    // filled in only when the screen-name pattern parses.
                    if (!IsPdfName(file.Name))
                    {
                        look.IsScreen = true;
                        if (KeratographScreenName.TryParse(file.Name, out var screenName))
                        {
                            look.IsImageNet = screenName.Source == KeratographScreenSource.ImageNet;
                            look.NameTimeTicks = screenName.ExamDate.Ticks;
                        }
                    }
                    this.mPrintouts.Add(file.Name, look);
                }
                look.File = file;
            }

            // The union is built from all listed names, not only the kept ones, and a name stays
            // in it after its file disappears.
            if (priorListed && this.mPrintoutNamesListed != null)
                this.mPrintoutNamesListed.UnionWith(allNames);
            else
                this.mPrintoutNamesListed = allNames;
            // The stage is recorded once per folder, on its first listing.
            if (!priorListed)
            {
                await RecordStageAsync("keratograph-printout-folder-listed",
                    FormattableString.Invariant($"mode={this.mPrintoutListing.Mode} pdfs={Volatile.Read(ref this.mPrintoutsInFolder)} kept={keep.Count(file => IsPdfName(file.Name))} ms={sw.ElapsedMilliseconds}")).ConfigureAwait(false);
            }

            await this.SweepPrintoutLooksAsync(nowTicks, ct).ConfigureAwait(false);
            var oldestPending = await this.CheckPrintedAgainAsync(all, this.mPrintoutListing.LastSorted, nowTicks, ct).ConfigureAwait(false);
            // A back-off starts only when the oldest pending file has timed out and no new folder
            // pick arrived during this pass.
            if (oldestPending != null && this.SecondFileTimedOut(oldestPending, nowTicks) && Volatile.Read(ref this.mPrintoutFolderPicks) == pass) this.BackOffPrintoutFolder();
            this.PublishPrintoutsHeld();
            this.mPrintoutsListedOnce = true;
            this.mPrintoutFolderState = "listed";
            // This reads the clock again, so the last good time falls after the listing, not at
            // the start of the pass.
            Interlocked.Exchange(ref this.mLastGoodPrintoutListUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            lock (this.mStateLock) this.mPrintoutReadProblem = null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception problem)
        {
            // An HResult of 0x80070005 is treated the same as UnauthorizedAccessException.
            var denied = problem is UnauthorizedAccessException || problem.HResult == unchecked((int)0x80070005);
            if (Volatile.Read(ref this.mPrintoutFolderPicks) == pass)
            {
                this.mPrintoutFolderState = denied ? "denied"
                    : problem is KeratographFolderTimeoutException ? "not-answering"
                    : "unreadable";
                // Timeouts and failures slower than SlowPrintoutFolderFailure start a back-off,
                // while quick failures retry on the normal schedule.
                if (problem is KeratographFolderTimeoutException || sw.Elapsed >= SlowPrintoutFolderFailure)
                    this.BackOffPrintoutFolder();
                lock (this.mStateLock) this.mPrintoutReadProblem = LORVIDEX.Core.Oculus.KeratographCard.PrintoutsUnreadable(denied);
            }
            // This stage is recorded even when a newer pick has overtaken the pass.
            await this.RecordThrottledStageAsync("keratograph-printout-folder-failed",
                $"The Keratograph's printout folder could not be listed; pictures go on. exceptionType={problem.GetType().Name} hresult=0x{problem.HResult:X8}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Load the exam sizes saved for the current state scope once, merging in
    /// any sizes recorded before the load.
    /// </summary>
    private async Task LoadExamSizesAsync()
    {
        // The scope is captured before the awaits so the scope check further down can tell if it
        // changed during the read.
        var scope = this.mStateScope;
        if (scope == null || this.mExamSizesLoaded) return;
        try
        {
            // Not created until a sizing is written: an API read answers null.
            var file = await ApplicationData.Current.LocalFolder.TryGetItemAsync(ExamSizesFilePrefix + scope + ".tsv") as StorageFile;
            KeratographExamSizes? loaded = null;
            var unreadable = false;
            if (file != null)
                unreadable = !KeratographExamSizes.TryDeserialize(await FileIO.ReadTextAsync(file), out loaded);
            // When the scope changes during the read, the result is dropped and mExamSizesLoaded
            // stays false, so a later call loads the new scope.
            if (!string.Equals(scope, this.mStateScope, StringComparison.Ordinal)) return;

            // Sizes recorded in memory before the load are merged into what the file held, or into
            // an empty set when there is no file or it could not be read.
            var merged = loaded ?? new KeratographExamSizes();
            merged.MergeFrom(this.mExamSizes);
            this.mExamSizes = merged;
            this.mExamSizesLoaded = true;
            // With |=, an earlier dirty flag is kept, and an unreadable file also marks the sizes
            // dirty.
            this.mExamSizesDirty |= unreadable;
            if (unreadable)
                await RecordStageAsync("keratograph-exam-sizes-reset",
                    "The exam sizes file was unreadable and starts empty; earlier exams count as not sized.").ConfigureAwait(false);
        }
        catch (Exception problem)
        {
            // After an exception, mExamSizesLoaded stays false, so the next call tries the load
            // again.
            await RecordThrottledStageAsync("keratograph-exam-sizes-io-failed",
                $"read exceptionType={problem.GetType().Name} hresult=0x{problem.HResult:X8}").ConfigureAwait(false);
        }
    }
}
