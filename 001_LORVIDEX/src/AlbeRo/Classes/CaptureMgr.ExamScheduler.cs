using System;

namespace AlbeRo.Classes
{
    /// <summary>The exam scheduler's own folder, whose older exam XML versions the inbox listing skips.</summary>
    public static partial class CaptureMgr
    {
        /// <summary>Path of the exam scheduler's folder; empty until one is configured.</summary>
        private static string mExamSchedulerCoalesceFolder = string.Empty;

        /// <summary>True when both paths name the same folder (case and trailing separators aside).</summary>
        private static bool PathsEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            return string.Equals(first.Trim().TrimEnd('\\', '/'), second.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
