using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// The shared Images folder EyeSuite saves photos in, read from the disk: its dated folders (one per day), the
    /// newest of them that holds photos, and the sentences the settings card says about it. Never writes.
    /// </summary>
    public static class EyeSuiteImageFolder
    {
        private static readonly string[] PhotoExtensions = { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" };
        private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd", "yyyy_MM_dd", "dd.MM.yyyy" };

        /// <summary>The day a dated folder's name stands for; null when the name is not a date.</summary>
        public static DateTime? DateOf(string name)
        {
            DateTime day;
            return DateTime.TryParseExact((name ?? string.Empty).Trim(), DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out day)
                ? day
                : null;
        }

        /// <summary>
        /// True when the chosen folder is itself one day's folder, or the device's own folder, rather than the folder
        /// the dated folders sit in.
        /// </summary>
        public static bool FolderIsNotDated(string folder, string deviceName)
        {
            string leaf = LeafOf(folder);
            return leaf.Length > 0 && (DateOf(leaf).HasValue
                || (!string.IsNullOrWhiteSpace(deviceName) && string.Equals(leaf, deviceName.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The dated folders directly in <paramref name="folder"/>, newest day first.</summary>
        public static IReadOnlyList<string> DatedFolders(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return new string[0];
            return Directory.EnumerateDirectories(folder)
                .Select(path => new { Path = path, Day = DateOf(LeafOf(path)) })
                .Where(entry => entry.Day.HasValue)
                .OrderByDescending(entry => entry.Day.Value)
                .Select(entry => entry.Path)
                .ToList();
        }

        /// <summary>The newest dated folder under <paramref name="folder"/> (or one folder below it) that holds a photo; null when none does.</summary>
        public static string MostRecentFolderContaining(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return null;
            IEnumerable<string> dated = DatedFolders(folder);
            if (!dated.Any())
                dated = Directory.EnumerateDirectories(folder).SelectMany(DatedFolders)
                    .OrderByDescending(path => DateOf(LeafOf(path)).Value);
            return dated.FirstOrDefault(path => MostRecentImages(path).Count > 0);
        }

        /// <summary>The photos directly in <paramref name="folder"/>, newest written first; empty when there are none.</summary>
        public static IReadOnlyList<string> MostRecentImages(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return new string[0];
            return new DirectoryInfo(folder).EnumerateFiles()
                .Where(file => PhotoExtensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .ToList();
        }

        /// <summary>One plain line on where photos are read from for sending: the shared folder, and who saves into it.</summary>
        public static string ShapedForTransfer(string imagesFolder, bool severalPcs, string pc)
        {
            if (string.IsNullOrWhiteSpace(imagesFolder))
                return "Photos: no shared photos folder is chosen, so only the paths EyeSuite recorded are read.";
            return severalPcs || string.IsNullOrWhiteSpace(pc)
                ? "Photos: read from " + imagesFolder + ", the folder the PCs that take photos save into."
                : "Photos: read from " + imagesFolder + ", where " + pc + " saves them.";
        }

        /// <summary>
        /// What acknowledging a photo's moved note comes to: the sentence saying that photo is no longer looked for in
        /// <paramref name="place"/>; null when there is no place it was looked for in, or no photo.
        /// </summary>
        public static string IgnoreMovedSentence(string place, uint examKey, string key, string deviceName, DateTime recordedLocal)
        {
            if (string.IsNullOrWhiteSpace(place) || string.IsNullOrWhiteSpace(key))
                return null;
            return "The photo of visit #" + examKey.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(deviceName) ? string.Empty : " (" + deviceName.Trim() + ")")
                + " recorded " + recordedLocal.ToString("g", CultureInfo.CurrentCulture)
                + " is no longer looked for in " + place + ".";
        }

        private static string LeafOf(string path)
        {
            string trimmed = (path ?? string.Empty).Trim().TrimEnd('\\', '/');
            int at = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            return at < 0 ? trimmed : trimmed.Substring(at + 1);
        }
    }
}
