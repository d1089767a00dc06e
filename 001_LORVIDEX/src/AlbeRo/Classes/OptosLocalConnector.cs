/*
 * Refreshes a database adapter from the .mdb files in a folder, and loads a reservation journal
 * from local app storage. The refresh turns each .mdb file into a size and write-time stamp. A
 * refresh policy then picks one of three scopes: read nothing, re-read only the selected file, or
 * read every file. Each file read is parsed into a candidate, and a selection step chooses one.
 * Only after the adapter is built are the chosen file's name, the stamps and the refresh time
 * written to shared fields, which the next policy decision reads. The journal loader does its work
 * once, guarded by a loaded flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
public sealed partial class OptosLocalConnectorService
{
    /// <summary>
    /// Returns true when the adapter is current, including when nothing needed reading. Returns
    /// false on back-off, on failure, or when the generation is no longer running; failures are
    /// reported before returning.
    /// </summary>
    private async Task<bool> TryRefreshDatabaseAsync(StorageFolder databaseFolder, int generation, IReadOnlyList<string> coverageSample)
    {
        var tickNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        // Calls made before the scheduled next-attempt time return false without touching the
        // folder; a successful refresh resets this gate to 0.
        if (tickNow < mNextDatabaseRefreshAttemptUtcTicks)
        {
            return false;
        }

        List<DatabaseFileStamp> stamps = new();
        try
        {
            var files = await databaseFolder.GetFilesAsync();
            // Sorting by name, ignoring case, gives the stamp list and everything built from it a
            // fixed order, whatever order the folder returns files in.
            foreach (var file in files.Where(item =>
                         string.Equals(item.FileType, ".mdb", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                var properties = await file.GetBasicPropertiesAsync();
                stamps.Add(new DatabaseFileStamp(
                    file,
                    CheckedSize(properties.Size),
                    properties.DateModified.UtcDateTime.Ticks));
            }
        }
        catch (Exception exception)
        {
            await SetDatabaseFailureAsync(
                generation,
                markUnavailable: true,
                reason: "database-enumeration",
                exceptionType: exception.GetType().Name,
                hResult: exception.HResult);
            return false;
        }

        // A folder with no .mdb files counts as a missing database.
        if (stamps.Count == 0)
        {
            await SetDatabaseFailureAsync(generation, markUnavailable: true, reason: "database-missing");
            return false;
        }

        var candidateFingerprint = BuildCandidateFingerprint(stamps);
        mCurrentDatabaseAttemptFingerprintSha256 = HashDiagnosticText(candidateFingerprint);
        // Null when no file has been selected yet or the previously selected file is gone.
        var provisionalStamp = stamps.FirstOrDefault(stamp =>
            string.Equals(stamp.File.Name, mSelectedDatabaseFileName, StringComparison.OrdinalIgnoreCase));
        var stampSnapshot = stamps.Select(item => new OptosLocalDbCandidateStamp(
            item.File.Name,
            item.SizeBytes,
            item.LastWriteUtcTicks)).ToList();

        // With no adapter or no previous file, the policy is bypassed and every file is read;
        // otherwise the policy compares the new stamps with those from the last successful
        // refresh.
        var decision = mDatabaseAdapter == null || provisionalStamp == null
            ? OptosLocalDbRefreshScope.Full
            : mDbRefreshPolicy.DecideRefreshScope(
                stampSnapshot,
                mDatabaseCandidateStamps,
                mSelectedDatabaseFileName,
                tickNow,
                mLastDatabaseRefreshUtcTicks,
                mDatabasePickProvisional);
        // None means the loaded adapter still matches the files, so this reports success without
        // reading anything.
        if (decision == OptosLocalDbRefreshScope.None)
        {
            return true;
        }

        var providerReReadOnly = decision == OptosLocalDbRefreshScope.SelectedOnly;
        List<VantageStoreCandidate> candidates = null;
        var providerFailure = false;

        VantageStoreSelection selection = null;
        // Runs at most twice: a selected-only pass, then a full pass over all stamps if that first
        // pass selects nothing.
        while (true)
        {
            var candidateStampsToRead = providerReReadOnly
                ? new List<DatabaseFileStamp>() { provisionalStamp }
                : stamps;
            candidates = new List<VantageStoreCandidate>();
            providerFailure = false;
            foreach (var stamp in candidateStampsToRead)
            {
                try
                {
                    var databaseBytes = await ReadStableDatabaseBytesAsync(stamp.File);
                    candidates.Add(new VantageStoreCandidate(
                        stamp.File.Name,
                        JetMdbReader.Read(databaseBytes, VantageSchemaCapabilities.RowTables),
                        coverageSample,
                        stamp.LastWriteUtcTicks));
                }
                catch (JetFormatException exception)
                {
                    candidates.Add(new VantageStoreCandidate(
                        stamp.File.Name,
                        exception,
                        coverageSample,
                        stamp.LastWriteUtcTicks));
                }
                catch (Exception exception)
                {
                    providerFailure = true;
                    candidates.Add(new VantageStoreCandidate(
                        stamp.File.Name,
                        new JetFormatException(
                            "Read failed with " + exception.GetType().Name +
                            " (0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture) + ").",
                            exception),
                        coverageSample,
                        stamp.LastWriteUtcTicks));
                }

                // Checked after every file, so a superseded generation stops before selecting or
                // committing anything.
                if (!StillRunning(generation))
                {
                    return false;
                }
            }

            try
            {
                selection = VantageStoreSelection.Choose(candidates);
            }
            catch (Exception exception)
            {
                await SetDatabaseFailureAsync(
                    generation,
                    markUnavailable: false,
                    reason: "database-selection",
                    exceptionType: exception.GetType().Name,
                    hResult: exception.HResult);
                return false;
            }

            // A selected-only pass that selects nothing retries as a full read rather than
            // failing.
            if (providerReReadOnly && !selection.IsSelected)
            {
                providerReReadOnly = false;
                continue;
            }

            break;
        }

        // Reaching this point means a full pass selected nothing. Diagnostics are cleared while
        // detail and evaluations are kept, and the database is marked unavailable only if a file
        // hit a non-format read error.
        if (!selection.IsSelected)
        {
            SetDatabaseSnapshot(null, selection.Detail, selection.Evaluations);
            await SetDatabaseFailureAsync(
                generation,
                markUnavailable: providerFailure,
                reason: "database-selection");
            return false;
        }

        // Looks up the chosen file's stamp so its size and write time can be recorded below.
        var selectedStamp = stamps.First(item => string.Equals(
            item.File.Name,
            selection.Selected.FileName,
            StringComparison.OrdinalIgnoreCase));
        try
        {
            // The adapter is built before any selection field changes, so if construction throws,
            // the previous adapter and selection stay in place.
            mDatabaseAdapter = new VantageDatabaseAdapter(selection.Selected.Snapshot);
        }
        catch (Exception exception)
        {
            SetDatabaseSnapshot(selection.SelectedEvaluation.Diagnostics, selection.Detail, selection.Evaluations);
            await SetDatabaseFailureAsync(
                generation,
                markUnavailable: false,
                reason: "adapter-construction",
                exceptionType: exception.GetType().Name,
                hResult: exception.HResult);
            return false;
        }

        // Commits the new selection, stamps and refresh time, and clears the retry gate so the
        // next call is not deferred.
        mSelectedDatabaseFileName = selection.Selected.FileName;
        mSelectedDatabaseSizeBytes = selectedStamp.SizeBytes;
        mSelectedDatabaseLastWriteUtcTicks = selectedStamp.LastWriteUtcTicks;
        mDatabaseCandidateFingerprint = candidateFingerprint;
        mDatabaseCandidateStamps = stampSnapshot.AsReadOnly();
        mLastDatabaseRefreshUtcTicks = tickNow;
        mNextDatabaseRefreshAttemptUtcTicks = 0;
        mDbRefreshPolicy.OnRefreshSucceeded();

        var providerReReadDiagnostics = selection.SelectedEvaluation.Diagnostics;
        // A selected-only re-read only swaps diagnostics under the state lock and logs patient,
        // session and image row counts. It leaves the provisional flag and the full snapshot
        // untouched.
        if (providerReReadOnly)
        {
            lock (mStateLock)
            {
                mDatabaseDiagnostics = providerReReadDiagnostics;
            }

            await RecordStageAsync(
                "optos-local-database-reread",
                "database=" + selection.Selected.FileName +
                (providerReReadDiagnostics != null
                    ? " rows=" + providerReReadDiagnostics.PatientRowCount.ToString(CultureInfo.InvariantCulture) +
                      "/" + providerReReadDiagnostics.SessionRowCount.ToString(CultureInfo.InvariantCulture) +
                      "/" + providerReReadDiagnostics.ImageRowCount.ToString(CultureInfo.InvariantCulture)
                    : ""));
            return true;
        }

        // Recomputed only after full reads, from the names of qualifying candidates; the result is
        // passed back to the policy on the next refresh.
        mDatabasePickProvisional = OptosLocalDbRefreshPolicy.IsPickProvisional(
            selection.Selected.FileName,
            stampSnapshot,
            selection.Evaluations
                .Where(evaluation => evaluation.Qualifies)
                .Select(evaluation => evaluation.Candidate.FileName)
                .ToList());
        if (mDatabasePickProvisional)
        {
            await RecordStageAsync(
                "optos-local-database-pick-provisional",
                "database=" + selection.Selected.FileName +
                " a candidate written at or after it was unread or unusable; " +
                "every refresh re-reads all candidates until a full read settles the pick.");
        }

        SetDatabaseSnapshot(selection.SelectedEvaluation.Diagnostics, selection.Detail, selection.Evaluations);
        await RecordDatabaseSnapshotAsync(selection.SelectedEvaluation.Diagnostics);
        // The choice is logged only when more than one file qualified.
        if (selection.Evaluations.Count(evaluation => evaluation.Qualifies) > 1)
        {
            await RecordStageAsync("optos-local-database-chosen", selection.Detail);
        }

        return true;
    }

    /// <summary>
    /// Does nothing once loaded. A missing journal marks it loaded and leaves the in-memory
    /// reservations as they are.
    /// </summary>
    private async Task LoadHandoffReservationsAsync()
    {
        if (mHandoffReservationsLoaded)
        {
            return;
        }

        var itemObject = await Windows.Storage.ApplicationData.Current.LocalFolder.TryGetItemAsync(HandoffFileName);
        var storedFile = itemObject as StorageFile;
        if (storedFile == null)
        {
            mHandoffReservationsLoaded = true;
            return;
        }

        var rawData = await FileIO.ReadTextAsync(storedFile);
        // An unreadable journal throws before the loaded flag is set, so the next call tries to
        // load it again.
        if (!TryDeserializeHandoffReservations(rawData, out var reservationList))
        {
            throw new InvalidDataException("The Optos handoff journal is invalid.");
        }

        // Replaces the in-memory entries with the journal's contents.
        mHandoffReservations.Clear();
        foreach (var reservation in reservationList)
        {
            mHandoffReservations.Add(reservation.Key, reservation.Value);
        }

        mHandoffReservationsLoaded = true;
    }
}
}
