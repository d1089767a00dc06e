namespace LORVIDEX.Core.Auth
{
    using System;

    /// <summary>
    /// Decides, from what the device remembered, whether a startup restores the session
    /// silently or waits for the user.
    /// </summary>
    /// <remarks>
    /// Pure, so the decision is unit-testable without a store, a vault, or a running app.
    /// </remarks>
    public static class StartupSignInPolicy
    {
        /// <summary>
        /// How long a startup restore keeps retrying while the store reports itself unavailable.
        /// </summary>
        public static readonly TimeSpan VaultUnavailableWait = TimeSpan.FromMinutes(5);

        /// <summary>Why a pending session recovery starts a sign-in.</summary>
        public const string SessionRecoveryTrigger = "LoginPage.SetupLogin.SessionRecovery";

        /// <summary>Why the auto-login preference starts a sign-in.</summary>
        public const string AutoLoginTrigger = "LoginPage.SetupLogin.AutoLogin";

        /// <summary>Why a remembered sign-in starts a sign-in.</summary>
        public const string StoredSessionTrigger = "LoginPage.SetupLogin.StoredSession";

        /// <summary>Why no sign-in starts: nothing was remembered to start one with.</summary>
        public const string NoStoredSessionReason = "no-stored-session";

        /// <summary>
        /// What a startup does once the store has answered: a pending session recovery first,
        /// then the auto-login preference, then the remembered sign-in.
        /// </summary>
        /// <param name="autoLogin">The "remember my account" preference.</param>
        /// <param name="pendingSessionRecovery">Whether a session recovery is pending.</param>
        /// <param name="hasLastUsername">The remembered email is present and non-blank.</param>
        /// <param name="storedSession">
        /// What the lookup found in the keyed store. An unreadable store is not proof the
        /// sign-in is gone, so it restores like a found one.
        /// </param>
        /// <returns>The action and a name for the path that decided on it.</returns>
        public static StartupSignInDecision Decide(
            bool autoLogin,
            bool pendingSessionRecovery,
            bool hasLastUsername,
            RefreshTokenReadStatus storedSession)
        {
            if (pendingSessionRecovery && hasLastUsername)
            {
                return Restore(SessionRecoveryTrigger);
            }

            if (autoLogin)
            {
                return Restore(AutoLoginTrigger);
            }

            if (hasLastUsername && (storedSession == RefreshTokenReadStatus.Found ||
                                    storedSession == RefreshTokenReadStatus.Unavailable))
            {
                return Restore(StoredSessionTrigger);
            }

            return new StartupSignInDecision(StartupSignInAction.WaitForUser, trigger: null, skipReason: NoStoredSessionReason);
        }

        /// <summary>
        /// Whether the store is still within its budget to come back.
        /// </summary>
        public static bool KeepWaitingForVault(DateTime? unavailableSinceUtc, DateTime nowUtc)
        {
            return !unavailableSinceUtc.HasValue || nowUtc - unavailableSinceUtc.Value < VaultUnavailableWait;
        }

        /// <summary>
        /// Whether to try again: always after any outcome other than an unavailable store, and
        /// after an unavailable store only within <see cref="VaultUnavailableWait"/>.
        /// </summary>
        public static bool KeepRetrying(bool lastOutcomeWasVaultUnavailable, DateTime? unavailableSinceUtc, DateTime nowUtc)
        {
            return !lastOutcomeWasVaultUnavailable || KeepWaitingForVault(unavailableSinceUtc, nowUtc);
        }

        /// <summary>
        /// Whether a sign-in that was cancelled may fall back to auto-login.
        /// </summary>
        /// <remarks>
        /// Only the preference captured before the cancelled attempt decides.
        /// </remarks>
        public static bool AutoLoginAfterInteractiveCancel(bool autoLoginBefore) => autoLoginBefore;

        private static StartupSignInDecision Restore(string trigger)
        {
            return new StartupSignInDecision(StartupSignInAction.SilentRestore, trigger, skipReason: null);
        }
    }
}
