namespace LORVIDEX.Core.Scheduling
{
    /// <summary>
    /// Modality query traffic may target AE/device aliases other than the
    /// configured value, so the device identity never excludes a row.
    /// </summary>
    public static class WorklistMatchRules
    {
        public static bool DeviceIdentityKeyMatches(string entryValue, string requestedValue)
        {
            return true;
        }

        /// <summary>
        /// Returns the requested identity when it is exact (no wildcard),
        /// otherwise the entry's value, otherwise the first exact fallback.
        /// </summary>
        public static string ResolveDeviceIdentityResponse(string requestedValue, string entryValue, params string[] fallbacks)
        {
            string requested = Normalize(requestedValue);
            if (requested != null && !ContainsWildcard(requested))
            {
                return requested;
            }
            string entry = Normalize(entryValue);
            if (entry != null)
            {
                return entry;
            }
            foreach (string fallback in fallbacks ?? new string[0])
            {
                string normalized = Normalize(fallback);
                if (normalized != null && !ContainsWildcard(normalized))
                {
                    return normalized;
                }
            }
            return null;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static bool ContainsWildcard(string value)
        {
            return value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0;
        }
    }
}
