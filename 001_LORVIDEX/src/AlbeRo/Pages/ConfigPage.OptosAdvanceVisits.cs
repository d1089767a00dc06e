using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo
{
    /// <summary>The Optos Advance card's folder check and visit rows: what cs.cs's folder look and cloud check use.</summary>
    public sealed partial class ConfigPage
    {
        /// <summary>A chosen folder opened as deep as the store's layout goes, and what was tried on the way.</summary>
        private sealed class OptosAdvanceOpenedFolder
        {
            public string Path;
            public string Tried;
        }

        /// <summary>
        /// Opens the deepest of the chosen folder's Monaco\Database, Database or the folder itself that answers
        /// (where the store's files sit below it), saying which were tried.
        /// </summary>
        private static async Task<OptosAdvanceOpenedFolder> OpenHorizonFolderAsync(StorageFolder folder)
        {
            var tried = new List<string>();
            foreach (string below in new[] { @"Monaco\Database", "Database" })
            {
                tried.Add(below);
                try
                {
                    StorageFolder inner = await folder.GetFolderAsync(below);
                    return new OptosAdvanceOpenedFolder { Path = inner.Path, Tried = string.Join(" | ", tried) + " -> opened" };
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                catch (ArgumentException) { }
            }
            return new OptosAdvanceOpenedFolder { Path = folder.Path, Tried = string.Join(" | ", tried) + " -> the chosen folder" };
        }

        private sealed partial class OptosAdvanceVisitVm
        {
            /// <summary>The patient as the row names them: the name, with the clinic's patient ID when there is one.</summary>
            public string PatientLabel
            {
                get { return string.IsNullOrWhiteSpace(PatientId) ? Patient : Patient + " (" + PatientId + ")"; }
            }

            /// <summary>Tells the row's bindings that <paramref name="name"/> changed.</summary>
            public void OnPropertyChanged(string name)
            {
                Raise(name);
            }
        }
    }
}
