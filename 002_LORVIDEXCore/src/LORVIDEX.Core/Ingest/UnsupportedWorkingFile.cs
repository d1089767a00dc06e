using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Working-file policy: a file whose extension matches no known device type is set aside with a
    /// visible marker. Afterwards it reads UNSUP_{original name}.err. When the marked name would
    /// overrun the path ceiling the form is "UNSUP_{kept stem}~{hash}{ext}.err", keeping the
    /// original extension.
    /// </summary>
    public static class UnsupportedWorkingFile
    {
        /// <summary>Leading marker of a set-aside name in the plain layout.</summary>
        public const string Prefix = "UNSUP_";

        /// <summary>Trailing marker of a set-aside name: a nonsense extension pointing at the reason.</summary>
        public const string Suffix = ".err";

        /// <summary>Subfolder an operator-selected set-aside file is nested into.</summary>
        public const string SubfolderName = "unsupported";

        /// <summary>
        /// Stays under the classic MAX_PATH ceiling.
        /// </summary>
        public const int MaxFullPathLength = 240;

        private const string HashOpen = "~";
        private const int MaxKeptExtensionLength = 16;
        private const int HashLength = 8; // FNV-1a 32 as hex

        /// <summary>Unconditional plain-layout name: the prefix lets the scan-start pass recognise earlier set-asides.</summary>
        public static string BuildPlainName(string fileName)
        {
            return Prefix + (fileName ?? string.Empty) + Suffix;
        }

        /// <summary>
        /// Folder-aware name: the plain form when the full path fits the ceiling, otherwise a
        /// shortened form that keeps the original extension. The correlation hash covers the whole
        /// original name, so two files sharing a long prefix still map to distinct set-asides.
        /// </summary>
        public static string BuildSetAsideName(string folderPath, string fileName)
        {
            string original = fileName ?? string.Empty;
            string plain = BuildPlainName(original);
            if (string.IsNullOrEmpty(folderPath))
            {
                return plain;
            }
            int budget = MaxFullPathLength - (folderPath.TrimEnd('\\', '/').Length + 1);
            if (plain.Length <= budget)
            {
                return plain;
            }
            string stem = original;
            string ext = string.Empty;
            int lastDot = original.LastIndexOf('.');
            if (lastDot > 0 && original.Length - lastDot <= MaxKeptExtensionLength)
            {
                stem = original.Substring(0, lastDot);
                ext = original.Substring(lastDot);
            }
            string hash = HashOpen + StableHash(original);
            int stemBudget = budget - Prefix.Length - hash.Length - ext.Length - Suffix.Length;
            string keptStem = stemBudget > 0 ? stem.Substring(0, Math.Min(stemBudget, stem.Length)).TrimEnd(' ', '.') : string.Empty;
            return Prefix + keptStem + hash + ext + Suffix;
        }

        /// <summary>True when the set-aside name elides the original name, so the visible card must say so.</summary>
        public static bool IsShortened(string setAsideName, string fileName)
        {
            return !string.Equals(setAsideName, BuildPlainName(fileName), StringComparison.Ordinal);
        }

        /// <summary>
        /// Dedup-gate key: every trailing " (n)" collision-rename suffix is stripped from the stem, the extension is kept.
        /// </summary>
        public static string GateKey(string fileName)
        {
            string original = fileName ?? string.Empty;
            string ext = string.Empty;
            string stem = original;
            int lastDot = original.LastIndexOf('.');
            if (lastDot > 0)
            {
                stem = original.Substring(0, lastDot);
                ext = original.Substring(lastDot);
            }
            for (string stripped = StripUniqueSuffix(stem); stripped != null; stripped = StripUniqueSuffix(stem))
            {
                stem = stripped;
            }
            return stem + ext;
        }

        /// <summary>Removes a trailing " (n)" collision rename along with its separating space; null when there is none.</summary>
        private static string StripUniqueSuffix(string baseName)
        {
            if (baseName.Length < 4 || baseName[baseName.Length - 1] != ')')
            {
                return null;
            }
            int open = baseName.LastIndexOf(" (", StringComparison.Ordinal);
            if (open <= 0 || open + 2 >= baseName.Length - 1)
            {
                return null;
            }
            for (int i = open + 2; i < baseName.Length - 1; i++)
            {
                if (baseName[i] < '0' || baseName[i] > '9')
                {
                    return null;
                }
            }
            return baseName.Substring(0, open);
        }

        private static string StableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char ch in value)
                {
                    hash = (hash ^ ch) * 16777619;
                }
                return hash.ToString("x" + HashLength, CultureInfo.InvariantCulture);
            }
        }
    }
}
