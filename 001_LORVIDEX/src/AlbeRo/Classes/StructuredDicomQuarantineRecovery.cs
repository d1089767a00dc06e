using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FellowOakDicom;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Recovery of DICOM files held in the quarantine because their patient name is written in a way intake does not read
    /// (the settings page's DICOM tab): a dry run lists what a rule would change, Execute rewrites the Patient Name of each
    /// file in place, Retry hands the files back to the inbox as they are.
    /// </summary>
    internal static class StructuredDicomQuarantineRecovery
    {
        /// <summary>How a quarantined Patient Name is recovered.</summary>
        public enum RecoveryRule
        {
            /// <summary>"FIRST.LAST" (two words joined by a dot, no caret) becomes "LAST^FIRST".</summary>
            SwapWordNamesWithDot,

            /// <summary>The typed text is replaced by the typed replacement.</summary>
            CustomReplacement
        }

        public sealed class RecoveryResult
        {
            public QuarantineRecoveryOperation Mode { get; set; }
            public List<string> Notes { get; } = new List<string>();

            /// <summary>True when a dry run found files the rule would change.</summary>
            public bool CanExecute { get; set; }
            public string Summary { get; set; }
        }

        /// <summary>
        /// Runs the operation over the DICOM files directly in the folder (the DICOM store's quarantine when none is typed).
        /// Files that are not DICOM are left alone and noted.
        /// </summary>
        public static RecoveryResult Recover(string folderPath, RecoveryRule rule, QuarantineRecoveryOperation operation, string customFrom, string customReplacement)
        {
            var result = new RecoveryResult { Mode = operation };
            string folder = string.IsNullOrWhiteSpace(folderPath) ? App.aDicomStoreQuarantineFolder?.Path : folderPath.Trim();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                result.Summary = "The quarantine folder " + (folder ?? "(none)") + " cannot be found.";
                return result;
            }

            if (rule == RecoveryRule.CustomReplacement && string.IsNullOrEmpty(customFrom))
            {
                result.Summary = "Type the text to replace first.";
                return result;
            }

            int changed = 0, unchanged = 0, failed = 0, retried = 0;
            foreach (string path in Directory.EnumerateFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(path);
                try
                {
                    if (operation == QuarantineRecoveryOperation.Retry)
                    {
                        string inbox = App.aImgInboxFolder?.Path;
                        if (string.IsNullOrWhiteSpace(inbox))
                        {
                            result.Summary = "The inbox is not set up, so nothing was handed back.";
                            return result;
                        }

                        File.Move(path, UniquePath(inbox, name));
                        retried++;
                        result.Notes.Add(name + ": handed back to the inbox");
                        continue;
                    }

                    DicomFile file = DicomFile.Open(path);
                    string before = file.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, null);
                    string after = Apply(rule, before, customFrom, customReplacement);
                    if (after == null || string.Equals(before, after, StringComparison.Ordinal))
                    {
                        unchanged++;
                        continue;
                    }

                    changed++;
                    result.Notes.Add(name + ": " + before + " → " + after);
                    if (operation == QuarantineRecoveryOperation.Execute)
                    {
                        file.Dataset.AddOrUpdate(DicomTag.PatientName, after);
                        string temp = path + ".recovering";
                        file.Save(temp);
                        File.Delete(path);
                        File.Move(temp, path);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    result.Notes.Add(name + ": not changed (" + ex.GetType().Name + ")");
                }
            }

            result.CanExecute = operation == QuarantineRecoveryOperation.DryRun && changed > 0;
            result.Summary = operation == QuarantineRecoveryOperation.Retry
                ? retried + " file(s) handed back to the inbox" + (failed > 0 ? ", " + failed + " could not be moved." : ".")
                : (operation == QuarantineRecoveryOperation.DryRun ? changed + " file(s) would be changed" : changed + " file(s) changed")
                    + ", " + unchanged + " left as they are" + (failed > 0 ? ", " + failed + " could not be read." : ".");
            return result;
        }

        /// <summary>The recovered Patient Name, or null when the rule does not apply.</summary>
        private static string Apply(RecoveryRule rule, string patientName, string customFrom, string customReplacement)
        {
            string name = patientName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (rule == RecoveryRule.CustomReplacement)
            {
                return name.IndexOf(customFrom, StringComparison.Ordinal) < 0 ? null : name.Replace(customFrom, customReplacement ?? string.Empty);
            }

            if (name.Contains("^"))
            {
                return null;
            }

            string[] words = name.Split('.');
            return words.Length == 2 && words.All(word => word.Trim().Length > 0)
                ? words[1].Trim() + "^" + words[0].Trim()
                : null;
        }

        private static string UniquePath(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            }

            return path;
        }
    }
}
