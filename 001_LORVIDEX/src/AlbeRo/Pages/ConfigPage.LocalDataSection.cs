using System.Globalization;

namespace AlbeRo
{
    /// <summary>The local data folder row's two lines.</summary>
    public sealed partial class ConfigPage
    {
        /// <summary>What was found of the OCT layer data: starts with "Found" while files still wait on the system drive.</summary>
        private static string BuildLocalDataFolderLine(string chosen, long backlog, long planned)
        {
            long waiting = System.Math.Max(backlog, planned);
            if (waiting > 0)
                return "Found " + waiting.ToString(CultureInfo.CurrentCulture) + " OCT layer data files on the system drive"
                    + (chosen.Length > 0 ? " still to move into " + chosen + "." : ".");
            return chosen.Length > 0
                ? "All OCT layer data is in " + chosen + "."
                : "OCT layer data stays on the system drive (no local data folder chosen).";
        }

        /// <summary>The folder chosen, and what is still to move there.</summary>
        private static string BuildLocalDataFolderStateLine(string chosen, long backlog)
        {
            if (chosen.Length == 0)
                return backlog > 0
                    ? "No local data folder; " + backlog.ToString(CultureInfo.CurrentCulture) + " files were waiting to move."
                    : "No local data folder chosen.";
            return "Local data folder: " + chosen
                + (backlog > 0 ? " (" + backlog.ToString(CultureInfo.CurrentCulture) + " files still to move)" : string.Empty) + ".";
        }
    }
}
