using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes;

/// <summary>
/// Watches free space on the drive that holds the app's local data. While it is low, historical import
/// pauses. A disk-full starts a wait that ends once the drive has room again, and then a working pass is
/// requested.
/// </summary>
internal static class DiskSpaceGuard
{
    /// <para>Standing free-space check. Every two minutes while things are normal, and every thirty
    /// seconds while free space is low or after a disk-full (working out whether the drive is
    /// back). <see cref="NudgeIfDue"/> starts it when it is due.</para>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ProbeIntervalWhileLow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DiskFullEventSpacing = TimeSpan.FromMinutes(10);
    /// <para>A "disk full" is weighed against the last space reading only while that reading is fresher
    /// than this. With an older reading the wait starts regardless of the free space it showed.</para>
    private static readonly TimeSpan ReadingFreshFor = TimeSpan.FromMinutes(3);

    /// <para>How long the names of the exceptions already reported this episode are remembered.</para>
    private static readonly TimeSpan SuppressedKeysLifetime = TimeSpan.FromHours(1);

    /// <para>How old the floor override file can be and still count.</para>
    private static readonly TimeSpan FloorOverrideMaxAge = TimeSpan.FromHours(24);

    private const string FloorOverrideFileName = "disk-floor-gb.txt";

    /// <para>Cap on the exception keys remembered per episode. Once it is reached every further
    /// disk-full is suppressed.</para>
    private const int MaxSuppressedKeys = 64;

    private static readonly string[] ProbeProperties = { "System.FreeSpace", "System.Capacity" };

    private static readonly Stopwatch sClock = Stopwatch.StartNew();
    private static readonly object sLock = new();
    private static readonly DiskFullBackoff sBackoff = new();
    private static readonly HashSet<string> sExceptionKeysThisEpisode = new(StringComparer.Ordinal);

    private static DiskSpaceLevel sLevel = DiskSpaceLevel.Unknown;
    private static long sFreeBytes = -1;
    private static long sCapacityBytes = -1;
    private static long sFloorBytes = -1;
    private static bool sFloorOverridden;
    private static long sLastProbeTicks = -1;
    private static long sLastGoodReadingTicks = -1;
    private static long sLastDiskFullEventTicks = -1;
    /// <para>When <see cref="sExceptionKeysThisEpisode"/> was last cleared.</para>
    private static long sKeysClearedTicks;
    /// <para>The wait key the recovery pass has already been asked for, so one wait asks once.</para>
    private static long sPassRequestedForUntil;
    private static int sDiskFullSuppressed;
    private static int sDiskFullCount;
    private static bool sEpisodeReported;
    private static Task? sProbeTask;
    private static string? sDrive;
    private static int sProbeFailureReported;

    private static long NowTicks => sClock.Elapsed.Ticks;

    /// <summary>True while free space is low or a disk-full is being waited out.</summary>
    public static bool HistoryPaused { get { lock (sLock) return sLevel == DiskSpaceLevel.Low || sBackoff.IsWaiting(NowTicks); } }

    /// <summary>True while a disk-full is being waited out.</summary>
    public static bool WaitingAfterDiskFull { get { lock (sLock) return sBackoff.IsWaiting(NowTicks); } }

    internal static DiskSpaceLevel Level { get { lock (sLock) return sLevel; } }

    internal static long? CapacityBytes { get { lock (sLock) return sCapacityBytes > 0 ? sCapacityBytes : null; } }

    /// <summary>The pause as a line of settings text.</summary>
    internal static string HistoryPauseNote
    {
        get
        {
            DiskSpaceLevel level;
            long free, floor;
            bool waiting;
            lock (sLock) { level = sLevel; free = sFreeBytes; floor = sFloorBytes; waiting = sBackoff.IsWaiting(NowTicks); }
            return HistorySourceRules.PauseNote(level == DiskSpaceLevel.Low, waiting,
                ScheduledUpdateService.HistoryYieldsForUpdate, DriveLabel(), free, floor > 0 ? floor + 5368709120L : 0);
        }
    }

