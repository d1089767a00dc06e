using System;
using System.IO;

namespace LORVIDEX.Core
{
    /// <summary>Says in one sentence why a folder location could not be opened, by what went wrong.</summary>
    public static class LocationWriteDiagnostics
    {
        /// <summary>The CIRRUS archive folder, as the sentences name it.</summary>
        public const string CirrusArchiveKind = "the CIRRUS archive folder";

        public static string UserSentenceFor(Exception failure, string path, string kind)
        {
            string where = string.IsNullOrWhiteSpace(path) ? "that path" : path.Trim();
            string what = string.IsNullOrWhiteSpace(kind) ? "the folder" : kind;
            Exception cause = failure is AggregateException && failure.InnerException != null ? failure.InnerException : failure;
            if (cause is UnauthorizedAccessException)
            {
                return "Windows does not let DradeZa open " + where + ". Choose " + what + " with the Choose button, so Windows asks for the sign-in once.";
            }
            if (cause is FileNotFoundException || cause is DirectoryNotFoundException)
            {
                return "There is no folder at " + where + ". Check the path, or choose " + what + " with the Choose button.";
            }
            if (cause is ArgumentException)
            {
                return where + " is not a folder path. Type the whole path of " + what + ", for example \\\\server\\share\\folder.";
            }
            if (cause is IOException || cause is TimeoutException)
            {
                return where + " did not answer. Check that the PC that holds " + what + " is on and connected, then try again.";
            }
            return "DradeZa cannot open " + where + " (" + (cause == null ? "unknown" : cause.GetType().Name) + "). Choose " + what + " with the Choose button instead.";
        }
    }
}
