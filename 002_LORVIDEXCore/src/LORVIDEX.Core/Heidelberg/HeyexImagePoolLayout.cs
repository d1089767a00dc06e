using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The on-disk shape of a HEYEX 2 ImagePool share.
    /// </summary>
    public static class HeyexImagePoolLayout
    {
        // "MC" followed by a positive decimal pool number.
        public const string PoolPrefix = "MC";

        // The extensions of the thumbnail and the scan file.
        public const string ThumbnailExtension = ".bmp";
        public const string DicomExtension = ".dcm";

        /// <summary>
        /// The bytes needed to see the "DICM" marker: the 128-byte preamble and the
        /// four marker characters.
        /// </summary>
        public const int DicomHeadLength = 132;

        /// <summary>
        /// How many candidate folders the reachability scan descends into per level.
        /// </summary>
        public const int ScanCheckFoldersPerLevel = 3;

        /// <summary>
        /// Parses a pool folder name: the prefix (case-insensitive) followed by a positive
        /// number of at most nine digits.
        /// </summary>
        public static bool TryParsePoolNumber(string folderName, out int number)
        {
            number = 0;

            if (string.IsNullOrEmpty(folderName) ||
                folderName.Length <= PoolPrefix.Length)
            {
                return false;
            }

            if (folderName.StartsWith(PoolPrefix, StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }

            return TryParseId(folderName.Substring(PoolPrefix.Length),
                out number);
        }

        public static bool IsPoolName(string folderName)
        {
            int unused;
            return TryParsePoolNumber(folderName, out unused);
        }

        /// <summary>
        /// One of the id folders a pool contains (patient/study/image): at most nine
        /// digits and positive.
        /// </summary>
        public static bool TryParseId(string folderName, out int id)
        {
            id = 0;

            if (string.IsNullOrEmpty(folderName) || folderName.Length > 9)
            {
                return false;
            }

            foreach (char c in folderName)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return int.TryParse(folderName, NumberStyles.None,
                CultureInfo.InvariantCulture, out id) && id > 0;
        }

        public static bool IsIdName(string folderName)
        {
            int unused;
            return TryParseId(folderName, out unused);
        }

        public static bool LooksLikeImagePool(IEnumerable<string> childFolderNames)
        {
            if (childFolderNames == null)
            {
                return false;
            }

            foreach (string name in childFolderNames)
            {
                if (IsPoolName(name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The pool with the highest number. Never "alphabetically last": "MC20" sorts
        /// after "MC100" ordinally while being the older.
        /// </summary>
        public static string ActivePool(IEnumerable<string> childFolderNames)
        {
            string best = null;
            int bestNumber = 0;

            if (childFolderNames == null)
            {
                return null;
            }

            foreach (string name in childFolderNames)
            {
                int number;
                if (TryParsePoolNumber(name, out number) == false)
                {
                    continue;
                }

                if (best == null || number > bestNumber)
                {
                    best = name;
                    bestNumber = number;
                }
            }

            return best;
        }

        /// <summary>
        /// Every pool name, highest number first.
        /// </summary>
        public static List<string> PoolsNewestFirst(IEnumerable<string> childFolderNames)
        {
            var numbered = new List<KeyValuePair<int, string>>();

            if (childFolderNames != null)
            {
                foreach (string name in childFolderNames)
                {
                    int number;
                    if (TryParsePoolNumber(name, out number))
                    {
                        numbered.Add(new KeyValuePair<int, string>(number, name));
                    }
                }
            }

            numbered.Sort(delegate (KeyValuePair<int, string> a, KeyValuePair<int, string> b)
            {
                return b.Key.CompareTo(a.Key);
            });

            var names = new List<string>(numbered.Count);
            foreach (KeyValuePair<int, string> item in numbered)
            {
                names.Add(item.Value);
            }

            return names;
        }

        /// <summary>
        /// The relative image folder, backslash-joined: "pool\patient\study\image".
        /// </summary>
        public static string ImageFolderName(string pool, int patientFolderId,
            int studyFolderId, int imageFolderId)
        {
            return pool + "\\" + patientFolderId.ToString(CultureInfo.InvariantCulture) +
                "\\" + studyFolderId.ToString(CultureInfo.InvariantCulture) + "\\" +
                imageFolderId.ToString(CultureInfo.InvariantCulture);
        }

        public static string StudyFolderName(string pool, int patientFolderId,
            int studyFolderId)
        {
            return pool + "\\" + patientFolderId.ToString(CultureInfo.InvariantCulture) +
                "\\" + studyFolderId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TrySplitImageFolderName(string folderName,
            out string pool, out int patientFolderId, out int studyFolderId,
            out int imageFolderId)
        {
            pool = null;
            patientFolderId = studyFolderId = imageFolderId = 0;

            if (string.IsNullOrEmpty(folderName))
            {
                return false;
            }

            // Backslash and forward slash both separate. The piece count stops a string with
            // more columns being taken for an image folder.
            string[] pieces = folderName.Split(new[] { '\\', '/' }, StringSplitOptions.None);
            if (pieces.Length != 4) { return false; }

            if (!IsPoolName(pieces[0])) { return false; }

            if (!TryParseId(pieces[1], out patientFolderId)) { return false; }
            if (!TryParseId(pieces[2], out studyFolderId)) { return false; }
            if (!TryParseId(pieces[3], out imageFolderId)) { return false; }

            pool = pieces[0];
            return true;
        }

        /// <summary>
        /// The ordinally first name with the DICOM extension (case-insensitive), or null.
        /// </summary>
        public static string PickDicomFileName(IEnumerable<string> fileNames)
        {
            string best = null;

            if (fileNames == null)
            {
                return null;
            }

            foreach (string name in fileNames)
            {
                if (name == null || !name.EndsWith(DicomExtension,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (best == null || string.CompareOrdinal(name, best) < 0)
                {
                    best = name;
                }
            }

            return best;
        }

        /// <summary>
        /// What the file says for itself (the DICM marker after the preamble, not its
        /// extension).
        /// </summary>
        public static bool LooksLikeDicomFile(byte[] head)
        {
            return head != null && head.Length >= DicomHeadLength &&
                head[128] == (byte)'D' && head[129] == (byte)'I' &&
                head[130] == (byte)'C' && head[131] == (byte)'M';
        }

        #region User-facing sentences

        /// <summary>
        /// The note for a folder that has pool folders but in which no scan file could be
        /// read, naming the pools that were looked in.
        /// </summary>
        public static string NoScanReadableSentence(IEnumerable<string> poolsLooked)
        {
            var looked = new List<string>();
            if (poolsLooked != null)
            {
                foreach (string p in poolsLooked)
                { if (!string.IsNullOrEmpty(p)) { looked.Add(p); } }
            }

            string tried = looked.Count == 0
                ? "its pools"
                : string.Join(", ", looked);

            return "That folder has MC folders but no scan file could be read inside "
                + tried + " (checked before saving). Is HEYEX writing scans there yet? Choose the HEYEX server's ImagePool share (the one HEYEX's own services write to).";
        }

        /// <summary>
        /// The note when a scan file turns out not to be DICOM: the folder is not a HEYEX 2
        /// ImagePool.
        /// </summary>
        public static string NotDicomSentence(string relativePath)
        {
            return "The scan file " + (relativePath ?? string.Empty)
                + " is not a DICOM file (checked before saving), so this is not a HEYEX 2"
                + " ImagePool. Choose the ImagePool share of the HEYEX server.";
        }

        /// <summary>
        /// The result's first line - names the folder, the pool count with its
        /// pluralisation and the pool a scan file was read in.
        /// </summary>
        public static string CheckedSentence(string folderPath,
            int poolCount, string poolReadIn)
        {
            return "Checked: " + folderPath + " opens, "
                + poolCount.ToString(CultureInfo.CurrentCulture)
                + (poolCount == 1 ? " pool" : " pools")
                + ", a scan file read in " + poolReadIn + ".";
        }

        #endregion

        /// <summary>
        /// Entries found at the top of an ImagePool share.
        /// </summary>
        public static readonly string[] RootMarkerNames =
        {
            "Imagepooluser.txt",
            "web.config",
            "HEYEX_Uninstall.exe",
        };

        /// <summary>
        /// The share's subfolders that are not pool folders.
        /// </summary>
        public static readonly string[] NonPoolFolderNames =
        {
            "Plugins",
            "UVOBackup",
        };
    }
}