    /// <summary>The pause as one sentence for the settings screen, or null while nothing is. The whole
    /// reason behind both flags is looked up under one lock, so the two can never describe different
    /// moments.</summary>
    public static string? HistoryPausedSentence
    {
        get
        {
            DiskSpaceLevel level;
            long free, floor;
            bool waiting;
            lock (sLock) { level = sLevel; free = sFreeBytes; floor = sFloorBytes; waiting = sBackoff.IsWaiting(NowTicks); }
            string drive = DriveLabel();
            if (waiting && level != DiskSpaceLevel.Ok)
                return $"Paused: drive {drive} is full. Free up space on {drive} and DradeZa carries on by itself.";
            if (level == DiskSpaceLevel.Low && floor > 0 && free >= 0)
                return $"Older photos paused: drive {drive} has {Gb(free)} GB free. " +
                    $"Free up space on {drive} (they resume above {Gb(floor + 5368709120L)} GB). New photos still come in.";
            if (waiting)
                return $"Paused after a \"disk full\" error on drive {drive}. DradeZa retries by itself.";
            return null;
        }
    }

    /// <summary>
    /// Starts a probe when one is due, and asks for the recovery pass once a disk-full wait has run out.
    /// </summary>
    public static void NudgeIfDue()
    {
        long now = NowTicks;
        bool due;
        long waitKey;
        lock (sLock)
        {
            // Checks faster while low or waiting on the drive.
            var frequency = sLevel == DiskSpaceLevel.Low || sBackoff.IsWaiting(now) || sBackoff.Consecutive > 0
                ? ProbeIntervalWhileLow : ProbeInterval;
            due = sLastProbeTicks < 0 || now - sLastProbeTicks >= frequency.Ticks;
            waitKey = sBackoff.UntilUtcTicks;
        }
        if (waitKey != 0 && now >= waitKey)
            RequestRecoveryPassOnce(waitKey);
        if (due)
            _ = StartProbe();
    }

    /// <summary>
    /// Waits, at most <see cref="ProbeTimeout"/>, for a first reading when none has been taken yet.
    /// </summary>
    public static async Task EnsureProbedAsync()
    {
        try
        {
            bool unknown;
            lock (sLock) unknown = sLevel == DiskSpaceLevel.Unknown;
            if (unknown)
                await Task.WhenAny(StartProbe(), Task.Delay(ProbeTimeout)).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort: a probe failure must not turn into a caller failure.
        }
    }

    /// <summary>
    /// Records a disk-full the instant one is seen, ahead of the probe's next pass. <paramref name="source"/>
    /// is where it was caught. Emits one telemetry event per episode. Returns false when
    /// <paramref name="ex"/> is not a disk-full.
    /// </summary>
    public static bool ReportIfDiskFull(string source, Exception ex)
    {
        if (!DiskSpaceFloor.IsDiskFull(ex))
            return false;

        bool reportEpisode = false;
        long waitMinutes;
        int consecutive;
        lock (sLock)
        {
            long now = NowTicks;
            // Take the reading at face value only while it is fresh.
            bool reading = sLastGoodReadingTicks >= 0 && now - sLastGoodReadingTicks <= ReadingFreshFor.Ticks;
            bool waiting = (!reading || sFreeBytes < 2147483648L) && sBackoff.OnDiskFull(now);
            waitMinutes = Math.Max(0, sBackoff.UntilUtcTicks - now);
            consecutive = sBackoff.Consecutive;
            sLastProbeTicks = -1; // hurry the next look at the drive

            if (waiting && !sEpisodeReported &&
                (sLastDiskFullEventTicks < 0 || now - sLastDiskFullEventTicks >= DiskFullEventSpacing.Ticks))
            {
                reportEpisode = true;
                sEpisodeReported = true;
                sLastDiskFullEventTicks = now;
            }
        }

        Interlocked.Increment(ref sDiskFullCount);
        if (reportEpisode)
        {
            var properties = BuildProperties("disk-full");
            properties["source"] = source ?? "(none)";
            properties["exceptionType"] = ex.GetType().Name;
            properties["hresult"] = "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
            properties["waitMinutes"] = TimeSpan.FromTicks(waitMinutes).TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture);
            properties["consecutive"] = consecutive.ToString(CultureInfo.InvariantCulture);
            Report(properties);
        }

