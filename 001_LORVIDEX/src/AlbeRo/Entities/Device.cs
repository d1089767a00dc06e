using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Windows.Storage;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Entities
{
    /// <summary>
    /// An imaging device of the location: its cloud record, and the folders and share state this computer keeps for it.
    /// The device rows of the settings page show the share state, so its changes are notified.
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string caller = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string caller = "")
        {
            if (!Equals(field, value))
            {
                field = value;
                NotifyPropertyChanged(caller);
            }
        }

        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "modalityid")]
        public Guid ModalityId { get; set; }
        [JsonProperty(PropertyName = "devicetypeid")]
        public Guid? DeviceTypeId { get; set; }
        [JsonProperty(PropertyName = "imagecount")]
        public int ImageCount { get; set; }

        /// <summary>Filled from the loaded modalities, by ModalityId.</summary>
        [JsonIgnore]
        public string ModalityName { get; set; }

        private string importFolderPath;
        [JsonIgnore]
        public string ImportFolderPath { get => importFolderPath; set => Set(ref importFolderPath, value); }

        private string subfolderName;
        [JsonIgnore]
        public string SubfolderName { get => subfolderName; set => Set(ref subfolderName, value); }

        private StorageFolder exportFolder;
        [JsonIgnore]
        public StorageFolder ExportFolder { get => exportFolder; set => Set(ref exportFolder, value); }

        private string driveLetter;
        [JsonIgnore]
        public string DriveLetter { get => driveLetter; set => Set(ref driveLetter, value); }

        private string sharedPath;
        [JsonIgnore]
        public string SharedPath { get => sharedPath; set => Set(ref sharedPath, value); }

        private string sharedLocalPath;
        [JsonIgnore]
        public string SharedLocalPath { get => sharedLocalPath; set => Set(ref sharedLocalPath, value); }

        private DeviceShareState shareState;
        [JsonIgnore]
        public DeviceShareState ShareState { get => shareState; set => Set(ref shareState, value); }

        private string shareStatusText;
        [JsonIgnore]
        public string ShareStatusText { get => shareStatusText; set => Set(ref shareStatusText, value); }

        private string handshakeText;
        [JsonIgnore]
        public string HandshakeText { get => handshakeText; set => Set(ref handshakeText, value); }

        private string setupNote;
        [JsonIgnore]
        public string SetupNote { get => setupNote; set => Set(ref setupNote, value); }
    }
}
