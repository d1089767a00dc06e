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
            return dot > 0 && System.Guid.TryParseExact(scopeKey.Substring(dot + 1), "N", out location) ? location : (System.Guid?)null;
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
