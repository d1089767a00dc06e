using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Runs the EyeSuite connector while the Printouts tab is open. It reads
    /// EyeSuite's database, works out what has changed, and puts the same
    /// copy of an exam in DradeZa's EyeSuite tables that QuickCapture would
    /// have put there if you had pressed Send.
    /// </summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private static string Sha256Hex(byte[] bytes)
        {
            var buffer = CryptographicBuffer.CreateFromByteArray(bytes ?? (new byte[0]));
            var digest = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(digest).ToLowerInvariant();
        }

        private static string SafeText(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return cleaned.Length <= max ? cleaned : cleaned.Substring(0, max);
        }

        // ----- the snapshot ---------------------------------------------------

        /// <summary>
        /// What the last scan of EyeSuite's database came to, frozen until the next one finishes.
        /// </summary>
        private EyeSuiteBrowseSnapshot CurrentSnapshot { get { lock (mStateLock) return mSnapshot; } }

        /// <summary>
        /// Marks the state as changed, so the next publish builds a new snapshot.
        /// </summary>
        private void TouchSnapshot()
        {
            System.Threading.Interlocked.Increment(ref mStateVersion);
        }

        /// <summary>
        /// Takes the published snapshot away, records why for the line above the table, and forces the
        /// next publish.
        /// </summary>
        private void DropSnapshot(string why)
        {
            lock (mStateLock)
            {
                mSnapshot = null;
                mSnapshotDropSentence = why;
            }
            mPublishedVersion = -1;
            TouchSnapshot();
        }

        public int SnapshotVersion { get { var snapshot = CurrentSnapshot; return (snapshot == null) ? -1 : snapshot.Version; } }

        /// <summary>
        /// The line above the table now, or null when there is nothing to say. Only set while the
        /// snapshot has been dropped.
        /// </summary>
        public string SnapshotDropSentence
        {
            get
            {
                lock (mStateLock) return (mSnapshot == null) ? mSnapshotDropSentence : null;
            }
        }

        /// <summary>
        /// Assembles a snapshot from the finished scan's state and publishes it, unless the run is no longer
        /// active or nothing has changed since the last publish.
        /// </summary>
        private void PublishSnapshotIfChanged(int generation)
        {
            try
            {
                if (!IsRunActive(generation) || mStateScope == null || mLedger == null || mDatabaseId == null || mExamRows == null) return;
                int version = System.Threading.Volatile.Read(ref mStateVersion);
                if (version == mPublishedVersion) return;
                var snapshot = new EyeSuiteBrowseSnapshot
                {
                    Exams = mRecords,
                    DatabaseId = mDatabaseId,
                    Ledger = EyeSuiteLedger.Snapshot(mLedger),
                    ReservedKeys = ReservedKeysOfScope(mStateScope),
                    Notes = new Dictionary<string, EyeSuiteUnitNote>(mNotes, StringComparer.OrdinalIgnoreCase),
                    NotSupportedKeys = new HashSet<string>(mUnsupportedKeys, StringComparer.OrdinalIgnoreCase),
                    HeldAtHostKeys = HeldAtHostKeys(),
                    PrintoutHeldInScope = new HashSet<uint>(PrintoutsHeldInScopeFor(mDatabaseId).Keys),
                    Sources = new Dictionary<string, EyeSuitePrintoutSource>(mSources, StringComparer.OrdinalIgnoreCase),
                    RecreatedBecause = new Dictionary<string, EyeSuiteOwnHoldReason>(mRecreatedBecause, StringComparer.OrdinalIgnoreCase),
                    RecreateWhenOwnUnavailable = RecreateWhenOwnUnavailable,
                    OwnFolderNames = (mOwnFolderNames == null) ? null : new HashSet<string>(mOwnFolderNames, StringComparer.OrdinalIgnoreCase),
                    OwnFolderState = EffectiveOwnFolderState(),
                    HasSentBefore = mHasSentBefore,
                    HostPause = mHostPause,
                    DeviceName = System.Threading.Volatile.Read(ref mLastDeviceName),
                    SnapshotUtc = DateTimeOffset.UtcNow,
                    Version = version
                };
                // Images only when this location sends them and the image table was read.
                if (AlsoSendImages && mImageRows != null && mImageTablePresent == true)
                {
                    snapshot.ImagesOn = true;
                    snapshot.ImageRows = mImageRows;
                    snapshot.ImageGenders = PatientGenders();
                    snapshot.ImageNotes = new Dictionary<string, EyeSuiteImageNote>(mImageNotes, StringComparer.OrdinalIgnoreCase);
                    snapshot.ImageFileHolds = new Dictionary<string, EyeSuiteImageFileHold>(mImageFileHolds, StringComparer.OrdinalIgnoreCase);
                    snapshot.ImagePrintoutHistoryPending = mImagePrintoutHistoryPending;
                    snapshot.ImageFirstSeen = mImageWatch.CopyFirstSeen();
                    snapshot.ImagePresentAtFirstRead = mImageWatch.CopyPresentAtFirstRead();
                    snapshot.ImageChangedWhileWatched = mImageWatch.CopyChangedWhileWatched();
                    snapshot.ImageHeldInScope = new HashSet<uint>(HeldInScopeFor(mDatabaseId));
                }
                lock (mStateLock)
                {
                    mSnapshot = snapshot;
                    mUnsupportedCountShown = snapshot.NotSupportedKeys.Count;
                }
                mPublishedVersion = version;
            }
            catch (Exception ex) { _ = App.AppendSupportDiagnosticAsync("EyeSuiteConnector", "stage=eyesuite-table-snapshot", ex); }
        }

        /// <summary>The device name the table shows for EyeSuite printouts.</summary>
        public string TableDeviceName
        {
            get
            {
                var last = System.Threading.Volatile.Read(ref mLastDeviceName);
                if (last != null) return last;
                // Nothing has been sent yet, so pick the name from the loaded device list.
                try
                {
                    if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId))
                    {
                        var devices = StorageMgr.Instance.Devices;
                        if (devices != null)
                        {
                            return EyeSuiteIdentity.PickExistingDeviceName(
                                devices.Where(d => d != null).Select(d => d.Name).ToList()) ?? "Octopus (EyeSuite)";
                        }
                    }
                }
                catch { }
                return "Octopus (EyeSuite)";
            }
        }

        /// <summary>
        /// How the table names the device each EyeSuite photo would land under, or null when this location does
        /// not send photos. Takes the device list as strings and gets none from the database: the same name this
        /// connector will file the photo under.
        /// </summary>
        public Func<EyeSuiteImageRecord, string> TablePhotoDeviceOf
        {
            get
            {
                if (!AlsoSendImages) return null;
                var chosen = ImageDeviceChoice;
                var devices = new List<string>();
                try
                {
                    if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId) && StorageMgr.Instance.Devices != null)
                    {
                        devices = StorageMgr.Instance.Devices.Where(d => d != null).Select(d => d.Name).ToList();
                    }
                }
                catch { devices = new List<string>(); }
                return image => EyeSuiteImageIdentity.DeviceNameFor(image, chosen, devices);
            }
        }

        /// <summary>
        /// True while today's printouts are still pending, or shortly after the last live hand-over.
        /// </summary>
        public bool IsLiveBusy
        {
            get
            {
                long lastHandoff = System.Threading.Interlocked.Read(ref mLastLiveHandoffUtcTicks);
                if (LastPlan.TodayPending > 0) return true;
                return lastHandoff != 0 && DateTimeOffset.UtcNow.UtcDateTime.Ticks - lastHandoff < LiveBusyAfterHandOver.Ticks;
            }
        }

        /// <summary>
        /// Builds the picking plan's input from a snapshot and the options this location picks by.
        /// </summary>
        private static EyeSuitePlanInput PlanInputOf(EyeSuiteBrowseSnapshot snapshot, DateTime nowLocal, long catchUpTicks)
        {
            return new EyeSuitePlanInput
            {
                Exams = snapshot.Exams,
                DatabaseId = snapshot.DatabaseId,
                Ledger = snapshot.Ledger,
                ReservedKeys = snapshot.ReservedKeys,
                NowLocal = nowLocal,
                Options = PlanOptions((catchUpTicks <= 0) ? null : new DateTime(catchUpTicks, DateTimeKind.Utc)),
                HasSentBefore = snapshot.HasSentBefore,
                Pause = snapshot.HostPause,
                HeldAtHostKeys = snapshot.HeldAtHostKeys,
                HeldInScope = snapshot.PrintoutHeldInScope
            };
        }

        /// <summary>
        /// Builds one page of what EyeSuite has on this PC from the last published snapshot, off the
        /// calling thread and without asking the database.
        /// </summary>
        public Task<EyeSuiteBrowseResult> BrowseAsync(EyeSuiteBrowseQuery query)
        {
            EyeSuiteBrowseSnapshot snapshot = CurrentSnapshot;
            bool enabled = App.aEyeSuiteConnectorEnabled;
            bool running = IsRunning;
            string state = HealthState;
            long catchUpTicks = System.Threading.Interlocked.Read(ref mTableCatchUpTicks);
            var manual = GetManualSendStates();
            return Task.Run(() =>
            {
                if (snapshot == null)
                {
                    return new EyeSuiteBrowseResult(enabled
                        ? "The table fills once DradeZa has read EyeSuite's database (a few seconds after watching starts). If it stays empty, see the line above."
                        : "The table fills once DradeZa has read EyeSuite's database. Turn on 'Watch EyeSuite' above.");
                }
                DateTime nowLocal = DateTime.Now;
                var input = new EyeSuiteBrowseInput { Plan = PlanInputOf(snapshot, nowLocal, catchUpTicks), Notes = snapshot.Notes, ManualSends = manual };
                // Images from the same snapshot, only when it was built with images on.
                if (snapshot.ImagesOn)
                {
                    var imagePlan = ImagePlanInputOf(snapshot.ImageRows, snapshot.ImageGenders, snapshot.DatabaseId,
                        snapshot.Ledger, snapshot.ReservedKeys, nowLocal,
                        (catchUpTicks <= 0) ? null : new DateTime(catchUpTicks, DateTimeKind.Utc),
                        snapshot.HasSentBefore, snapshot.HostPause, snapshot.ImageFileHolds, snapshot.ImagePrintoutHistoryPending,
                        snapshot.ImageFirstSeen, snapshot.ImagePresentAtFirstRead, snapshot.ImageChangedWhileWatched,
                        snapshot.ImageHeldInScope);
                    input.Images = new EyeSuiteImageBrowseInput { Plan = imagePlan, Notes = snapshot.ImageNotes, ManualSends = manual };
                }
                var browse = EyeSuiteBrowse.Page(input, query);
                // Each line's source, recreation reason, folder state and report words.
                var reportWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in browse.Patients.SelectMany(p => p.Units))
                {
                    line.SentSource = (snapshot.Sources != null && snapshot.Sources.TryGetValue(line.Key, out var source)) ? source : null;
                    line.RecreatedBecause = (snapshot.RecreatedBecause != null && snapshot.RecreatedBecause.TryGetValue(line.Key, out var reason)) ? reason : EyeSuiteOwnHoldReason.None;
                    line.OwnPrintoutInFolder = snapshot.OwnFolderNames != null && EyeSuiteOwnPrintouts.FindIn(snapshot.OwnFolderNames, line.Unit) != null;
                    reportWords[line.Key] = ReportWordsOf(snapshot, line);
                }
                // The line above the table.
                string note = null;
                string shown = snapshot.SnapshotUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
                if (!running)
                {
                    note = "As of " + shown + " (EyeSuite watching is not running).";
                }
                else if (IsFailureState(state))
                {
                    note = "As of " + shown + " (see the line above for why it is not up to date).";
                }
                else if (DateTimeOffset.UtcNow - snapshot.SnapshotUtc > SnapshotStaleAfter)
                {
                    note = "As of " + shown + ".";
                }
                return new EyeSuiteBrowseResult(browse, snapshot.Version, snapshot.SnapshotUtc, note, reportWords, snapshot.NotSupportedKeys);
            });
        }

        /// <summary>
        /// The words the report form prints for one line, in one place, so what the table shows and what
        /// a report prints cannot disagree.
        /// </summary>
        private static string ReportWordsOf(EyeSuiteBrowseSnapshot snapshot, EyeSuiteBrowseUnit line)
        {
            return EyeSuiteOwnPrintouts.ReportWords(line.Status, line.SentSource, line.RecreatedBecause, snapshot.OwnFolderState,
                snapshot.RecreateWhenOwnUnavailable,
                line.OwnPrintoutInFolder, snapshot.NotSupportedKeys != null && snapshot.NotSupportedKeys.Contains(line.Key));
        }

        /// <summary>
        /// Checks the patients of this page against EyeSuite in the background and reports each one
        /// as it is checked.
        /// </summary>
        public Task FillCloudAsync(IReadOnlyList<EyeSuiteBrowsePatient> patients, IProgress<EyeSuitePersonCheck> progress, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                try
                {
                    using (var linked = MtaCancellationScope.CreateLinked(ct, Cancellation.Token))
                        EyeSuitePatientCheck.CheckPage(SqlOptions(), patients,
                            checkedPatient => progress?.Report(checkedPatient), linked.Token);
                }
                catch (Exception ex) { _ = App.AppendSupportDiagnosticAsync("EyeSuiteConnector", "stage=eyesuite-table-cloud", ex); }
            });
        }

        /// <summary>
        /// What sits behind the line's Send now and Send again actions. A request is carried out by this
        /// connector on its next scan, never sent directly. Returns null when accepted, otherwise the
        /// words to show.
        /// </summary>
        public string RequestSend(string key, EyeSuiteSendMode mode)
        {
            return RequestSend(key, mode, false);
        }

        /// <summary>
        /// Same as <see cref="RequestSend(string,EyeSuiteSendMode)"/>, carrying whether the person who
        /// asked has already confirmed a later copy, so the worker does not ask again what was answered.
        /// </summary>
        public string RequestSend(string key, EyeSuiteSendMode mode, bool chartAcknowledged)
        {
            if (mode != EyeSuiteSendMode.Now && mode != EyeSuiteSendMode.Again) return "Only Send now and Send again can be asked for here.";
            if (!App.aEyeSuiteConnectorEnabled || !IsRunning) return "Not sent: EyeSuite watching is off. Turn on 'Watch EyeSuite' first.";
            if (!App.aAutoSave) return "Not sent: Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.";
            if (SignInOfficeDiffers()) return "Not sent: " + OfficeMismatchSentence();
            if (!EyeSuiteSendLock.AllowsManualSend(PauseReason)) return "Not sent: " + PauseSentence;
            var snapshot = CurrentSnapshot;
            if (snapshot == null || string.IsNullOrEmpty(key)) return "This line is no longer in EyeSuite's list. Press Refresh list.";
            // Photos have their own checks.
            if (EyeSuiteImageKeys.IsImageKey(key)) { string imagePageKey; var imageRefusal = RequestImageSendRefusal(key, mode, snapshot, out imagePageKey); return imageRefusal ?? QueueManualRequest(key, imagePageKey, mode, chartAcknowledged); }
            var unit = UnitOf(snapshot.Exams, snapshot.DatabaseId, snapshot.Ledger.Keys.Concat(snapshot.ReservedKeys), key);
            if (unit == null) return "This line is no longer in EyeSuite's list. Press Refresh list.";
            if (EyeSuiteTransferPlanner.ItemFor(unit, DateTime.Now, SeriesLayoutConfirmed) == null) return RefusalFor(unit);
            if (snapshot.ReservedKeys.Contains(key)) return "An earlier copy is still waiting to be saved. Press the button again once the line says Sent.";
            bool sent = snapshot.Ledger.ContainsKey(key);
            // A line that only has a printed copy may still be sent again.
            bool printedCopy = snapshot.Notes != null && snapshot.Notes.TryGetValue(key, out var printedNote) && printedNote.Kind == EyeSuiteUnitNoteKind.PrintedCopy;
            if (mode == EyeSuiteSendMode.Now && sent) return "This was already sent. Press Refresh list.";
            if (mode == EyeSuiteSendMode.Again && !sent && !printedCopy) return "This has not gone from this PC yet. Press Refresh list, then Send now.";
            return QueueManualRequest(key, unit.LogText, mode, chartAcknowledged);
        }

        /// <summary>
        /// Records one send request under the lock: not already pending, the queue not full, the
        /// wording put in place and the version bumped. The request is logged after the lock is left.
        /// </summary>
        private string QueueManualRequest(string key, string logText, EyeSuiteSendMode mode, bool chartAcknowledged)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mManualLock)
            {
                ExpireManualRequestsLocked(nowUtcTicks);
                if (mManualRequests.TryGetValue(key, out var current) &&
                    (current.State == EyeSuiteManualSendState.Queued || current.State == EyeSuiteManualSendState.Working))
                    return "This is already being sent.";
                if (mManualRequests.Values.Count(request => request.State == EyeSuiteManualSendState.Queued || request.State == EyeSuiteManualSendState.Working) >= MaxManualOutstanding)
                    return "Many printouts are already waiting to be sent by hand. Wait for them to finish, then try again.";
                mManualRequests[key] = new ManualRequest
                {
                    Key = key,
                    LogText = logText,
                    Mode = mode,
                    ChartAcknowledged = mode == EyeSuiteSendMode.Again && chartAcknowledged,
                    State = EyeSuiteManualSendState.Queued,
                    Text = (mode == EyeSuiteSendMode.Again) ? "Send again asked for: goes after today's printouts" : "Send now asked for: goes after today's printouts",
                    QueuedUtcTicks = nowUtcTicks,
                    UpdatedUtcTicks = nowUtcTicks
                };
                mManualVersion++;
            }
            RecordStageAsync("eyesuite-manual-send-requested", logText + " mode=" + ((mode == EyeSuiteSendMode.Again) ? "again" : "now") + " chartAcknowledged=" + (mode == EyeSuiteSendMode.Again && chartAcknowledged));
            return null;
        }

        /// <summary>
        /// Finds the printout unit a table key stands for in the exams of the snapshot, or null.
        /// </summary>
        private static EyeSuitePrintoutUnit UnitOf(IReadOnlyList<EyeSuiteExamRecord> exams, string databaseId, IEnumerable<string> claimed, string key)
        {
            if (exams == null || databaseId == null || key == null) return null;
            return EyeSuiteReportCatalog.ResolveOnDemand(exams, databaseId, claimed, key, AlsoSendEyePages, AlsoSendTrends, AlsoSendClusterTrends, AlsoSendSeries);
        }

        private static string RefusalFor(EyeSuitePrintoutUnit unit)
        {
            if (!unit.IsComplete) return "Not sent: an exam on this printout is no longer in EyeSuite.";
            var id = EyeSuiteIdentity.Resolve(unit, DateTime.Now, SeriesLayoutConfirmed);
            if (id.HoldReason != EyeSuiteHoldReason.None) return "Not sent: " + EyeSuiteBrowse.HeldWords(id.HoldReason) + ". Fix it in EyeSuite first.";
            return "Not sent: " + EyeSuiteBrowse.HeldWords(id.HoldReason) + ".";
        }

        /// <summary>
        /// Bumped whenever a manual send request's state or wording changes (or one ages
        /// out); the table asks this with each timer tick and takes the states only when it
        /// moves — the same shape as SnapshotVersion.
        /// </summary>
        public int ManualSendVersion
        {
            get
            {
                lock (mManualLock)
                {
                    ExpireManualRequestsLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    return mManualVersion;
                }
            }
        }

        /// <summary>
        /// Takes the table's current manual-send states to the table — one per key with an
        /// outstanding request, plus the recently finished ones long enough to read.
        /// </summary>
        public IReadOnlyDictionary<string, EyeSuiteManualSend> GetManualSendStates()
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mManualLock)
            {
                ExpireManualRequestsLocked(nowUtcTicks);
                // Finished ones show only for a while.
                return mManualRequests.Values.Where(request => request.State != EyeSuiteManualSendState.Done || nowUtcTicks - request.UpdatedUtcTicks < ManualDoneShownFor.Ticks).OrderByDescending(request => request.UpdatedUtcTicks).Take(MaxManualStates)
                    .ToDictionary(request => request.Key, request => new EyeSuiteManualSend(request.State, request.Text), StringComparer.OrdinalIgnoreCase);
            }
        }

        private bool HasManualRequests
        {
            get
            {
                long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                lock (mManualLock)
                {
                    ExpireManualRequestsLocked(nowUtcTicks);
                    // Waiting ones only.
                    return mManualRequests.Values.Any(request => request.State == EyeSuiteManualSendState.Queued);
                }
            }
        }

        /// <summary>
        /// Fails requests that have been waiting too long and drops States shown since.
        /// Caller holds mManualLock.
        /// </summary>
        private void ExpireManualRequestsLocked(long nowUtcTicks)
        {
            List<string> forget = null;
            foreach (var request in mManualRequests.Values)
            {
                bool outstanding = request.State == EyeSuiteManualSendState.Queued || request.State == EyeSuiteManualSendState.Working;
                if (outstanding && nowUtcTicks - request.QueuedUtcTicks >= ManualRequestLifetime.Ticks)
                {
                    request.State = EyeSuiteManualSendState.Failed;
                    request.Text = "Not sent: it waited more than 10 minutes (today's printouts go first, or DradeZa was not ready). Press the button again.";
                    request.UpdatedUtcTicks = nowUtcTicks;
                    mManualVersion++;
                }
                else if (!outstanding && nowUtcTicks - request.UpdatedUtcTicks >= ManualRequestLifetime.Ticks)
                {
                    (forget ?? (forget = new List<string>())).Add(request.Key);
                }
                else if (request.State == EyeSuiteManualSendState.Done && !request.DoneHidden && nowUtcTicks - request.UpdatedUtcTicks >= ManualDoneShownFor.Ticks)
                {
                    request.DoneHidden = true;
                    mManualVersion++;
                }
            }
            if (forget != null) { foreach (var key in forget) mManualRequests.Remove(key); mManualVersion++; }
        }
    }
}
