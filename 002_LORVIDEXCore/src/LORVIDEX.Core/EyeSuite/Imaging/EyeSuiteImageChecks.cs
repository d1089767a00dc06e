using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// One status line: its text, whether it is a problem, and at most one link
    /// that applies a fix.
    /// </summary>
    public sealed class EyeSuiteImageStatusLine
    {
        /// <summary>
        /// Keeps the pair consistent: no fix, no link; no link text, no fix.
        /// </summary>
        public EyeSuiteImageStatusLine(string text, string linkText, EyeSuiteImageFix fix, bool isProblem)
        {
            Text = text ?? string.Empty;
            LinkText = (fix == EyeSuiteImageFix.None) ? null : linkText;
            Fix = LinkText == null ? EyeSuiteImageFix.None : fix;
            IsProblem = isProblem;
        }

        public string Text { get; }
        public string LinkText { get; }
        public EyeSuiteImageFix Fix { get; }
        public bool IsProblem { get; }
    }

    /// <summary>
    /// One pass of the folder check: when it ran, what it found, whether the Test
    /// button ran it, how many sampled files were found, and how their checksums
    /// compared. A pass from the lane's own state (<see cref="ByLane"/>) is not by
    /// test and counts nothing.
    /// </summary>
    public sealed class EyeSuiteImageFolderCheck
    {
        public EyeSuiteImageFolderCheck(EyeSuiteImageFolderState state, DateTime checkedAtLocal, bool byTest,
                                        int filesFound, int filesLooked, int checksumsMatch, int checksumsDiffer)
            : this(state, checkedAtLocal, byTest, filesFound, filesLooked, checksumsMatch, checksumsDiffer, 0, 0, null)
        {
        }

        public EyeSuiteImageFolderCheck(EyeSuiteImageFolderState state, DateTime checkedAtLocal, bool byTest,
                                        int filesFound, int filesLooked, int checksumsMatch, int checksumsDiffer,
                                        int foldersReachable, int foldersNotReachable, string firstNotReachable)
        {
            FoldersReachable = Math.Max(0, foldersReachable);
            FoldersNotReachable = Math.Max(0, foldersNotReachable);
            FirstNotReachable = string.IsNullOrWhiteSpace(firstNotReachable) ? null : firstNotReachable;
            State = state;
            CheckedAtLocal = checkedAtLocal;
            ByTest = byTest;
            FilesFound = Math.Max(0, filesFound);
            FilesLooked = Math.Max(0, filesLooked);
            ChecksumsMatch = Math.Max(0, checksumsMatch);
            ChecksumsDiffer = Math.Max(0, checksumsDiffer);
        }

        public EyeSuiteImageFolderState State { get; }
        public DateTime CheckedAtLocal { get; }
        public bool ByTest { get; }
        public int FilesFound { get; }
        public int FilesLooked { get; }
        public int ChecksumsMatch { get; }
        public int ChecksumsDiffer { get; }
        public int FoldersReachable { get; }
        public int FoldersNotReachable { get; }

        /// <summary>
        /// The first folder nothing could be found under, or null when there is none.
        /// </summary>
        public string FirstNotReachable { get; }

        /// <summary>
        /// The check from the lane's own state, with nothing counted.
        /// </summary>
        public static EyeSuiteImageFolderCheck ByLane(EyeSuiteImageFolderState state, DateTime nowLocal)
        {
            return new EyeSuiteImageFolderCheck(state, nowLocal, false, 0, 0, 0, 0);
        }

        /// <summary>
        /// From a test report: reachable when at least one folder holds a sampled
        /// file. A folder with sampled files none of which were found decides the
        /// state by itself.
        /// </summary>
        /// <param name="roots">The configured roots, used only to classify an
        /// unreachable one.</param>
        public static EyeSuiteImageFolderCheck FromReport(EyeSuiteImagingReport report, EyeSuiteImageRoots roots, DateTime nowLocal)
        {
            if (report == null || report.Roots == null)
                return new EyeSuiteImageFolderCheck(EyeSuiteImageFolderState.Unknown, nowLocal, true, 0, 0, 0, 0);

            var found = 0;
            var sampled = 0;
            var foldersReachable = 0;
            // Reachable = at least one file found; only that folder's answer counts
            // for it, so one folder's files can never clear another folder's.
            foreach (var root in report.Roots)
            {
                found += root.SampledFound;
                sampled += root.Sampled;
                if (root.SampledFound > 0)
                    foldersReachable++;
            }

            // A folder is not reachable when files were sampled under it, none of
            // them was there, and it still has unsent rows (or nobody counted them).
            var notReachable = new List<LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagingRootReport>();
            foreach (var root in report.Roots)
            {
                if (root.Sampled > 0 && root.SampledFound == 0 &&
                    (!root.UnsentRows.HasValue || root.UnsentRows.Value > 0))
                    notReachable.Add(root);
            }
            string firstNotReachable = null;
            foreach (var root in notReachable)
            {
                firstNotReachable = root.Root;
                break;
            }

            var state = notReachable.Count > 0
                ? EyeSuiteImageCardText.UnreachableStateFor(roots, firstNotReachable)
                : (foldersReachable > 0 ? EyeSuiteImageFolderState.Reachable
                   : EyeSuiteImageFolderState.Unknown);
            return new EyeSuiteImageFolderCheck(state, nowLocal, true, found, sampled,
                                                report.CrcMatch, report.CrcMismatch,
                                                foldersReachable, notReachable.Count, firstNotReachable);
        }

        /// <summary>
        /// Background worker and Test share one line: the newer check wins, the
        /// later one on a tie.
        /// </summary>
        public static EyeSuiteImageFolderCheck Newer(
            EyeSuiteImageFolderCheck a, EyeSuiteImageFolderCheck b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return b.CheckedAtLocal >= a.CheckedAtLocal ? b : a;
        }
    }

    /// <summary>
    /// Whether the first-sent prompt shows: remembered per key, and once seen it
    /// stays seen.
    /// </summary>
    public sealed class EyeSuiteImageFirstSent
    {
        public EyeSuiteImageFirstSent(string key, bool seen)
        {
            Key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
            Seen = seen;
        }

        public string Key { get; }
        public bool Seen { get; }

        /// <summary>Shows while there is a key not yet seen.</summary>
        public bool Shows { get { return Key != null && !Seen; } }

        /// <summary>A key already held stays; otherwise a new key starts, seen when it
        /// was already checked or the current one was seen.</summary>
        public static EyeSuiteImageFirstSent AfterHandOver(EyeSuiteImageFirstSent current, string key, bool alreadyChecked)
        {
            // One already waiting keeps its identity.
            if (current != null && current.Key != null) return current;
            return string.IsNullOrWhiteSpace(key)
                ? current
                : new EyeSuiteImageFirstSent(key, alreadyChecked || (current != null && current.Seen));
        }

        public EyeSuiteImageFirstSent GotIt()
        {
            return new EyeSuiteImageFirstSent(Key, true);
        }
    }
}
