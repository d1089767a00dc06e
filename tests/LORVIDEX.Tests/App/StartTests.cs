using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Auth0.SDK;
using LORVIDEX.Core.Connectors;
using Xunit;
using static LORVIDEX.Core.Connectors.ConnectorWatchdogPolicy;

namespace LORVIDEX.Tests.App
{
    // What a signed-in session starts and keeps running. ClientRuntimeCoordinator's start, suspend stop and resume restart
    // each write the support log (App.DiagnosticLog finds its folder through ApplicationData) and its heartbeat ticks
    // services that read LocalSettings, so here the rules they rest on run: ConnectorWatchdog's suspend/resume pulses and
    // ConnectorWatchdogPolicy as ConnectorWatchdog.RunAsync asks it per connector; and the token expiry the session
    // refresh plans from (TokenValidator, as SessionRefreshCoordinator.Arm and AuthenticationService.EnsureFreshSessionAsync read it).
    public class StartTests
    {
        static readonly Type Watchdog = typeof(AlbeRo.App).Assembly.GetType("AlbeRo.Classes.ConnectorWatchdog", true);

        static object Pulse(string name) =>
            Watchdog.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        static long Ticks(TimeSpan t) => t.Ticks;

        static string Jwt(string payload) =>
            "eyJhbGciOiJSUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

        static string ExpiringIn(TimeSpan t) => Jwt("{\"exp\":" + DateTimeOffset.UtcNow.Add(t).ToUnixTimeSeconds() + "}");

        // Each tick the watchdog starts an enabled connector that is not running and leaves a disabled or healthy one alone;
        // from the app's suspend pulse until 45 s after its resume pulse it starts nothing (the resume path restarts them),
        // and a suspend with no resume reported for 10 minutes no longer holds it.
        [Fact]
        public void WatchdogStartsTheEnabledConnectorsAndHoldsThemAcrossASuspend()
        {
            long now = DateTime.UtcNow.Ticks;
            Assert.Equal(ConnectorWatchdogAction.Start, Decide(true, true, false, 0, now, 0, 0));
            Assert.Equal(ConnectorWatchdogAction.None, Decide(false, true, false, 0, now, 0, 0));
            Assert.Equal(ConnectorWatchdogAction.None, Decide(true, true, true, now - Ticks(TimeSpan.FromMinutes(1)), now, 0, 0));

            Pulse("NoteSuspending");
            var suspended = (ConnectorWatchdogLifecycle)Pulse("ReadLifecycle");
            Pulse("NoteResumed");
            var resumed = (ConnectorWatchdogLifecycle)Pulse("ReadLifecycle");
            long resumedAt = (long)Watchdog.GetField("sResumedAtTicks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal((ConnectorWatchdogLifecycle.HoldSuspended, false), (suspended, MayAct(suspended)));
            Assert.Equal((ConnectorWatchdogLifecycle.HoldAfterResume, false), (resumed, MayAct(resumed)));
            Assert.True(MayAct(Lifecycle(0, resumedAt, resumedAt + Ticks(ResumeGrace) + 1)));
            Assert.True(MayAct(Lifecycle(resumedAt, 0, resumedAt + Ticks(SuspendHoldLimit) + 1)));
        }

        // A running connector is restarted once its last activity is over 10 minutes old (none recorded: never); a start or
        // restart that did not heal is retried after 1, then 5, then every 15 minutes.
        [Theory]
        [InlineData(true, 11, 0, 0, ConnectorWatchdogAction.RestartStalled)]
        [InlineData(true, 9, 0, 0, ConnectorWatchdogAction.None)]
        [InlineData(true, -1, 0, 0, ConnectorWatchdogAction.None)]
        [InlineData(false, -1, 0.5, 0, ConnectorWatchdogAction.None)]
        [InlineData(false, -1, 1.1, 0, ConnectorWatchdogAction.Start)]
        [InlineData(false, -1, 4, 1, ConnectorWatchdogAction.None)]
        [InlineData(false, -1, 6, 1, ConnectorWatchdogAction.Start)]
        [InlineData(false, -1, 14, 3, ConnectorWatchdogAction.None)]
        [InlineData(false, -1, 16, 3, ConnectorWatchdogAction.Start)]
        public void StalledConnectorsRestartAndFailedStartsBackOff(bool running, int idleMinutes, double sinceAttemptMinutes, int failures, ConnectorWatchdogAction expected)
        {
            long now = DateTime.UtcNow.Ticks;
            long lastActivity = idleMinutes < 0 ? 0 : now - Ticks(TimeSpan.FromMinutes(idleMinutes));
            long lastAttempt = sinceAttemptMinutes == 0 ? 0 : now - Ticks(TimeSpan.FromMinutes(sinceAttemptMinutes));
            Assert.Equal(expected, Decide(true, true, running, lastActivity, now, lastAttempt, failures));
        }

        // The proactive refresh is planned from the access token's own expiry; before a request the session keeps a token
        // with more than the five-minute lead left (no refresh is attempted) and refreshes one inside it, before it expires.
        [Fact]
        public async Task SessionIsKeptUntilTheLeadBeforeItsTokenExpires()
        {
            var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            string fresh = Jwt("{\"sub\":\"auth0|x\",\"exp\":" + expires + "}"), near = ExpiringIn(TimeSpan.FromMinutes(4));

            Assert.True(TokenValidator.TryGetExpirationUtc(fresh, out var read));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime, read);
            string token = AlbeRo.App.aApiToken;
            try
            {
                AlbeRo.App.aApiToken = fresh;
                Assert.True(await AuthenticationService.EnsureFreshSessionAsync("StartTests"));
            }
            finally
            {
                AlbeRo.App.aApiToken = token;
            }
            Assert.True(TokenValidator.ExpiresWithin(near, TimeSpan.FromMinutes(5)));
            Assert.False(TokenValidator.HasExpired(near));
        }

        // An expired or missing token counts as expired and due; a token without an expiry is neither (the refresh is not
        // armed for it and the 401 path signs in again).
        [Theory]
        [InlineData("expired", true, true, true)]
        [InlineData("no-exp", false, false, false)]
        [InlineData("none", false, true, true)]
        public void ExpiredMissingOrUndatedTokens(string kind, bool dated, bool expired, bool due)
        {
            string token = kind == "expired" ? ExpiringIn(TimeSpan.FromMinutes(-1)) : kind == "no-exp" ? Jwt("{\"sub\":\"auth0|x\"}") : "";
            Assert.Equal((dated, expired, due),
                (TokenValidator.TryGetExpirationUtc(token, out _), TokenValidator.HasExpired(token), TokenValidator.ExpiresWithin(token, TimeSpan.FromMinutes(5))));
        }
    }
}