        return true;
    }

    /// <summary>
    /// Records a disk-full and answers true when the same message was already seen this episode (or the
    /// remembered set is full), so the caller can skip logging it again.
    /// </summary>
    public static bool SuppressRepeatedDiskFull(string message, Exception ex)
    {
        if (ex == null || !ReportIfDiskFull(message, ex)) return false;
        lock (sLock)
        {
            long now = NowTicks;
            if (now - sKeysClearedTicks >= SuppressedKeysLifetime.Ticks)
            {
                sExceptionKeysThisEpisode.Clear();
                sKeysClearedTicks = now;
            }
            string key = message ?? string.Empty;
            // Bounded, so the set cannot grow without end during a long episode.
            if (sExceptionKeysThisEpisode.Contains(key) || sExceptionKeysThisEpisode.Count >= MaxSuppressedKeys)
            {
                sDiskFullSuppressed++;
                return true;
            }
            sExceptionKeysThisEpisode.Add(key);
            return false;
        }
    }

    /// <summary>
    /// Adds the drive's free space and the disk-full wait state to an event that is being assembled anyway,
    /// instead of firing a second event of its own.
    /// </summary>
    public static void AppendPresenceProperties(IDictionary<string, string>? properties)
    {
        if (properties == null) return;
        foreach (var pair in BuildProperties(null)) properties[pair.Key] = pair.Value;
    }

    private static Task StartProbe()
    {
        lock (sLock)
        {
            if (sProbeTask != null && !sProbeTask.IsCompleted)
                return sProbeTask;
            sLastProbeTicks = NowTicks;
            return sProbeTask = ProbeCoreAsync();
        }
    }

    private static async Task ProbeCoreAsync()
    {
        await Task.Yield();
        long? free = null;
        long? capacity = null;
        long? floorOverride = null;
        string? failure = null;
        try
        {
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            if (sDrive == null)
                sDrive = SafeDrive(localFolder.Path);

            floorOverride = ReadFloorOverride(localFolder.Path);
            using (var timeout = new CancellationTokenSource(ProbeTimeout))
            {
                var values = await localFolder.Properties.RetrievePropertiesAsync(ProbeProperties)
                    .AsTask(timeout.Token).ConfigureAwait(false);
                free = ReadBytes(values, "System.FreeSpace");
                capacity = ReadBytes(values, "System.Capacity");
                if (!free.HasValue || !capacity.HasValue)
                    failure = "no-values";
            }
        }
        catch (OperationCanceledException)
        {
            failure = "timeout";
        }
        catch (Exception ex)
        {
            failure = ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }

        // Exchange makes this genuinely once.
        if (failure != null && Interlocked.Exchange(ref sProbeFailureReported, 1) == 0)
        {
            try { App.LogTelemetry("DiskSpaceProbeFailed", null, new Dictionary<string, string> { ["reason"] = failure }); } catch { }
        }

        try
        {
            ApplyReading(free, capacity, floorOverride);
        }
        catch
        {
            // Best-effort: keep going.
        }
    }

    private static void ApplyReading(long? free, long? capacity, long? floorOverride)
    {
        DiskSpaceLevel before, level;
        bool recovered = false;
        long waitKeyAtRecovery = 0;

        lock (sLock)
        {
            before = sLevel;
            level = DiskSpaceFloor.Next(before, free, capacity, floorOverride);
            sLevel = level;

            if (free.HasValue && capacity is > 0)
            {
                long now = NowTicks;
                sLastGoodReadingTicks = now;
                waitKeyAtRecovery = sBackoff.UntilUtcTicks;
                sFreeBytes = free.Value;
                sCapacityBytes = capacity.Value;
                sFloorBytes = DiskSpaceFloor.EffectiveFloorBytes(capacity.Value, floorOverride);
                sFloorOverridden = floorOverride.HasValue;
                if (free.Value >= 2147483648L)
                    sBackoff.EndWait();
                else
                    waitKeyAtRecovery = 0;

                // Recovery: clear the episode, so a later disk-full is a new episode - and report it.
                if (level == DiskSpaceLevel.Ok && free.Value >= sFloorBytes + 5368709120L
                    && sBackoff.OnSpaceRecovered())
                {
                    recovered = sEpisodeReported;
                    sEpisodeReported = false;
                    sExceptionKeysThisEpisode.Clear();
                }
            }
        }

        if (waitKeyAtRecovery != 0)
            RequestRecoveryPassOnce(waitKeyAtRecovery);

        // Report the recovery, and the Low <-> Ok transitions.
        bool transitioned = level != before && level != DiskSpaceLevel.Unknown
            && (before != DiskSpaceLevel.Unknown || level != DiskSpaceLevel.Ok);
        if (recovered || transitioned)
        {
            var properties = BuildProperties(recovered ? "recovered" : "reading");
            properties["previousLevel"] = LevelText(before);
            properties["diskFullCount"] = Volatile.Read(ref sDiskFullCount).ToString(CultureInfo.InvariantCulture);
            Report(properties);
        }
    }

    /// <summary>
    /// Asks for a working pass at most once per distinct wait. A failed request is swallowed here.
    /// </summary>
    private static void RequestRecoveryPassOnce(long waitKey)
    {
        if (Interlocked.Exchange(ref sPassRequestedForUntil, waitKey) == waitKey)
            return;
        try { CaptureMgr.RequestWorkingPassAfterDiskFullAsync(); }
        catch { }
    }

    private static Dictionary<string, string> BuildProperties(string? reason)
    {
        DiskSpaceLevel level;
        long free, capacity, floor;
        bool overridden, waiting;
        lock (sLock)
        {
            level = sLevel;
            free = sFreeBytes;
            capacity = sCapacityBytes;
            floor = sFloorBytes;
            overridden = sFloorOverridden;
            waiting = sBackoff.IsWaiting(NowTicks);
        }

        var properties = new Dictionary<string, string>
        {
            ["diskLevel"] = LevelText(level),
            ["diskDrive"] = DriveLabel(),
            ["historyPaused"] = (level == DiskSpaceLevel.Low || waiting) ? "true" : "false",
            ["diskFullWaiting"] = waiting ? "true" : "false"
        };
        if (free >= 0 && capacity > 0)
        {
            properties["diskFreeGb"] = Gb(free);
            properties["diskTotalGb"] = Gb(capacity);
            properties["diskFloorGb"] = Gb(floor > 0 ? floor : DiskSpaceFloor.FloorBytes(capacity));
        }
        int count = Volatile.Read(ref sDiskFullCount);
        if (count > 0)
        {
            properties["diskFullCount"] = count.ToString(CultureInfo.InvariantCulture);
            lock (sLock) properties["diskFullSuppressed"] = sDiskFullSuppressed.ToString(CultureInfo.InvariantCulture);
        }
        if (overridden) properties["diskFloorOverride"] = "true";
        if (reason != null) properties["reason"] = reason;
        return properties;
    }

    private static void Report(IDictionary<string, string> properties)
    {
        try { App.LogTelemetry("DiskSpaceState", null, properties); } catch { }
    }

    /// <summary>
    /// Reads an optional floor override from a plain text file in the diagnostics folder.
    /// Rejected when it is older than a day, or when <see cref="DiskSpaceFloor.ParseFloorOverrideGiB"/> says no.
    /// </summary>
    private static long? ReadFloorOverride(string localRoot)
    {
        try
        {
            string path = System.IO.Path.Combine(localRoot, App.aAppDataRootPath, "diagnostics", FloorOverrideFileName);
            if (!System.IO.File.Exists(path)
                || DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path) > FloorOverrideMaxAge)
                return null;
            return DiskSpaceFloor.ParseFloorOverrideGiB(System.IO.File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>Reads a byte count from the properties bag, clamped to <see cref="long.MaxValue"/>.</summary>
    private static long? ReadBytes(IDictionary<string, object>? values, string key)
    {
        if (values == null || !values.TryGetValue(key, out object? value) || value == null)
            return null;
        try
        {
            ulong u = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            return u > long.MaxValue ? long.MaxValue : (long)u;
        }
        catch { return null; }
    }

    private static string? SafeDrive(string path)
    {
        try
        {
            string root = System.IO.Path.GetPathRoot(path) ?? "";
            return root.Length == 0 ? null : root.TrimEnd('\\');
        }
        catch { return null; }
    }

    private static string DriveLabel() => sDrive ?? "C:";

    private static string Gb(long bytes) => DiskSpaceFloor.ToGiB(bytes).ToString("0.0", CultureInfo.InvariantCulture);

    private static string LevelText(DiskSpaceLevel level) => level switch
    {
        DiskSpaceLevel.Ok => "ok",
        DiskSpaceLevel.Low => "low",
        _ => "unknown"
    };
}
