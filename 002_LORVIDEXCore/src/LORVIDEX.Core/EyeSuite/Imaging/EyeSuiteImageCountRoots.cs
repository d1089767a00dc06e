using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Die Wurzeln des Zählens: Hauptbildpfad je Zeile sowie die
    /// Bildwurzeln dieses Rechners.
    /// </summary>
    public static class EyeSuiteImageCountRoots
    {
        /// <summary>
        /// Es wird rekursiv gezählt, damit Unterordner mitkommen.
        /// </summary>
        public const bool Deep = true;

        /// <summary>
        /// Das Dateimuster aus allen Endungen der Standbilder.
        /// </summary>
        public static readonly string Pattern = string.Join(";", EyeSuiteImageGate.StillExtensions.Select(extension => "*." + extension));

        /// <summary>
        /// Die Hauptbildpfade der Zeilen, OrdinalIgnoreCase verdichtet, in
        /// Reihenfolge des ersten Auftretens — mehrere Mess-Momente teilen
        /// sich einen Ordner.
        /// </summary>
        public static IReadOnlyList<string> MainPathsOf(IEnumerable<EyeSuiteImageRecord> images)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var paths = new List<string>();
            foreach (var image in images ?? Enumerable.Empty<EyeSuiteImageRecord>())
            {
                if (image == null)
                    continue;

                var path = Normalize(image.MainPath);
                if (seen.Add(path))
                    paths.Add(path);
            }

            return new ReadOnlyCollection<string>(paths);
        }

        /// <summary>
        /// Je Ordner die Wurzeln des Zählens: der Ordner selbst, wenn er
        /// zählbar und ein UNC-Pfad oder ein Laufwerkspfad dieses Rechners
        /// ist, danach die Wurzel dieses Rechners und die Ausweichwurzel.
        /// Hat ein Ordner keine zählbare Wurzel, ist der Plan <b>null</b>.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<string>> Plan(IEnumerable<string> mainPaths, EyeSuiteImageRoots roots)
        {
            roots = roots ?? new EyeSuiteImageRoots();
            var thisPc = Countable(roots.ThisPcRoot) ? Normalize(roots.ThisPcRoot) : null;
            var alternate = Countable(roots.AlternateRoot) ? Normalize(roots.AlternateRoot) : null;

            var aufruf = new List<IReadOnlyList<string>>();
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mainPath in mainPaths ?? Enumerable.Empty<string>())
            {
                var ordner = Normalize(mainPath);
                if (!gesehen.Add(ordner))
                    continue;

                var roote = new List<string>();
                // Der Hauptpfad selbst nur als UNC-Pfad oder Laufwerk dieses Rechners
                if (Countable(ordner) &&
                    (EyeSuiteImagePath.IsUncPath(ordner) ||
                     EyeSuiteImagePath.IsThisPcDrivePath(ordner + "\\", roots)))
                    roote.Add(ordner);
                AddOnce(roote, thisPc);
                AddOnce(roote, alternate);
                if (roote.Count == 0)
                    return null;

                aufruf.Add(new ReadOnlyCollection<string>(roote));
            }

            return new ReadOnlyCollection<IReadOnlyList<string>>(aufruf);
        }

        /// <summary>
        /// Die Ordner aus dem Plan, dedupliziert — bei gleichem Pfad, anderer
        /// Groß/Kleinschreibung gewinnt der erste.
        /// </summary>
        public static IReadOnlyList<string> PathsOf(IReadOnlyList<IReadOnlyList<string>> plan)
        {
            var paths = new List<string>();
            foreach (var ordner in plan ?? new IReadOnlyList<string>[0])
            {
                foreach (var root in ordner ?? new string[0])
                    AddOnce(paths, root);
            }

            return new ReadOnlyCollection<string>(paths);
        }

        /// <summary>
        /// Die äußersten Ordner — jene, die in keinem anderen Ordner der
        /// Liste liegen: der Baum ist sonst doppelt gezählt.
        /// </summary>
        public static IReadOnlyList<string> Outermost(IEnumerable<string> paths)
        {
            var all = (paths ?? Enumerable.Empty<string>())
                .Where(path => !String.IsNullOrEmpty(path))
                .Select(Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new ReadOnlyCollection<string>(all
                .Where(path => !all.Any(other => !String.Equals(other, path, StringComparison.OrdinalIgnoreCase)
                    && path.StartsWith(other + "\\", StringComparison.OrdinalIgnoreCase)))
                .ToList());
        }

        public static string Normalize(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return String.Empty;

            var value = path.Trim().Replace('/', '\\');
            while (value.Length > 2 && value.EndsWith("\\", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 1);

            return value;
        }

        /// <summary>
        /// Zählbar ist ein UNC-Pfad von mindestens zwei Segmenten oder ein
        /// Laufwerkspfad unterhalb des Laufwerks selbst. Ein Pfad mit einem
        /// <c>..</c>-Segment ist nie zählbar.
        /// </summary>
        private static bool Countable(string path)
        {
            var value = Normalize(path);
            if (value.Length == 0)
                return false;

            if (value.Split('\\').Any(segment => segment == ".."))
                return false;

            if (EyeSuiteImagePath.IsUncPath(value))
                return value.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;

            return EyeSuiteImagePath.IsDrivePath(value + "\\") && value.Length > 2;
        }

        private static void AddOnce(List<string> list, string path)
        {
            if (!String.IsNullOrEmpty(path) && !list.Contains(path, StringComparer.OrdinalIgnoreCase))
                list.Add(path);
        }
    }
}
