/*
 * Holds an import source folder and the folder it exports to. Only ExportFolder and
 * ExportFolderPath raise PropertyChanged, so bound UI refreshes when the export target changes.
 * Id, Name, Path and Folder are plain auto-properties and notify nothing when assigned.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.Storage;

namespace AlbeRo.Entities
{
    public partial class ImportFolder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// with its own name and passes no string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string caller = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }

        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public StorageFolder Folder { get; set; }

        private StorageFolder exportFolder;
        public StorageFolder ExportFolder
        {
            get { return exportFolder; }
            set
            {
                // Assigning the value already held raises no event, which avoids redundant
                // refreshes of bound views.
                if (value != exportFolder)
                {
                    exportFolder = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string exportFolderPath;
        public string ExportFolderPath
        {
            get { return exportFolderPath; }
            set
            {
                if (value != exportFolderPath)
                {
                    exportFolderPath = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
