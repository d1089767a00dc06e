/*
 * Works out where a CellChek install keeps its database, data, image and overlay folders, and
 * whether EMR export is on, from the text of Path.dat and EC.dat. Parse starts from the defaults
 * and lets each Path.dat value replace its default only if that value passes its own check, so one
 * bad line leaves the others in effect. Values turns either file into trimmed, unquoted, non-empty
 * lines. The path properties combine Root, DataFolderName and DatabaseFileName each time they are
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// CellChek's view of its own disk layout. Path.dat's three lines are install
    /// root, data folder name and database file name, optionally double-quoted;
    /// without a usable Path.dat the defaults apply.
    /// </summary>
    public sealed class CellChekInstall
    {
        public const string DefaultRoot = @"C:\CELLCHEK";
        public const string PathFileName = "Path.dat";
        public const string EmrFileName = "EC.dat";
        public const string DefaultDataFolderName = "CCData_db1";
        public const string DefaultDatabaseFileName = "db1.mdb";

        public string Root { get; private set; }
        public string DataFolderName { get; private set; }
        public string DatabaseFileName { get; private set; }
        public bool EmrEnabled { get; private set; }
        public string EmrPatientFolder { get; private set; }
        public string EmrOutputFolder { get; private set; }

        /// <summary>
        /// Image and Overlay sit inside the data folder, which sits inside Root.
        /// </summary>
        public string DatabasePath => Path.Combine(Root, DatabaseFileName);
        public string DataFolderPath => Path.Combine(Root, DataFolderName);
        public string ImageFolderPath => Path.Combine(DataFolderPath, "Image");
        public string OverlayFolderPath => Path.Combine(DataFolderPath, "Overlay");

        /// <summary>
        /// Text is optional at both ends: a missing Path.dat is the default
        /// install; a missing EC.dat leaves EMR export off.
        /// </summary>
        public static CellChekInstall Parse(string installRoot, string pathDatText, string emrDatText)
        {
            // installRoot only sets the starting root; a usable first Path.dat value replaces it.
            CellChekInstall install = new CellChekInstall
            {
                Root = string.IsNullOrWhiteSpace(installRoot) ? DefaultRoot : TrimSlash(installRoot),
                DataFolderName = DefaultDataFolderName,
                DatabaseFileName = DefaultDatabaseFileName
            };
            IList<string> path = Values(pathDatText);
            // With fewer than three values every default stays. Values drops blank lines, so the
            // first three non-empty lines are the three values.
            if (path.Count >= 3)
            {
                if (IsSafeRooted(path[0])) install.Root = TrimSlash(path[0]);
                if (IsSafeName(TrimSlash(path[1]))) install.DataFolderName = TrimSlash(path[1]);
                // The database name must also end in .mdb, ignoring case, or the default stays.
                if (IsSafeName(path[2]) && path[2].EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                    install.DatabaseFileName = path[2];
            }
            IList<string> emr = Values(emrDatText);
            // Without three EC.dat values, EMR export stays off and both folders stay null. A
            // folder that is not rooted or has invalid path characters becomes null, even when
            // EmrEnabled is true.
            if (emr.Count >= 3)
            {
                // Only "1", or "True" in any letter case, turns export on.
                install.EmrEnabled = emr[0] == "1" || string.Equals(emr[0], "True", StringComparison.OrdinalIgnoreCase);
                install.EmrPatientFolder = IsSafeRooted(emr[1]) ? TrimSlash(emr[1]) : null;
                install.EmrOutputFolder = IsSafeRooted(emr[2]) ? TrimSlash(emr[2]) : null;
            }
            return install;
        }

        /// <summary>
        /// Splits on CRLF, LF or CR, trims each line, drops empty lines, and strips one pair of
        /// enclosing double quotes. Text inside the quotes is not trimmed again, and a line of just
        /// two quotes is added as an empty string.
        /// </summary>
        internal static IList<string> Values(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.Length >= 2 && line[0] == '"' && line[line.Length - 1] == '"')
                    line = line.Substring(1, line.Length - 2);
                result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Accepts a non-blank value with no invalid path characters that Path.IsPathRooted reports
        /// as rooted.
        /// </summary>
        private static bool IsSafeRooted(string value)
            => !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
               Path.IsPathRooted(value);

        /// <summary>
        /// Rejects blank values, invalid file-name characters and the names . and .., so the value
        /// stays a single name under Root.
        /// </summary>
        private static bool IsSafeName(string value)
            => !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               value != "." && value != "..";

        /// <summary>
        /// Trims spaces, then drops trailing slashes or backslashes while more than three
        /// characters remain, so C:\ stays whole but C:\CELLCHEK\ becomes C:\CELLCHEK.
        /// </summary>
        private static string TrimSlash(string value)
        {
            string result = value.Trim();
            while (result.Length > 3 && (result.EndsWith("\\", StringComparison.Ordinal) ||
                   result.EndsWith("/", StringComparison.Ordinal)))
                result = result.Substring(0, result.Length - 1);
            return result;
        }
    }
}
