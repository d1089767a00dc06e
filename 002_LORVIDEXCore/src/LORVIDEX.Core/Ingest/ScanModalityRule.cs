using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The modality family of a scan: its DICOM modality code, the cloud modality names that mean it (the first is the one
    /// created when the location has none of them) and its kind.
    /// </summary>
    public sealed class ScanModalityFamily
    {
        public ScanModalityFamily(string abbreviation, ScanModalityKind kind, params string[] names)
        {
            Abbreviation = abbreviation;
            Kind = kind;
            Names = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        }

        public string Abbreviation { get; }
        public ScanModalityKind Kind { get; }
        public IReadOnlyList<string> Names { get; }
        public string CreateName => Names.Count > 0 ? Names[0] : Abbreviation;

        public bool IsNamed(string modalityName)
        {
            return !string.IsNullOrWhiteSpace(modalityName)
                && Names.Any(n => string.Equals(n, modalityName.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A device type of the cloud's registry (Device/types) and the modality type its devices capture.</summary>
    public sealed class DeviceTypeEntry
    {
        public DeviceTypeEntry(Guid? id, string name, string modalityTypeName)
        {
            Id = id;
            Name = name;
            ModalityTypeName = modalityTypeName;
        }

        public Guid? Id { get; }
        public string Name { get; }
        public string ModalityTypeName { get; }
    }

    /// <summary>The registered device type a device name was matched to.</summary>
    public sealed class DeviceTypeMatch
    {
        public Guid? DeviceTypeId { get; set; }
        public string Name { get; set; }
        public string ModalityTypeName { get; set; }
    }

    /// <summary>Which modality family a scan (by its DICOM modality code) or a registered device type belongs to.</summary>
    public static class ScanModalityRule
    {
        private static readonly ScanModalityFamily[] sKnownFamilies =
        {
            new ScanModalityFamily("OPT", ScanModalityKind.KnownRegisteredDevice, "OCT", "Optical Coherence Tomography", "Tomography"),
            new ScanModalityFamily("OP", ScanModalityKind.KnownRegisteredDevice, "Fundus", "Ophthalmic Photography", "Photography", "Posterior Photography"),
            new ScanModalityFamily("OPV", ScanModalityKind.KnownRegisteredDevice, "Visual Field", "Perimetry"),
            new ScanModalityFamily("OAM", ScanModalityKind.KnownRegisteredDevice, "Biometry", "Axial Measurements"),
            new ScanModalityFamily("XC", ScanModalityKind.Image, "External Photography", "Photography"),
            new ScanModalityFamily("DOC", ScanModalityKind.Document, "Document", "Report"),
        };

        private static readonly Dictionary<string, string> sCodeAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "OCT", "OPT" }, { "SC", "DOC" }, { "PDF", "DOC" }, { "OT", "DOC" }, { "ES", "XC" },
        };

        /// <summary>
        /// The family of a scan's modality code; for a code of no known family, the family named by the device type's modality
        /// type name; null when neither is given.
        /// </summary>
        public static ScanModalityFamily ForScan(string scanModality, string modalityTypeName)
        {
            string code = string.IsNullOrWhiteSpace(scanModality) ? null : scanModality.Trim().ToUpperInvariant();
            if (code != null && sCodeAliases.TryGetValue(code, out string alias))
                code = alias;
            ScanModalityFamily known = code == null ? null : sKnownFamilies.FirstOrDefault(f => f.Abbreviation == code);
            return known ?? ForDeviceType(modalityTypeName) ?? (code == null ? null : new ScanModalityFamily(code, ScanModalityKind.Image, code));
        }

        /// <summary>The family a new device gets for a scan: the scan's own family when the registry knows it, else none.</summary>
        public static ScanModalityFamily ForNewDevice(ScanModalityFamily scanFamily)
        {
            return scanFamily != null && scanFamily.Kind == ScanModalityKind.KnownRegisteredDevice ? scanFamily : null;
        }

        /// <summary>The family of a registered device type's modality type name: a known family naming it, else one of that name.</summary>
        public static ScanModalityFamily ForDeviceType(string modalityTypeName)
        {
            if (string.IsNullOrWhiteSpace(modalityTypeName))
                return null;
            return sKnownFamilies.FirstOrDefault(f => f.IsNamed(modalityTypeName))
                ?? new ScanModalityFamily(modalityTypeName.Trim().ToUpperInvariant(), ScanModalityKind.Image, modalityTypeName.Trim());
        }

        /// <summary>The registered device type of a device name: the same name, else the longest type name the device name contains.</summary>
        public static DeviceTypeMatch DeviceTypeFor(string deviceName, IEnumerable<DeviceTypeEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(deviceName) || entries == null)
                return null;
            string name = deviceName.Trim();
            List<DeviceTypeEntry> named = entries.Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name)).ToList();
            DeviceTypeEntry hit = named.FirstOrDefault(e => string.Equals(e.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                ?? named.Where(e => name.IndexOf(e.Name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderByDescending(e => e.Name.Trim().Length).FirstOrDefault();
            return hit == null ? null : new DeviceTypeMatch { DeviceTypeId = hit.Id, Name = hit.Name, ModalityTypeName = hit.ModalityTypeName };
        }
    }
}
