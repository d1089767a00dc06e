using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>The Optos local connector's name and the health states its pieces publish, and which of them are failures.</summary>
    public static class OptosLocalHealthStates
    {
        /// <summary>The connector's name in telemetry and stage files.</summary>
        public const string ConnectorId = "optos-local";

        public const string Watching = "watching";
        /// <summary>A file or the database could not be read or copied; it is tried again.</summary>
        public const string Erroring = "copy failed";
        /// <summary>The chosen Optos folder or its database file is not there.</summary>
        public const string WatchingFileMissing = "path missing";
        public const string Unreadable = "database unreadable";
        public const string NotRecognized = "database version not recognized";

        private static readonly string[] Failures = { Erroring, WatchingFileMissing, Unreadable, NotRecognized };

        public static bool IsFailure(string state)
        {
            return state != null && Array.IndexOf(Failures, state) >= 0;
        }
    }
}
