namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>What each pause lets through: history always waits; an office not confirmed stops today's exams too.</summary>
    public static class EyeSuiteSendLock
    {
        /// <summary>True when the pause holds today's exams as well as history.</summary>
        public static bool PausesToday(EyeSuitePauseReason pause)
        {
            return pause == EyeSuitePauseReason.AnotherOffice || pause == EyeSuitePauseReason.NotConfirmed;
        }

        /// <summary>A person's Send now goes through every pause except the office ones.</summary>
        public static bool AllowsManualSend(EyeSuitePauseReason pause)
        {
            return !PausesToday(pause);
        }

        /// <summary>What sending the history again skips, trends named when they are on.</summary>
        public static string SkippedWords(bool trendsOn)
        {
            return trendsOn
                ? "printouts and trends already in DradeZa are skipped"
                : "printouts already in DradeZa are skipped";
        }

        /// <summary>The state scope of a tenant and office: "tenant.location" (the location as 32 hex digits).</summary>
        public static string ScopeKeyOf(int tenantId, System.Guid locationId)
        {
            return tenantId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + locationId.ToString("N");
        }

        /// <summary>The office (location) a scope key names; null when the key is not one.</summary>
        public static System.Guid? LocationOfScopeKey(string scopeKey)
        {
            if (string.IsNullOrEmpty(scopeKey)) return null;
            int dot = scopeKey.IndexOf('.');
            System.Guid location;
            return dot > 0 && System.Guid.TryParseExact(scopeKey.Substring(dot + 1), "N", out location) ? location : null;
        }

        /// <summary>
        /// True when the office the sign-in names (its location claim) is not the office the app has loaded. An empty
        /// or unreadable claim says nothing, so it never differs.
        /// </summary>
        public static bool SignInOfficeDiffers(string signInLocationClaim, string loadedLocationId)
        {
            System.Guid claimed, loaded;
            if (!System.Guid.TryParse((signInLocationClaim ?? string.Empty).Trim(), out claimed) || claimed == System.Guid.Empty)
                return false;
            return !System.Guid.TryParse((loadedLocationId ?? string.Empty).Trim(), out loaded) || loaded != claimed;
        }

        /// <summary>The sentence naming both offices when the sign-in's office is not the loaded one.</summary>
        public static string OfficeMismatchSentence(string signInOffice, string loadedOffice)
        {
            return "DradeZa is signed in to " + (signInOffice == null ? "another office" : "'" + signInOffice + "'")
                + " but has " + (loadedOffice == null ? "another office" : "'" + loadedOffice + "'")
                + " loaded (Options > Default Location). Nothing is sent until they are the same.";
        }

        /// <summary>True once the database sent under a binding (from any office).</summary>
        public static bool HasSentBefore(EyeSuiteSendBinding binding)
        {
            return binding != null && binding.Sent;
        }

        /// <summary>
        /// The pause for the database read now: another office's binding, no binding yet, another database behind
        /// these settings than the one linked, or a sent-list this scope found missing; otherwise none.
        /// </summary>
        public static EyeSuitePauseReason PauseFor(EyeSuiteSendBinding binding, string scopeKey, string linkedDatabaseId,
            string databaseId, string ledgerMissingLatch)
        {
            if (binding != null && !string.Equals(binding.ScopeKey, scopeKey, System.StringComparison.Ordinal))
                return EyeSuitePauseReason.AnotherOffice;
            if (binding == null)
                return EyeSuitePauseReason.NotConfirmed;
            if (!string.IsNullOrEmpty(linkedDatabaseId) && !string.IsNullOrEmpty(databaseId)
                && !string.Equals(linkedDatabaseId, databaseId, System.StringComparison.Ordinal))
                return EyeSuitePauseReason.DatabaseChanged;
            if (scopeKey != null && string.Equals(ledgerMissingLatch, scopeKey, System.StringComparison.Ordinal))
                return EyeSuitePauseReason.LedgerMissing;
            return EyeSuitePauseReason.None;
        }

        /// <summary>True when the plan ran under a sent-list found missing, which is then latched.</summary>
        public static bool ShouldLatchLedgerMissing(EyeSuiteTransferPlan plan)
        {
            return plan != null && plan.PauseReason == EyeSuitePauseReason.LedgerMissing;
        }

        /// <summary>The binding after a send from <paramref name="scopeKey"/>; null when it stays as it is.</summary>
        public static EyeSuiteSendBinding BindingAfterSend(EyeSuiteSendBinding current, string scopeKey)
        {
            if (string.IsNullOrEmpty(scopeKey)) return null;
            if (current != null && (current.Sent || !string.Equals(current.ScopeKey, scopeKey, System.StringComparison.Ordinal)))
                return null;
            return new EyeSuiteSendBinding(scopeKey, true);
        }

        /// <summary>The binding after a person confirmed Send from this office.</summary>
        public static EyeSuiteSendBinding BindingAfterConfirm(string scopeKey)
        {
            return new EyeSuiteSendBinding(scopeKey, false);
        }

        /// <summary>The pause line naming the office sent from and this one; null when nothing is paused.</summary>
        public static string PauseSentence(EyeSuitePauseReason reason, string sentFromOffice, string thisOffice, bool trendsOn)
        {
            string line = EyeSuiteCardText.PauseLine(reason, sentFromOffice, thisOffice);
            return line == null || reason != EyeSuitePauseReason.LedgerMissing ? line : line + " (" + SkippedWords(trendsOn) + ")";
        }

        /// <summary>The question Send from this office answers, with the database facts; null when nothing is paused.</summary>
        public static string ConfirmSendFromThisOfficeText(EyeSuitePauseReason reason, string sentFromOffice, string thisOffice,
            EyeSuiteConfirmFacts facts, bool trendsOn)
        {
            EyeSuiteConfirmPrompt prompt = EyeSuiteCardText.ConfirmPrompt(reason, sentFromOffice, thisOffice, facts,
                System.Globalization.CultureInfo.CurrentCulture, trendsOn);
            return prompt == null ? null : (prompt.Detail.Length == 0 ? prompt.Title : prompt.Title + " " + prompt.Detail);
        }

        /// <summary>What a connection is known by (host, port and database, in lower case), for the settings it keys.</summary>
        public static string ConnectionKeyOf(EyeSuiteConnectionSettings settings)
        {
            if (settings == null) return string.Empty;
            return (settings.Host + ":" + settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + settings.Database)
                .ToLowerInvariant();
        }
    }
}
