using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// The health states and stage codes the CellChek connector publishes when its scope (folder,
    /// state, database) cannot be used, so every path names the same failure the same way.
    /// </summary>
    public static class CellChekConnectorScopeSafetyPolicy
    {
        public const string MissingRootHealthState = "folder missing";
        public const string MissingRootStage = "cellchek-folder-missing";
        public const string AccessDeniedHealthState = "access denied";
        public const string AccessDeniedStage = "cellchek-access-denied";
        public const string DatabaseUnreadableHealthState = "database unreadable";
        /// <summary>The connector's own saved state (ledger, handoff journal) could not be read for this scope.</summary>
        public const string StateLoadFailureHealthState = "copy failed";
        public const string StateLoadFailureStage = "cellchek-state-load-failed";

        /// <summary>"cellchek-database-unreadable", with the phase that failed when there is one.</summary>
        public static string DatabaseUnreadableStageFor(string phase)
        {
            string clean = new string((phase ?? string.Empty).Trim().ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : '-').Take(40).ToArray()).Trim('-');
            return clean.Length == 0 ? "cellchek-database-unreadable" : "cellchek-database-unreadable-" + clean;
        }
    }

    /// <summary>Small bounded helpers of the CellChek handoff path.</summary>
    public static class CellChekConnectorHandoffSafety
    {
        /// <summary>Explicit hand-overs one drain takes at most (the one asked for and those queued behind it).</summary>
        public const int MaxQueuedExplicitHandOvers = 32;

        /// <summary>Accepted picture paths remembered for the working-folder pass.</summary>
        public const int MaximumRememberedHandoffPicturePaths = 2000;

        /// <summary>Where the handoff reservation journal stood when a drain began.</summary>
        public enum ReservationJournalState
        {
            /// <summary>No journal was read yet.</summary>
            NotRead,
            /// <summary>The journal was read and every reservation in it was recovered.</summary>
            Complete,
            /// <summary>The journal could not be read or recovered whole; nothing may advance past it.</summary>
            Incomplete
        }

        /// <summary>The exception's type name, never its message (which may carry patient data or paths).</summary>
        public static string ExceptionTypeName(Exception ex)
        {
            return ex == null ? "(none)" : ex.GetType().Name;
        }

        /// <summary>The scoped state key as the intake records it: trimmed, at most 512 characters.</summary>
        public static string ToScopedStateIdentity(string scopedKey)
        {
            if (string.IsNullOrWhiteSpace(scopedKey)) return null;
            string key = scopedKey.Trim();
            return key.Length <= 512 ? key : key.Substring(0, 512);
        }

        /// <summary>Whether a normalized path names a CellChek picture (a .jpg file).</summary>
        public static bool IsPicturePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string extension = Path.GetExtension(path.Trim());
            return string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Moves at most max items from the front of source to the end of target (source keeps the rest).</summary>
        public static void BoundedAppend<T>(List<T> target, ICollection<T> source, int max)
        {
            if (target == null || source == null || max <= 0) return;
            List<T> taken = source.Take(max).ToList();
            foreach (T item in taken)
            {
                source.Remove(item);
                target.Add(item);
            }
        }

        /// <summary>Adds the item; when the collection already holds max items the oldest goes first.</summary>
        public static void BoundedAdd<T>(ICollection<T> target, T item, int max)
        {
            if (target == null || max <= 0) return;
            while (target.Count >= max)
            {
                IList<T> list = target as IList<T>;
                if (list != null) list.RemoveAt(0);
                else target.Remove(target.First());
            }
            target.Add(item);
        }
    }
}
