/*
 * Small classes that each carry the values one step of the EyeSuite connector needs and expose the
 * method doing that step. BrowseScope turns a database snapshot, the manual sends and a query into
 * one page of the browse table, adds per-unit facts and a note on freshness. TableCloudCheckScope
 * asks the cloud connector about each listed patient in turn and reports each answer through a
 * progress sink. The image scopes read stamps and lists from EyeSuite's database, match rows by
 * image key, check per-photo and per-root backoff, and record sends or oversize files in the
 * service's ledger. PreviewScope starts an explicit async state machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Holds what one browse request needs; BuildResult reads these fields and changes none of
        /// them.
        /// </summary>
        private sealed class BrowseScope
        {
            public EyeSuiteBrowseSnapshot snapshot;
            public bool enabled;
            /// <summary>
            /// Local DateTime ticks of the catch-up point; zero or less means there is none, so the
            /// image plan gets a null date.
            /// </summary>
            public long catchUpTicks;
            public IReadOnlyDictionary<string, EyeSuiteManualSend> manual;
            public EyeSuiteBrowseQuery query;
            /// <summary>
            /// Whether watching is running; together with state it picks the freshness note.
            /// </summary>
            public bool running;
            public string state;
            /// <summary>
            /// Without a snapshot only a message is returned, and its wording depends on enabled:
            /// it explains the wait when watching is on, or asks the user to turn watching on.
            /// </summary>
            internal EyeSuiteBrowseResult BuildResult()
            {
                if (snapshot == null)
                {
                    return new EyeSuiteBrowseResult(enabled
                            ? "The table fills once DradeZa has read EyeSuite's database " +
                              "(a few seconds after watching starts). If it stays empty, see " +
                              "the line above."
                            : "The table fills once DradeZa has read EyeSuite's database. " +
                              "Turn on 'Watch EyeSuite' above.");
                }

                // Read the clock once so the report plan and the image plan judge the same moment.
                var now = DateTime.Now;
                // The image part exists only when the snapshot has images on; otherwise Images
                // stays null.
                var input = new EyeSuiteBrowseInput
                {
                    Plan = PlanInputOf(snapshot, now, catchUpTicks),
                    Notes = snapshot.Notes,
                    ManualSends = manual,
                    Images = snapshot.ImagesOn
                        ? new EyeSuiteImageBrowseInput
                        {
                            Plan = ImagePlanInputOf(snapshot.ImageRows, snapshot.ImageGenders,
                                snapshot.DatabaseId, snapshot.Ledger,
                                snapshot.ReservedKeys, now,
                                catchUpTicks > 0
                                    ? new DateTime(catchUpTicks, DateTimeKind.Local) : (DateTime?)null,
                                snapshot.HasSentBefore, snapshot.HostPause,
                                snapshot.ImageFileHolds, snapshot.ImagePrintoutHistoryPending,
                                snapshot.ImageFirstSeen, snapshot.ImagePresentAtFirstRead,
                                snapshot.ImageChangedWhileWatched, snapshot.ImageHeldInScope),
                            Notes = snapshot.ImageNotes,
                            ManualSends = manual
                        }
                        : null
                };

                // The page decides which patients and units are shown; the loop below then adds
                // facts the paging step does not set.
                var page = EyeSuiteBrowse.Page(input, query);
                var texts =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each shown unit gets its sent source, recreate reason, own-printout flag and
                // report wording; a missing dictionary yields null or None rather than an error,
                // and a repeated key in texts keeps the last wording.
                foreach (var unit in page.Patients.SelectMany(p => p.Units))
                {
                    unit.SentSource = snapshot.Sources != null &&
                        snapshot.Sources.TryGetValue(unit.Key, out var source)
                        ? source
                        : (EyeSuitePrintoutSource?)null;
                    unit.RecreatedBecause = snapshot.RecreatedBecause != null &&
                        snapshot.RecreatedBecause.TryGetValue(unit.Key, out var reason)
                        ? reason
                        : EyeSuiteOwnHoldReason.None;
                    unit.OwnPrintoutInFolder = snapshot.OwnFolderNames != null
                        && EyeSuiteOwnPrintouts.FindIn(snapshot.OwnFolderNames, unit.Unit)
                           != null;
                    texts[unit.Key] = ReportWordsOf(snapshot, unit);
                }

                /* Make an old or failed read visible rather than presenting it
                   as live. It is a statement about an input we have - EyeSuite's
                   database - not about whether a report would succeed if asked
                   for. */
                string note;
                // Short local time, such as 14:05 in many cultures, taken from the UTC time the
                // snapshot was read.
                var when = snapshot.SnapshotUtc.ToLocalTime()
                    .ToString("t", CultureInfo.CurrentCulture);
                // Not running gives "As of 14:05 (EyeSuite watching is not running)."; running in
                // a failure state points to the status line; running and older than
                // SnapshotStaleAfter gives "As of 14:05."; a fresh, healthy read gives no note.
                note = running
                    ? (IsFailureState(state)
                        ? "As of " + when + " (see the line above for why it is not " +
                          "up to date)."
                        : DateTimeOffset.UtcNow - snapshot.SnapshotUtc > SnapshotStaleAfter
                            ? "As of " + when + "."
                            : null)
                    : "As of " + when + " (EyeSuite watching is not running).";

                return new EyeSuiteBrowseResult(page, snapshot.Version, snapshot.SnapshotUtc,
                    note, texts, snapshot.NotSupportedKeys);
            }
        }

        /// <summary>
        /// Checks the table's patients against the cloud one at a time, reporting every usable
        /// patient unless cancelled first.
        /// </summary>
        private sealed class TableCloudCheckScope
        {
            public IReadOnlyList<EyeSuiteBrowsePatient> patients;
            public IProgress<EyeSuitePersonCheck> progress;
            public CancellationToken ct;
            public EyeSuiteConnectorService service;
            /// <summary>
            /// Nothing happens when patients or progress is null; null patients and those without a
            /// usable identity are skipped and never reported.
            /// </summary>
            internal async Task RunAsync()
            {
                if (patients == null || progress == null)
                    return;
                // Total wait over the whole run, not per patient: once it reaches CloudDeferLimit
                // no later patient waits for the live work again.
                var deferred = TimeSpan.Zero;
                var failed = false;
                foreach (var patient in patients.Where(
                    candidate => candidate != null && candidate.HasUsableIdentity))
                {
                    // Checked before each patient, so cancellation ends the run without a report
                    // for the rest.
                    if (ct.IsCancellationRequested)
                        return;
                    if (failed)
                    {
                        /* One failure stops the rest. */
                        progress.Report(new EyeSuitePersonCheck(patient,
                            new EyeSuitePersonCloudFacts(
                                OptosAdvanceCloudPresence.LookupFailed, null, null)));
                        continue;
                    }

                    try
                    {
                        // Yields to live work in CloudDeferStep steps; with a 2 s step and a 10 s
                        // limit at most five waits happen across all patients.
                        while (service.IsLiveBusy && deferred < CloudDeferLimit)
                        {
                            await Task.Delay(CloudDeferStep, ct).ConfigureAwait(false);
                            deferred += CloudDeferStep;
                        }

                        // Bounded by TableCloudTimeout; a null result is reported as a failed
                        // lookup, like an exception, but does not stop later lookups.
                        var facts = await GuardAsync(
                                OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                                    patient.LastName, patient.FirstName, patient.DateOfBirth),
                                TableCloudTimeout, ct, "table cloud check")
                            .ConfigureAwait(false);
                        progress.Report(new EyeSuitePersonCheck(patient,
                            facts == null
                                ? new EyeSuitePersonCloudFacts(
                                    OptosAdvanceCloudPresence.LookupFailed, null, null)
                                : PersonFactsOf(facts)));
                    }
                    catch (OperationCanceledException)
                    {
                        // Task.Delay with a cancelled token throws TaskCanceledException, which
                        // lands here too, so cancellation while deferring ends the run quietly.
                        return;
                    }
                    catch (Exception)
                    {
                        /* One failure stops the rest. */
                        failed = true;
                        // After the first exception this patient and every later one are reported
                        // as failed without calling the cloud.
                        progress.Report(new EyeSuitePersonCheck(patient,
                            new EyeSuitePersonCloudFacts(
                                OptosAdvanceCloudPresence.LookupFailed, null, null)));
                    }
                }
            }
        }

        /// <summary>
        /// Predicate for finding a row by image key; a null row never matches.
        /// </summary>
        private sealed class ImageKeyMatch
        {
            public EyeSuiteImageKeyParts parts;
            internal bool Matches(EyeSuiteImageRecord row)
            {
                return row != null && row.ImageKey == parts.ImageKey;
            }
        }

        /// <summary>
        /// Shares one database client and token across the stamp and list reads of a pass.
        /// </summary>
        private sealed class ImageListReadScope
        {
            public MySqlWireClient client;
            public CancellationToken ct;
            public EyeSuiteConnectorService service;
            public Action touchPoll;
            internal EyeSuiteImageStamp ReadStamp()
            {
                return EyeSuiteImageStamp.Read(client, ct);
            }

            internal EyeSuiteImageListRead ReadList()
            {
                // The poll callback is created on first use and kept, so later reads pass the same
                // delegate.
                return EyeSuiteImageList.FromDatabase(client,
                    new EyeSuiteImageListOptions
                    {
                        NewestFirst = App.aProcessNewestFirst
                    }, ct, touchPoll ?? (touchPoll = TouchLastPoll));
            }

            internal void TouchLastPoll()
            {
                // An atomic write of the 64-bit tick count, so another thread reading the field
                // never sees half an update.
                Interlocked.Exchange(ref service.mLastPollUtcTicks,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }

            internal EyeSuiteImageStamp ReadStampAgain()
            {
                return EyeSuiteImageStamp.Read(client, ct);
            }
        }

        private sealed class DeviceNameScope
        {
            public string chosenDevice;
            public List<string> devices;
            /// <summary>
            /// Device name for an image, from the chosen device and the known device list.
            /// </summary>
            internal string DeviceNameFor(EyeSuiteImageRecord image)
            {
                return EyeSuiteImageIdentity.DeviceNameFor(image, chosenDevice, devices);
            }
        }

        private sealed class OpenedFolders
        {
            public Dictionary<string, StorageFolder> opened;
            internal StorageFolder FolderFor(string path)
            {
                // A path not opened before throws KeyNotFoundException instead of returning null.
                return opened[path];
            }
        }

        private sealed class ImageBackoffFilter
        {
            public EyeSuiteConnectorService service;
            public long nowUtcTicks;
            /// <summary>
            /// True when the photo's key is not backing off at the fixed time in nowUtcTicks, so
            /// every item in one pass is judged at the same moment.
            /// </summary>
            internal bool IsNotBackingOff(EyeSuiteImageItem item)
            {
                return !service.IsImageBackingOff(item.Key, nowUtcTicks);
            }
        }

        private sealed class ImageBackoffCheck
        {
            public EyeSuiteConnectorService service;
            public long nowUtcTicks;
            /// <summary>
            /// Same test as ImageBackoffFilter, with its own captured service and time.
            /// </summary>
            internal bool IsNotBackingOff(EyeSuiteImageItem item)
            {
                return !service.IsImageBackingOff(item.Key, nowUtcTicks);
            }
        }

        private sealed class ImageSendScope
        {
            public string key;
            public EyeSuiteConnectorService service;
            public EyeSuiteImageRecord image;
            public byte[] bytes;
            public string sha;
            /// <summary>
            /// Photo keys compare without regard to case, as the ledger keys are used elsewhere
            /// here.
            /// </summary>
            internal bool IsThisPhoto(EyeSuiteImageEvaluation photo)
            {
                return string.Equals(photo.Key, key, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Records the send with size, hash and UTC time, then clears the photo's save failures
            /// and file hold; bytes must be set or Length throws.
            /// </summary>
            internal void RecordSent()
            {
                EyeSuiteImagePlanner.RecordSend(service.mLedger, key, image, bytes.Length, sha,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                EyeSuiteImageSaveFailures.ForgetPhoto(service.mLedger, key);
                service.mImageFileHolds.Remove(key);
            }
        }

        private sealed class OversizeScope
        {
            public long foundBytes;
            public ImageSendScope send;
            /// <summary>
            /// The size note and the dirty flag change only when the ledger reports the key as
            /// newly remembered.
            /// </summary>
            internal void RecordOversize()
            {
                /* So a file over the cap is reported once, not on every poll - see
                   EyeSuiteLedger.RememberHandledWithoutSend. */
                if (EyeSuiteLedger.RememberHandledWithoutSend(send.service.mLedger, send.key,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                {
                    send.service.mSizeNotes.RecordFound(send.key, foundBytes);
                    // Marks the size notes as changed so the pending change is known.
                    send.service.mSizeNotesDirty = true;
                }
            }
        }

        private sealed class ImageReread
        {
            public EyeSuiteImageRecord planned;
            public CancellationToken ct;
            public MySqlWireClient client;
            internal EyeSuiteImageRecord ReadOne()
            {
                // Reads the planned row again by its image key, returning the database's current
                // view of that one image.
                return EyeSuiteImageList.ReadOne(client, planned.ImageKey, ct);
            }
        }

        private sealed class ImageResolveScope
        {
            public EyeSuiteImageRecord image;
            public ImagePassState images;
            public EyeSuiteRootGuardProbe guard;
            public HashSet<string> notThisPhoto;
            public Func<EyeSuiteImageResolution> resolve;
            internal EyeSuiteImageResolution Resolve()
            {
                // Resolves the image's file against the pass's current roots, skipping candidates
                // already found not to be this photo.
                return EyeSuiteImagePath.Resolve(image, images.Roots, guard, notThisPhoto);
            }
        }

        private sealed class RootBackoffScope
        {
            public EyeSuiteConnectorService service;
            public long nowUtcTicks;
            /// <summary>
            /// Backoff is keyed by the root of the missing path, so every missing file under one
            /// root shares the same wait end.
            /// </summary>
            internal long RootUntilTicks(EyeSuiteImageMiss miss)
            {
                return service.mImageRootBackoff.UntilUtcTicks(
                    EyeSuiteImagePath.RootOf(miss.Path), nowUtcTicks);
            }
        }

        private sealed class MissingIdFilter
        {
            public HashSet<Guid> current;
            public Func<Guid, bool> isMissing;
            /// <summary>
            /// An id counts as missing when it is not in the current set.
            /// </summary>
            internal bool IsMissing(Guid id)
            {
                return !current.Contains(id);
            }
        }

        private sealed class ListedImageMatch
        {
            public EyeSuiteImageKeyParts listedParts;
            internal bool Matches(EyeSuiteImageRecord row)
            {
                return row != null && row.ImageKey == listedParts.ImageKey;
            }
        }

        private sealed class SaveFailureMatch
        {
            public EyeSuiteImageKeyParts parts;
            public EyeSuiteImageSaveFailure failure;
            internal bool MatchesRow(EyeSuiteImageRecord row)
            {
                return row != null && row.ImageKey == parts.ImageKey;
            }

            /// <summary>
            /// Ties a cloud fact to the save failure by image id; a null fact never matches.
            /// </summary>
            internal bool MatchesFact(CloudImageFact fact)
            {
                return fact != null && fact.ImageId == failure.ImageId;
            }
        }

        private sealed class ImagesTestScope
        {
            public HashSet<uint> wouldSend;
            public EyeSuiteConnectionSettings settings;
            public StorageFolder chosen;
            public EyeSuiteImageRoots roots;
            public string chosenDevice;
            public List<string> devices;
            public bool quick;
            public Func<EyeSuiteImageRecord, bool> isUnsent;
            internal bool WouldSend(EyeSuiteImageRecord image)
            {
                // A null set means no restriction, so every image counts as one that would be
                // sent.
                return wouldSend == null || wouldSend.Contains(image.ImageKey);
            }

            /// <summary>
            /// Runs the images test with the captured settings, folder, roots and devices; quick
            /// and isUnsent are passed through unchanged.
            /// </summary>
            internal EyeSuiteImagesTest RunTest()
            {
                return RunImagesTest(settings, chosen, roots, chosenDevice, devices, quick,
                    isUnsent);
            }
        }

        private sealed class PatientReportsScope
        {
            public EyeSuiteBrowseSnapshot snapshot;
            public long catchUpTicks;
            public string patientKey;
            /// <summary>
            /// Builds the report catalog for one patient from the snapshot, planned as of the
            /// current local time.
            /// </summary>
            internal EyeSuitePatientReports ForPatient()
            {
                return EyeSuiteReportCatalog.ForPatient(
                    PlanInputOf(snapshot, DateTime.Now, catchUpTicks), patientKey, null,
                    snapshot.Notes, snapshot.NotSupportedKeys);
            }
        }

        private sealed partial class PreviewScope
        {
            public EyeSuiteReportChoice choice;
            public EyeSuiteConnectorService service;
            public CancellationToken ct;
            public EyeSuitePatientRow patient;
            /// <summary>
            /// Starts the state machine with state -1, meaning not yet begun; Start runs it until
            /// its first await that does not finish at once, and the returned task completes when
            /// the machine sets its result or exception.
            /// </summary>
            [AsyncStateMachine(typeof(PreviewStateMachine))]
            internal Task<EyeSuitePreviewOutcome> PreviewAsync()
            {
                PreviewStateMachine machine = default;
                machine.builder = AsyncTaskMethodBuilder<EyeSuitePreviewOutcome>.Create();
                machine.scope = this;
                machine.state = -1;
                machine.builder.Start(ref machine);
                return machine.builder.Task;
            }

            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
            internal partial struct PreviewStateMachine : IAsyncStateMachine
            {
                /// <summary>
                /// Resume point: -1 before start, other values mark which await to continue after.
                /// </summary>
                public int state;
                public AsyncTaskMethodBuilder<EyeSuitePreviewOutcome> builder;
                public PreviewScope scope;
                /// <summary>
                /// These fields keep values and awaiters alive across awaits, since the struct is
                /// resumed later rather than running in one call.
                /// </summary>
                private byte[] bytes;
                private StorageFolder folder;
                private StorageFile file;
                private TaskAwaiter<StorageFolder> folderAwaiter;
                /// <summary>
                /// Awaiter for a task awaited with ConfigureAwait, so its continuation need not
                /// return to the captured context.
                /// </summary>
                private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter configuredAwaiter;
                private TaskAwaiter<StorageFile> fileAwaiter;
                private TaskAwaiter awaiter;
            }
        }
    }
}
