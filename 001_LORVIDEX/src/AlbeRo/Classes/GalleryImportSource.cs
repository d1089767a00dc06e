namespace AlbeRo.Classes
{
    /// <summary>Where an image comes from when it is imported (picked from a folder) rather than snapped with the camera.</summary>
    public enum CameraIdType
    {
        Camera,
        ImportedImage
    }

    /// <summary>The descriptor of an image's source the gallery's import builds: what took it and what it shows.</summary>
    public sealed class Camera
    {
        public string CameraIDString { get; set; }
        public string NonCameraImageFile { get; set; }
        public string ProtocolName { get; set; }
        public bool IsValidBaseData { get; set; }
        public string ManufactureName { get; set; }
        public string ModelName { get; set; }
        public string ExamView { get; set; }
    }

    /// <summary>Names the gallery's import writes into an image's source descriptor.</summary>
    public static class GlobalConstants
    {
        public const string MechanismImport = "Import";
        public const string StorageExamViewOptic = "Optic";
        public const string StorageExamViewMacula = "Macula";
    }
}
