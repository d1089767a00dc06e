/*
 * Opens or reuses the read-only database client for a run and drips finished history reports to it
 * one at a time. EnsureClientAsync keeps one cached client, tagged with the run generation and
 * settings version it was opened for. It checks the shared retry backoff under mRetryLock before
 * connecting, and records and persists each failure or recovery. SendTodayAndDecidePollingAsync
 * asks EyeSuiteHistoryDrip for each step, checks the working lane and time budget, then hands one
 * item to TrySendAsync. Its finally block passes the pass's slowest send on for later budgeting.
 */
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Connects to the EyeSuite database. The client is created and opened
        /// off the UI thread: if the clinic's server is unreachable this waits up
        /// to <see cref="ConnectTimeout"/>.
        /// </summary>
        private async Task<LORVIDEX.Core.EyeSuite.MySqlWireClient> EnsureClientAsync(
            int generation, EyeSuiteConnectionSettings settings, CancellationToken ct)
        {
            // Read once, before connecting, so the stamp stored on success is the version this
            // attempt used. If settings change mid-connect, the next call sees a mismatch and
            // reconnects.
            var settingsVersion = Volatile.Read(ref mSettingsVersion);

            // Reuse the open connection while it is healthy and belongs to this
            // run and these settings.
            if (mClient != null && !mClient.IsBroken &&
                mClientGeneration == generation && mClientSettingsVersion == settingsVersion)
            {
                return mClient;
            }

            // From here until a successful connect, no stale, broken or foreign client stays
            // cached.
            DisposeClient();

            bool mayAttempt;
            bool requiresAttention;
            string attentionReason;
            // Snapshot the backoff state under the same lock that records failures and successes,
            // so the three values agree with each other.
            lock (mRetryLock)
            {
                mayAttempt = Retry.MayAttempt(DateTime.UtcNow);
                requiresAttention = Retry.RequiresAttention;
                attentionReason = Retry.AttentionReason;
            }

            // Backoff forbids a try: no socket is opened. A failure state is only raised when the
            // retry state asks for attention, but the pass is marked failed in every case.
            if (!mayAttempt)
            {
                NoteNotConnected(generation);
                if (requiresAttention)
                {
                    await SetFailureAsync(ConnectionStoppedState,
                        "eyesuite-connect-stopped", SafeText(attentionReason, 400)).ConfigureAwait(false);
                }

                Interlocked.Exchange(ref mPassFailed, 1);
                return null;
            }

            string password;
            // A missing stored credential leaves the password null, and the options are built
            // without one.
            if (!EyeSuiteCredentials.TryGet(settings.User, out password))
            {
                password = null;
            }

            var options = settings.ToOptions(password, ConnectTimeout, SocketReadTimeout, QueryTimeout);
            // Drops this method's reference to the password once the options have been built.
            password = null;
            LORVIDEX.Core.EyeSuite.MySqlWireClient client;
            try
            {
                // Connect + authenticate off the UI thread.
                client = await Task.Run(() => LORVIDEX.Core.EyeSuite.MySqlWireClient.Connect(options), ct)
                                         .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct propagates. Any other
                // OperationCanceledException, such as one from a timeout, falls through to the
                // failure handling below.
                throw;
            }
            catch (Exception ex)
            {
                NoteNotConnected(generation);
                int consecutiveFailures;
                lock (mRetryLock)
                {
                    // Recording, reading the count and persisting happen in one lock, so the
                    // logged failuresInARow matches what was saved.
                    Retry.RecordFailure(ex, DateTime.UtcNow);
                    consecutiveFailures = Retry.ConsecutiveFailures;
                    PersistRetryStateLocked();
                }

                EyeSuiteConnectionProblem problem = EyeSuiteConnectionAdvice.Classify(ex, true);

                // Numbers use the invariant culture so the diagnostic text reads the same on any
                // locale. nextTryInMin is the backoff delay for the current failure count.
                await SetFailureAsync(
                    EyeSuiteConnectionAdvice.StateOf(problem),
                    "eyesuite-connect-failed",
                    "problem=" + problem.ToString() +
                    " server=" + settings.Describe() +
                    " version=" + (LORVIDEX.Core.EyeSuite.MySqlWireClient.FailureServerVersion(ex) ?? "?") +
                    " failuresInARow=" + consecutiveFailures.ToString(CultureInfo.InvariantCulture) +
                    " nextTryInMin=" + LORVIDEX.Core.EyeSuite.MySqlConnectBackoff.DelayAfter(consecutiveFailures).TotalMinutes
                        .ToString(CultureInfo.InvariantCulture) +
                    " exceptionType=" + ex.GetType().Name +
                    " message=" + SafeText(ex.Message, 300)).ConfigureAwait(false);

                return null;
            }

            // The run was stopped while connecting: drop the new connection.
            if (!IsRunActive(generation))
            {
                // The connection is being discarded anyway, so a failure to close it is ignored.
                try
                {
                    client.Dispose();
                }
                catch
                {
                }

                return null;
            }

            Volatile.Write(ref mNotConnected, 0);

            bool afterFailures;
            lock (mRetryLock)
            {
                afterFailures = Retry.ConsecutiveFailures > 0;
                // Reset and persist only when there is something to clear, avoiding a write on
                // every healthy reconnect.
                if (afterFailures || Retry.RequiresAttention)
                {
                    Retry.RecordSuccess();
                    PersistRetryStateLocked();
                }
            }

            // Cache the client with the generation and the settings version read at the start;
            // both must still match for the reuse check above.
            mClient = client;
            mClientGeneration = generation;
            mClientSettingsVersion = settingsVersion;
            // The server version is published under mStateLock rather than written bare.
            lock (mStateLock) { mServerVersion = client.ServerVersion; }

            await RecordThrottledStageAsync("eyesuite-connected",
                "Connected to EyeSuite's database (read-only). server=" + settings.Describe() +
                " version=" + (client.ServerVersion ?? "?") +
                " auth=" + (client.AuthenticationPlugin ?? "?") +
                " afterFailures=" + afterFailures.ToString()).ConfigureAwait(false);

            return client;
        }

        /// <summary>
        /// The history drip. Sends finished reports one at a time while the drip
        /// policy allows it, the working lane permits it and the slowest send
        /// still fits the pass budget. Returns false only when a send ends the
        /// pass; every other stop returns true.
        /// </summary>
        private async Task<bool> SendTodayAndDecidePollingAsync(
            EyeSuitePassContext pass, Stopwatch passClock, int attempts,
            IEnumerator<EyeSuiteTransferItem> history)
        {
            CancellationToken token = pass.Ct;
            bool historyLeft = true;
            // Marks the pass as dripping; the finally clears it on every exit, including
            // cancellation and exceptions.
            pass.InDrip = true;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // A stopped run or disabled auto-save ends the drip quietly, returning true.
                    if (!IsRunActive(pass.Generation) || !App.aAutoSave)
                    {
                        return true;
                    }

                    long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    long lastLiveTicks = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
                    int waitingCount = WaitingInSaveLane();
                    // A zero last-live stamp means no live handoff has been recorded, so the gap
                    // is treated as infinite. Otherwise it is a tick difference; for example, 10
                    // seconds is 100,000,000 ticks. AttemptsLeft shrinks as the local attempts
                    // counter grows with each send.
                    EyeSuiteDripDecision decision = EyeSuiteHistoryDrip.Next(new EyeSuiteDripInput
                    {
                        TodayBusy = false,
                        ManualWaiting = HasManualRequests,
                        HistoryLeft = historyLeft,
                        TicksSinceLastLive = lastLiveTicks == 0L
                            ? long.MaxValue
                            : nowTicks - lastLiveTicks,
                        WaitingInSaveLane = waitingCount,
                        Elapsed = passClock.Elapsed,
                        SlowestSend = SlowestForDrip(pass),
                        PollInterval = PollInterval,
                        AttemptsLeft = MaxAttemptsPerPass - attempts
                    });

                    if (decision.Step == EyeSuiteDripStep.Stop)
                    {
                        mLaps.AddStop(decision.Reason);
                        return true;
                    }

                    if (decision.Step == EyeSuiteDripStep.Wait)
                    {
                        // Wait re-asks the policy after PollEvery. The delay honours the token, so
                        // cancellation ends the loop with an exception.
                        await Task.Delay(EyeSuiteHistoryDrip.PollEvery, token).ConfigureAwait(false);
                        continue;
                    }

                    // Exhausted history is not returned here; the loop asks the policy again with
                    // HistoryLeft false.
                    if (!history.MoveNext())
                    {
                        historyLeft = false;
                        continue;
                    }

                    // Check the working lane before each send.
                    Stopwatch listingClock = Stopwatch.StartNew();
                    // The listing is timed, and its duration feeds both the lap statistics and the
                    // working-lane decision.
                    int otherWorking = await CountOtherRecentWorkingFilesAsync(token).ConfigureAwait(false);
                    listingClock.Stop();
                    mLaps.AddWorkingListing(listingClock.ElapsedMilliseconds);

                    EyeSuiteDripDecision working = EyeSuiteHistoryDrip.WorkingAllows(otherWorking, listingClock.Elapsed);
                    if (working.Step == EyeSuiteDripStep.Stop)
                    {
                        mLaps.AddStop(working.Reason);
                        // A working-lane stop also sets mDripOffUntil from sDripClock and the
                        // reason, keeping the drip off beyond this pass.
                        mDripOffUntil = EyeSuiteHistoryDrip.OffUntil(sDripClock.Elapsed, working.Reason);
                        return true;
                    }

                    // The listing await may have spanned a run stop, so the generation is checked
                    // again before sending.
                    if (!IsRunActive(pass.Generation))
                    {
                        return true;
                    }

                    // The budget is rechecked because the listing consumed pass time. It uses the
                    // slowest send seen so far, so a send that starts here should still finish
                    // within the poll interval.
                    if (!EyeSuiteHistoryDrip.HasTimeForSend(
                            passClock.Elapsed, SlowestForDrip(pass), EyeSuiteConnectorService.PollInterval))
                    {
                        mLaps.AddStop(EyeSuiteDripStopReason.NoTimeLeft);
                        return true;
                    }

                    // waitingCount was sampled before the listing, at the top of this iteration.
                    if (waitingCount == 0)
                    {
                        mLaps.AddLaneEmpty();
                    }

                    attempts += 1;
                    SendOutcome sendOutcome = await TrySendAsync(
                        history.Current, pass, EyeSuiteSendMode.None, false).ConfigureAwait(false);

                    // The poll timestamp moves after every send, whatever its outcome.
                    Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    // This is the only false return: the send outcome ended the whole pass.
                    if (EndsPass(sendOutcome))
                    {
                        return false;
                    }
                }
            }
            finally
            {
                pass.InDrip = false;
                // Only a pass that measured a send overwrites mLastDripPassSlowestSend. A pass
                // with no sends keeps the previous value.
                if (pass.SlowestSend > TimeSpan.Zero)
                {
                    mLastDripPassSlowestSend = pass.SlowestSend;
                }
            }
        }
    }
}
