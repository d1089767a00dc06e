/*
 * Maps a free-text discovery setting to one of three modes, then combines that mode with whether
 * the folder can be read directly to decide which sources a scan pass reads. Resolve normalizes
 * the setting first and builds a new decision object on each call. Only the folder and both modes
 * consult the readability flag. The decision also carries a listing label, and a flag that marks
 * when folder mode was switched to database rows.
 */
using System;

namespace LORVIDEX.Core.OptosLocal
{
    public static class OptosLocalDiscoveryModes
    {
        public const string Both = "both";
        public const string Database = "database";
        public const string Folder = "folder";

        /// <summary>
        /// Matching ignores case, and anything else, including null or empty, becomes both; for
        /// example "FOLDER" gives "folder" and "files" gives "both".
        /// </summary>
        public static string Normalize(string setting)
        {
            if (string.Equals(setting, Database, StringComparison.OrdinalIgnoreCase))
                return Database;
            if (string.Equals(setting, Folder, StringComparison.OrdinalIgnoreCase))
                return Folder;
            return Both;
        }
    }

    /// <summary>
    /// Setters are internal, so code outside this assembly can read a decision but not change it;
    /// Setting holds the normalized mode, not the raw input.
    /// </summary>
    public sealed class OptosLocalDiscoveryDecision
    {
        public string Setting { get; internal set; }
        public bool ReadDatabaseRows { get; internal set; }
        public bool ReadFolderDirectly { get; internal set; }
        public string ListingMode { get; internal set; }
        public bool FellBackToDatabase { get; internal set; }
    }

    /// <summary>
    /// Decides which observation sources a scan pass uses. <c>both</c> is the default: database
    /// rows always, plus the folder when it is directly readable. <c>folder</c> falls back to
    /// the database when the folder cannot be read directly.
    /// </summary>
    public static class OptosLocalDiscoveryPolicy
    {
        public static OptosLocalDiscoveryDecision Resolve(string setting, bool folderReadableDirectly)
        {
            string mode = OptosLocalDiscoveryModes.Normalize(setting);
            if (mode == OptosLocalDiscoveryModes.Database)
            {
                return new OptosLocalDiscoveryDecision
                {
                    Setting = mode,
                    ReadDatabaseRows = true,
                    ReadFolderDirectly = false,
                    ListingMode = "database",
                    FellBackToDatabase = false
                };
            }

            if (mode == OptosLocalDiscoveryModes.Folder)
            {
                // An unreadable folder switches the pass to database rows and sets
                // FellBackToDatabase, while Setting still reports folder.
                return folderReadableDirectly
                    ? new OptosLocalDiscoveryDecision
                    {
                        Setting = mode,
                        ReadDatabaseRows = false,
                        ReadFolderDirectly = true,
                        ListingMode = "io",
                        FellBackToDatabase = false
                    }
                    : new OptosLocalDiscoveryDecision
                    {
                        Setting = mode,
                        ReadDatabaseRows = true,
                        ReadFolderDirectly = false,
                        ListingMode = "database",
                        FellBackToDatabase = true
                    };
            }

            // Database rows are always read here; for example a readable folder gives ListingMode
            // "database+io" with both sources, and an unreadable one gives just "database".
            return new OptosLocalDiscoveryDecision
            {
                Setting = OptosLocalDiscoveryModes.Both,
                ReadDatabaseRows = true,
                ReadFolderDirectly = folderReadableDirectly,
                ListingMode = folderReadableDirectly
                    ? "database+io"
                    : "database",
                FellBackToDatabase = false
            };
        }
    }
}
