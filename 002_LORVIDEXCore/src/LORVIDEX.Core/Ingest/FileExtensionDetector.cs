using System.IO;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>What a file's name says of its type: a capture type the pipeline knows, another extension, or none.</summary>
    public sealed class FileExtensionDetection
    {
        public FileExtensionDetection(string extension, bool isKnown)
        {
            Extension = extension ?? string.Empty;
            IsKnown = isKnown;
        }

        /// <summary>The extension with its period, lower case; empty when the name has none.</summary>
        public string Extension { get; }

        /// <summary>The extension is one of <see cref="IngestFileCatalog.SupportedExtensions"/>.</summary>
        public bool IsKnown { get; }

        /// <summary>The name has an extension the pipeline does not know.</summary>
        public bool IsUnknown => Extension.Length > 0 && !IsKnown;
    }

    public static class FileExtensionDetector
    {
        public static FileExtensionDetection DetectFromFileName(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            return new FileExtensionDetection(extension, IngestFileCatalog.IsSupportedExtension(extension));
        }
    }
}
