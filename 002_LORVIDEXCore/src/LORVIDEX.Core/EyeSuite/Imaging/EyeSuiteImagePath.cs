using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Where a photo's file may be: the folders EyeSuite recorded for it (its main and its sub
    /// path), then the roots configured on this PC. A drive path of another PC is never opened.
    /// </summary>
    public static class EyeSuiteImagePath
    {
        /// <summary>The photo's file name with its extension; null when EyeSuite recorded none or it is not a plain name.</summary>
        public static string FileName(EyeSuiteImageRecord image)
        {
            string name = image == null ? string.Empty : (image.ImageName ?? string.Empty).Trim();
            if (name.Length == 0 || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || name == "." || name == "..")
                return null;
            string extension = (image.Extension ?? string.Empty).Trim().TrimStart('.');
            return extension.Length == 0 || name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)
                ? name
                : name + "." + extension;
        }

        /// <summary>A path that starts with a drive letter, a colon and a separator.</summary>
        public static bool IsDrivePath(string path)
        {
            string text = (path ?? string.Empty).Trim();
            return text.Length >= 3 && char.IsLetter(text[0]) && text[0] < 128 && text[1] == ':'
                   && (text[2] == '\\' || text[2] == '/');
        }

        /// <summary>A path that starts with two separators and a server name.</summary>
        public static bool IsUncPath(string path)
        {
            string text = (path ?? string.Empty).Trim();
            return text.Length > 2 && (text[0] == '\\' || text[0] == '/') && (text[1] == '\\' || text[1] == '/')
                   && text[2] != '\\' && text[2] != '/';
        }

        /// <summary>A drive path that is this PC's own: every drive path when photos are saved on this PC, otherwise one under this PC's root.</summary>
        public static bool IsThisPcDrivePath(string path, EyeSuiteImageRoots roots)
        {
            if (!IsDrivePath(path) || roots == null)
                return false;
            return roots.SavesOnThisPc || (IsDrivePath(roots.ThisPcRoot) && IsUnder(path, roots.ThisPcRoot));
        }

        /// <summary>The mount a path lies on: <c>\\server\share</c> or <c>C:\</c>; null for anything else.</summary>
        public static string RootOf(string path)
        {
            string text = (path ?? string.Empty).Trim().Replace('/', '\\');
            if (IsDrivePath(text))
                return char.ToUpperInvariant(text[0]) + ":\\";
            if (!IsUncPath(text))
                return null;
            string[] parts = text.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 2 ? null : "\\\\" + parts[0] + "\\" + parts[1];
        }

        /// <summary>Every place the photo's file may be, in the order they are tried.</summary>
        public static IReadOnlyList<EyeSuiteImageCandidate> Candidates(EyeSuiteImageRecord image, EyeSuiteImageRoots roots,
                                                                      bool includeSkipped)
        {
            var candidates = new List<EyeSuiteImageCandidate>();
            string name = FileName(image);
            if (name == null)
                return candidates;
            roots = roots ?? new EyeSuiteImageRoots();
            AddRecorded(candidates, image.MainPath, name, roots, EyeSuiteImageCandidateKind.MainFromRecordedRoot,
                        EyeSuiteImageCandidateKind.UncAbsoluteMain);
            AddRecorded(candidates, image.SubPath, name, roots, EyeSuiteImageCandidateKind.SubFromRecordedRoot,
                        EyeSuiteImageCandidateKind.UncAbsoluteSub);
            foreach (string root in new[] { roots.ThisPcRoot, roots.AlternateRoot, roots.UncRoot })
            {
                if (IsDrivePath(root) || IsUncPath(root))
                    Add(candidates, EyeSuiteImageCandidateKind.MainFromConfiguredRoot, Join(root, name), null);
            }
            return includeSkipped ? candidates : candidates.Where(candidate => !candidate.IsSkipped).ToList();
        }

        /// <summary>The first candidate the probe finds, and why each one before it missed.</summary>
        public static EyeSuiteImageResolution Resolve(EyeSuiteImageRecord image, EyeSuiteImageRoots roots,
                                                      IEyeSuiteFileProbe probe)
        {
            probe = probe ?? EyeSuiteSystemFileProbe.Instance;
            var misses = new List<EyeSuiteImageMiss>();
            foreach (EyeSuiteImageCandidate candidate in Candidates(image, roots, true))
            {
                if (candidate.IsSkipped)
                {
                    misses.Add(new EyeSuiteImageMiss(candidate.Kind, candidate.Path, EyeSuiteFileState.Skipped, candidate.SkipReason));
                    continue;
                }
                EyeSuiteFileProbeResult result = probe.ProbeFile(candidate.Path);
                if (result.State == EyeSuiteFileState.Found)
                    return new EyeSuiteImageResolution(candidate, result.Length, misses);
                // The folder is there and the file is not.
                EyeSuiteFileState state = result.State == EyeSuiteFileState.Missing ? EyeSuiteFileState.FileMissing : result.State;
                misses.Add(new EyeSuiteImageMiss(candidate.Kind, candidate.Path, state, state.ToString(), result.Detail));
            }
            return new EyeSuiteImageResolution(null, null, misses);
        }

        /// <summary>
        /// The same search, passing over the paths in <paramref name="notThisPhoto"/> (files already found not to
        /// be this photo); each of those is a skipped miss.
        /// </summary>
        public static EyeSuiteImageResolution Resolve(EyeSuiteImageRecord image, EyeSuiteImageRoots roots,
                                                      IEyeSuiteFileProbe probe, ICollection<string> notThisPhoto)
        {
            if (notThisPhoto == null || notThisPhoto.Count == 0)
                return Resolve(image, roots, probe);
            return Resolve(image, roots, new ExcludingProbe(probe ?? EyeSuiteSystemFileProbe.Instance, notThisPhoto));
        }

        sealed class ExcludingProbe : IEyeSuiteFileProbe
        {
            readonly IEyeSuiteFileProbe mInner;
            readonly ICollection<string> mExcluded;

            internal ExcludingProbe(IEyeSuiteFileProbe inner, ICollection<string> excluded)
            {
                mInner = inner;
                mExcluded = excluded;
            }

            public EyeSuiteFileProbeResult ProbeFile(string path)
            {
                return mExcluded.Contains(path)
                    ? new EyeSuiteFileProbeResult(EyeSuiteFileState.Skipped, null, "not this photo")
                    : mInner.ProbeFile(path);
            }

            public bool DirectoryExists(string path)
            {
                return mInner.DirectoryExists(path);
            }
        }

        static void AddRecorded(List<EyeSuiteImageCandidate> candidates, string folder, string name, EyeSuiteImageRoots roots,
                                EyeSuiteImageCandidateKind recorded, EyeSuiteImageCandidateKind mapped)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return;
            string path = Join(folder, name);
            string share;
            if (IsUncPath(folder) || IsThisPcDrivePath(folder, roots))
                Add(candidates, recorded, path, null);
            else if (!IsDrivePath(folder))
                Add(candidates, recorded, path, "not a full path");
            else if (roots.DriveMap != null && roots.DriveMap.TryGetValue(char.ToUpperInvariant(folder.Trim()[0]), out share)
                     && IsUncPath(share))
                Add(candidates, mapped, Join(share, folder.Trim().Substring(3) + "\\" + name), null);
            else
                Add(candidates, recorded, path, "a drive path of the PC that saved the photo");
        }

        static void Add(List<EyeSuiteImageCandidate> candidates, EyeSuiteImageCandidateKind kind, string path, string skipReason)
        {
            if (!candidates.Any(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase)))
                candidates.Add(new EyeSuiteImageCandidate(kind, path, skipReason));
        }

        static string Join(string folder, string name)
        {
            return folder.Trim().Replace('/', '\\').TrimEnd('\\') + "\\" + name.TrimStart('\\');
        }

        static bool IsUnder(string path, string root)
        {
            string folder = root.Trim().Replace('/', '\\').TrimEnd('\\') + "\\";
            return (path.Trim().Replace('/', '\\').TrimEnd('\\') + "\\").StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
