using System;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// The Device string minted for one IMAGEnet exam path, from Procedure.Name.
    /// </summary>
    public sealed class ImageNet5DeviceName
    {
        internal ImageNet5DeviceName(string? procedureName, string deviceName, string modalityAbbreviation, bool isKnownProcedure)
        {
            ProcedureName = procedureName;
            DeviceName = deviceName;
            ModalityAbbreviation = modalityAbbreviation;
            IsKnownProcedure = isKnownProcedure;
        }

        /// <summary>Trimmed as IMAGEnet typed it; null when Procedure.Name was blank.</summary>
        public string? ProcedureName { get; }

        public string DeviceName { get; }

        /// <summary>The modality abbreviation; always the photo abbreviation.</summary>
        public string ModalityAbbreviation { get; }

        /// <summary>True when the procedure mapped to a known device; false when the fundus fallback was used.</summary>
        public bool IsKnownProcedure { get; }
    }

    public static class ImageNet5DeviceNaming
    {
        /// <summary>The OCT device, for 3DOCT00.</summary>
        public const string MaestroDeviceName = "Topcon Maestro";

        /// <summary>The fundus camera, and the fallback for an unrecognised or blank procedure.</summary>
        public const string FundusDeviceName = "Topcon Fundus";

        /// <summary>
        /// The composed-report gallery: 2UP, 9UP, OCTREPORT and THICKNESS.
        /// </summary>
        public const string ReportDeviceName = "IMAGEnet Report";

        /// <summary>
        /// The modality abbreviation given to every device name produced here.
        /// </summary>
        public const string PhotoModalityAbbreviation = "OP";

        /// <summary>
        /// The mapping. <paramref name="procedureName"/> is Procedure.Name verbatim; compared trimmed,
        /// case-insensitively.
        /// </summary>
        public static ImageNet5DeviceName ForProcedure(string? procedureName)
        {
            string name = string.IsNullOrWhiteSpace(procedureName) ? null! : procedureName.Trim();
            if (name == null) return new ImageNet5DeviceName(null, FundusDeviceName, PhotoModalityAbbreviation, false);

            switch (name.ToUpperInvariant())
            {
                case "3DOCT00":
                    return Known(name, MaestroDeviceName);
                case "COLOR":
                case "RED-FREE":
                case "COLOR RETINA":
                    return Known(name, FundusDeviceName);
                case "2UP":
                case "9UP":
                case "OCTREPORT":
                case "THICKNESS":
                    return Known(name, ReportDeviceName);
                default:
                    return new ImageNet5DeviceName(name, FundusDeviceName, PhotoModalityAbbreviation, false);
            }
        }

        private static ImageNet5DeviceName Known(string procedureName, string deviceName)
            => new ImageNet5DeviceName(procedureName, deviceName, PhotoModalityAbbreviation, true);
    }
}
