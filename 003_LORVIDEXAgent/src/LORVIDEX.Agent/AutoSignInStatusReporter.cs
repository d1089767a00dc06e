/*
 * Reads the machine's automatic-sign-in facts, turns them into a verdict, and packs both into a
 * snapshot with its read time and read duration. The reporter loop waits 20 seconds, then reads
 * every 30 minutes. Each read passes through a one-at-a-time gate, replaces Latest and, on the
 * first read of the run or on a change from the previous read, raises the one-shot refresh signal.
 * The snapshot is then logged and posted to telemetry only when its signature differs from the
 * last sent or refused one, or when 24 hours have passed. The gate protects the reported
 * signature, report time and first-read flag, which all reads share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// One machine's automatic-sign-in readiness, as the Agent evaluates it: the verdict and its reasons,
/// the Winlogon auto-sign-in settings, the task states, the Guard's heartbeat and the failure marker.
/// </summary>
internal sealed class AutoSignInStatusSnapshot
{
    public string? Verdict { get; set; }

    public string[]? Reasons { get; set; }

    public string? Account { get; set; }

    public string? AccountKind { get; set; }

    public bool AccountIsAgentUser { get; set; }

    public string? SleepOnMains { get; set; }

    public int SleepOnMainsMinutes { get; set; }

    public int HibernateOnMainsMinutes { get; set; }

    public bool WindowsAutoSignIn { get; set; }

    public bool ForceAutoLogon { get; set; }

    public bool AutoLogonCountPresent { get; set; }

    public bool PlainTextPasswordInRegistry { get; set; }

    public string? PasswordSecret { get; set; }

    public string? SignInTask { get; set; }

    public string? StartTask { get; set; }

    public string? GuardTask { get; set; }

    public string? ShutdownTask { get; set; }

    public int? GuardHeartbeatAgeMinutes { get; set; }

    public string? GuardLastState { get; set; }

    public bool MarkerPresent { get; set; }

    public string? MarkerWrittenAt { get; set; }

    public string? LastSignInLock { get; set; }

    public bool? LastUserRestartSignInOff { get; set; }

    public int? IdleLockSeconds { get; set; }

    public bool PartOfDomain { get; set; }

    public bool SignInNoticePolicy { get; set; }

    public DateTimeOffset ReadAtUtc { get; set; }

    public int ReadMs { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// The verdict's reason list is copied into a new array. The two Winlogon flags count as on
    /// only when their trimmed text is exactly "1", so " 1 " gives true, while "0", "yes" or null
    /// give false.
    /// </summary>
    public static AutoSignInStatusSnapshot From(
        AutoSignInFacts facts,
        AutoSignInVerdict verdict,
        DateTimeOffset readAtUtc,
        int readMs) => new()
    {
        Verdict = verdict.Verdict,
        Reasons = verdict.Reasons.ToArray(),
        Account = verdict.Account,
        AccountKind = verdict.AccountKind,
        AccountIsAgentUser = verdict.AccountIsAgentUser,
        SleepOnMains = verdict.SleepOnMains,
        SleepOnMainsMinutes = facts.SleepOnMainsMinutes,
        HibernateOnMainsMinutes = facts.HibernateOnMainsMinutes,
        WindowsAutoSignIn = facts.AutoAdminLogon?.Trim() == "1",
        ForceAutoLogon = facts.ForceAutoLogon?.Trim() == "1",
        AutoLogonCountPresent = facts.AutoLogonCountPresent,
        PlainTextPasswordInRegistry = facts.PlainTextPasswordInRegistry,
        PasswordSecret = facts.PasswordSecret,
        SignInTask = facts.SignInTask,
        StartTask = facts.StartTask,
        GuardTask = facts.GuardTask,
        ShutdownTask = facts.ShutdownTask,
        GuardHeartbeatAgeMinutes = facts.GuardHeartbeatAgeMinutes,
        GuardLastState = facts.GuardLastState,
        MarkerPresent = facts.MarkerPresent,
        MarkerWrittenAt = facts.MarkerWrittenAt,
        LastSignInLock = facts.LastSignInLock,
        LastUserRestartSignInOff = facts.LastUserRestartSignInOff,
        IdleLockSeconds = facts.IdleLockSeconds,
        PartOfDomain = facts.PartOfDomain,
        SignInNoticePolicy = facts.SignInNoticePolicy,
        ReadAtUtc = readAtUtc,
        ReadMs = readMs,
        Error = facts.Error
    };

    /// <summary>The compare input <see cref="AutoSignInStatusReporter"/> uses to detect a change, as flat text.</summary>
    public string Signature()
    {
        // Digit runs in each reason become "#". A reason that reads "heartbeat 12 min" and a later
        // one that reads "heartbeat 47 min" therefore give the same signature, so a number that
        // only drifts does not count as a change.
        var reasons = string.Join(";", (Reasons ?? []).Select(r => Regex.Replace(r, "[0-9]+", "#")));

        // The minute counts, heartbeat age, marker, lock and domain fields, read time and read
        // duration are left out, so changes in them alone never trigger a send. A null field joins
        // as an empty segment, and a bool joins as "True" or "False".
        return string.Join(
            "|",
            Verdict,
            reasons,
            Account,
            AccountKind,
            SleepOnMains,
            SignInTask,
            StartTask,
            GuardTask,
            ShutdownTask,
            GuardLastState,
            PasswordSecret,
            PlainTextPasswordInRegistry,
            ForceAutoLogon,
            Error);
    }

    /// <summary>
    /// Every value is a string. A missing text becomes empty or "unknown", bools become lowercase
    /// "true"/"false", numbers use invariant culture, and the read time uses the round-trip "o"
    /// format.
    /// </summary>
    public Dictionary<string, string> ToTelemetryProperties()
        => new(StringComparer.Ordinal)
        {
            ["autoSignIn"] = Verdict ?? "unknown",
            ["autoSignInAccount"] = Account ?? string.Empty,
            ["autoSignInAccountKind"] = AccountKind ?? "unknown",
            ["autoSignInWhy"] = string.Join("; ", Reasons ?? []),
            ["autoSignInSleepOnMains"] = SleepOnMains ?? "unknown",
            ["accountIsAgentUser"] = AccountIsAgentUser ? "true" : "false",
            ["sleepOnMainsMinutes"] = SleepOnMainsMinutes.ToString(CultureInfo.InvariantCulture),
            ["hibernateOnMainsMinutes"] = HibernateOnMainsMinutes.ToString(CultureInfo.InvariantCulture),
            ["windowsAutoSignIn"] = WindowsAutoSignIn ? "true" : "false",
            ["forceAutoLogon"] = ForceAutoLogon ? "true" : "false",
            ["autoLogonCountPresent"] = AutoLogonCountPresent ? "true" : "false",
            ["plainTextPasswordInRegistry"] = PlainTextPasswordInRegistry ? "true" : "false",
            ["passwordSecret"] = PasswordSecret ?? string.Empty,
            ["signInTask"] = SignInTask ?? string.Empty,
            ["startTask"] = StartTask ?? string.Empty,
            ["guardTask"] = GuardTask ?? string.Empty,
            ["shutdownTask"] = ShutdownTask ?? string.Empty,
            ["guardHeartbeatAgeMinutes"] = GuardHeartbeatAgeMinutes?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["guardLastState"] = GuardLastState ?? string.Empty,
            ["markerPresent"] = MarkerPresent ? "true" : "false",
            ["markerWrittenAt"] = MarkerWrittenAt ?? string.Empty,
            ["lastSignInLock"] = LastSignInLock ?? string.Empty,
            ["lastUserRestartSignInOff"] = LastUserRestartSignInOff?.ToString().ToLowerInvariant() ?? string.Empty,
            ["idleLockSeconds"] = IdleLockSeconds?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["partOfDomain"] = PartOfDomain ? "true" : "false",
            ["signInNoticePolicy"] = SignInNoticePolicy ? "true" : "false",
            ["readAtUtc"] = ReadAtUtc.ToString("o", CultureInfo.InvariantCulture),
            ["readMs"] = ReadMs.ToString(CultureInfo.InvariantCulture),
            ["error"] = Error ?? string.Empty,
        };
}

/// <summary>One-shot refresh request, taken once by its consumer.</summary>
internal sealed class StatusRefreshSignal
{
    /// <summary>
    /// 0 means no request is pending and 1 means one is.
    /// </summary>
    private int requested;

    /// <summary>
    /// Several requests made before a take collapse into a single pending request.
    /// </summary>
    public void Request() => Interlocked.Exchange(ref requested, 1);

    /// <summary>
    /// The exchange clears the flag and returns its old value in one atomic step, so when two
    /// callers race only one of them sees true.
    /// </summary>
    public bool TakeRequested() => Interlocked.Exchange(ref requested, 0) == 1;
}

internal sealed class AutoSignInStatusReporter
{
    public const string EventName = "AgentAutoSignInStatus";

    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);

    /// <summary>Read on a short timer; send only on change or once per day.</summary>
    public static readonly TimeSpan ReadInterval = TimeSpan.FromMinutes(30);

    /// <summary>Maximum interval between unchanged sends.</summary>
    private static readonly TimeSpan StatusRefresh = TimeSpan.FromHours(24);

    private readonly string machineName = Environment.MachineName;

    /// <summary>
    /// Captured once at construction and then added to every posted event.
    /// </summary>
    private readonly string? hostName = AgentTelemetryChannel.HostName();

    /// <summary>This Agent build's version (<see cref="AgentSelfUpdater.CurrentAgentVersion"/>).</summary>
    private readonly string agentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString();

    /// <summary>The agent's identity (<c>DOMAIN\user</c>).</summary>
    private readonly string agentUser = $"{Environment.UserDomainName}\\{Environment.UserName}";

    private readonly FileDiagnosticsLog? log;

    private readonly StatusRefreshSignal? refreshSignal;

    /// <summary>
    /// Lets only one read-and-report run at a time, so the loop and a direct call cannot interleave
    /// their updates to the reported signature, report time and first-read flag.
    /// </summary>
    private readonly SemaphoreSlim readGate = new(1, 1);

    /// <summary>Last attempted send that was accepted, or refused.</summary>
    private string? reportedSignature;

    /// <summary>
    /// Starts at the default value, so the 24-hour check never holds back the first send. It
    /// changes only when a send is Sent or Refused.
    /// </summary>
    private DateTimeOffset reportedUtc;

    /// <summary>
    /// Set by the first read of this instance, so that read always raises the refresh signal, even
    /// when a seed snapshot matches it.
    /// </summary>
    private bool readOnceThisRun;

    private volatile AutoSignInStatusSnapshot? latest;

    public AutoSignInStatusReporter(
        FileDiagnosticsLog? log,
        StatusRefreshSignal? refreshSignal = null,
        AutoSignInStatusSnapshot? seed = null)
    {
        this.log = log;
        this.refreshSignal = refreshSignal;
        // A seed makes Latest available before the first read completes and becomes the previous
        // snapshot for that first comparison.
        latest = seed;
    }

    /// <summary>The most recent read. Volatile: the refresh loop writes it from its own thread while
    /// other threads read it.</summary>
    public AutoSignInStatusSnapshot? Latest => latest;

    /// <summary>Reads and evaluates the current state once and returns the snapshot.</summary>
    public static AutoSignInStatusSnapshot ReadOnce(bool probeSecret = false)
    {
        // Times the read and the evaluation together; the result is stored as ReadMs, cast to int.
        var stopwatch = Stopwatch.StartNew();
        var facts = AutoSignInStatusReader.Read(probeSecret);
        var verdict = AutoSignInStatus.Evaluate(facts);

        return AutoSignInStatusSnapshot.From(facts, verdict, DateTimeOffset.UtcNow, (int)stopwatch.ElapsedMilliseconds);
    }

    public async Task RunLoopAsync(CancellationToken cancellation)
    {
        try
        {
            // A cancellation during this delay is caught by the outer handler, so the loop ends
            // quietly.
            await Task.Delay(StartDelay, cancellation);

            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await ReadAndReportAsync(cancellation);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Without a log, the error is swallowed, and the next read still happens after
                    // the interval.
                    if (log is not null)
                    {
                        await log.AppendAsync("AutoSignInStatus", "stage=loop outcome=error", ex);
                    }
                }

                // The interval is counted from the end of each attempt, so the period is 30
                // minutes plus the time the read and send take.
                await Task.Delay(ReadInterval, cancellation);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
    }

    /// <summary>
    /// Reads and evaluates the state, keeps it as <see cref="Latest"/>, and posts it to telemetry only when
    /// its signature changed or once per 24 hours.
    /// </summary>
    public async Task ReadAndReportAsync(CancellationToken cancellation)
    {
        // If the token is cancelled while this waits, it throws before the try block is entered,
        // so Release runs only for a gate that was actually acquired.
        await readGate.WaitAsync(cancellation);

        try
        {
            await ReadAndReportCoreAsync(cancellation);
        }
        finally
        {
            readGate.Release();
        }
    }

    private async Task ReadAndReportCoreAsync(CancellationToken cancellation)
    {
        // The read is synchronous and runs on the thread pool. The token only stops it from
        // starting if cancellation has already been requested.
        var snapshot = await Task.Run(() => ReadOnce(), cancellation);
        // The previous snapshot is taken before it is replaced, so the refresh check can compare
        // against the last read rather than the last send.
        var previous = latest;
        latest = snapshot;

        var signature = snapshot.Signature();
        var now = DateTimeOffset.UtcNow;
        // This compares against the last sent or refused signature, so a change stays true until a
        // send of that signature is Sent or Refused.
        var changed = signature != reportedSignature;

        // The first read of each run, and every change since the previous read, requests a refresh.
        var firstInRun = !readOnceThisRun;
        readOnceThisRun = true;
        // For example, a read whose verdict is the same as the previous read's, after the first
        // read, raises no signal even when nothing has been sent yet.
        if (refreshSignal is not null && (firstInRun || previous is null || signature != previous.Signature()))
        {
            refreshSignal.Request();
        }

        if (log is not null)
        {
            await log.AppendAsync(
                "AutoSignInStatus",
                "stage=read verdict=" + snapshot.Verdict +
                " account=" + snapshot.Account + " kind=" + snapshot.AccountKind +
                " sleepOnMains=" + snapshot.SleepOnMains +
                " guardAgeMin=" + (snapshot.GuardHeartbeatAgeMinutes?.ToString(CultureInfo.InvariantCulture) ?? "none") +
                " readMs=" + snapshot.ReadMs +
                (changed ? " changed=true" : string.Empty) +
                (snapshot.Reasons!.Length > 0 ? " why=" + string.Join("; ", snapshot.Reasons) : string.Empty) +
                (snapshot.Error is null ? string.Empty : " error=" + snapshot.Error));
        }

        // An unchanged signature last reported 3 hours ago returns here. The same signature 25
        // hours later is posted again.
        if (!changed && now - reportedUtc < StatusRefresh)
        {
            return;
        }

        // The identity fields are added after the snapshot's properties, so they overwrite any
        // keys with the same names.
        var properties = snapshot.ToTelemetryProperties();
        properties["machineName"] = machineName;
        properties["hostName"] = hostName ?? string.Empty;
        properties["agentUser"] = agentUser;
        properties["agentVersion"] = agentVersion;
        properties["osBuild"] = Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);

        var outcome = await AgentTelemetryChannel.PostEventAsync(
            EventName,
            properties,
            machineName,
            agentVersion,
            now,
            cancellation);

        if (outcome == AgentTelemetryChannel.Outcome.Sent)
        {
            // Only a Sent or Refused outcome moves the baseline that the change and 24-hour checks
            // use.
            reportedSignature = signature;
            reportedUtc = now;
        }
        else if (outcome == AgentTelemetryChannel.Outcome.Refused)
        {
            // Record the refused attempt so an identical retry waits for a change or the daily refresh.
            // Other failures are retried on the next tick.
            reportedSignature = signature;
            reportedUtc = now;

            if (log is not null)
            {
                await log.AppendAsync("AutoSignInStatus", "stage=send outcome=refused");
            }
        }
        else if (log is not null)
        {
            // Any other outcome leaves the baseline as it was, so the next tick finds the snapshot
            // still changed or still overdue and tries again.
            await log.AppendAsync("AutoSignInStatus", "stage=send outcome=retry-later");
        }
    }
}
