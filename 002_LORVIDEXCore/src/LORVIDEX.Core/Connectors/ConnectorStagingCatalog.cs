using System;
using System.Collections.Generic;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Connectors {

    /// <summary>The one connector staging catalog. Every known prefix is here once, so previous-process fallback cannot miss a
    ///        connector while its backend changes; earlier capture files remain protected as deliberate inbox/cellchek fixed names.</summary>
    public static class ConnectorStagingCatalog {
        public const string HeyexPrefix = "heyex-stage";
        public const string ImageNet5Prefix = "imagenet5-stage";
        public const string OptosAdvancePrefix = "optos-advance-stage";
        public const string CellChekPrefix = "cellchek-stage";
        public const string EyeSuitePrefix = "eyesuite-stage";
        public const string KeratographPrefix = "keratograph-stage";

        /// <summary>Exact 0.0.96 Heyex names. They are outside every per-process prefix/suffix family, so bare names need their own fallback.</summary>
        public static readonly IList<string> HeyexLegacyNames = Array.AsReadOnly(new[] {
            "heyex-stage-opt.dcm", "heyex-stage-ir.dcm"});
        /// <summary>Exact 0.0.96 ImageNet 5/OCT names. OCT.JPG is backend-owned and intentionally not protected as a connector file.</summary>
        public static readonly IList<string> ImageNet5LegacyNames = Array.AsReadOnly(new[] {
            "imagenet5-stage.jpg", "imagenet5-oct-stage-opt.dcm", "imagenet5-oct-stage-op.dcm"});
        /// <summary>Exact 0.0.96 Optos Advance name.</summary>
        public static readonly IList<string> OptosAdvanceLegacyNames = Array.AsReadOnly(new[] { "optos-advance-stage.dcm"});
        /// <summary>CellChek has no earlier capture stage filename pattern; only fresh per-process names ever existed.</summary>
        public static readonly IList<string> CellChekLegacyNames = Array.AsReadOnly(new string[0]);
        /// <summary>EyeSuite has no earlier capture stage filename pattern; only fresh per-process names ever existed.</summary>
        public static readonly IList<string> EyeSuiteLegacyNames = Array.AsReadOnly(new string[0]);
        /// <summary>Keratograph has no earlier capture stage filename pattern; only fresh per-process names ever existed.</summary>
        public static readonly IList<string> KeratographLegacyNames = Array.AsReadOnly(new string[0]);

        public static IList<ConnectorStagingNames> CreateAll() { return CreateAll(ConnectorStagingNames.CurrentProcessStamp); }

        public static IList<ConnectorStagingNames> CreateAll(string processStamp) {
            return Array.AsReadOnly(new[] {
                new ConnectorStagingNames(HeyexPrefix, processStamp, HeyexLegacyNames),
                new ConnectorStagingNames(ImageNet5Prefix, processStamp, ImageNet5LegacyNames),
                new ConnectorStagingNames(OptosAdvancePrefix, processStamp, OptosAdvanceLegacyNames),
                OptosLocalStagingNames.Create(processStamp),
                new ConnectorStagingNames(CellChekPrefix, processStamp, CellChekLegacyNames),
                new ConnectorStagingNames(EyeSuitePrefix, processStamp, EyeSuiteLegacyNames),
                new ConnectorStagingNames(KeratographPrefix, processStamp, KeratographLegacyNames)});
        }
        public static string FindLeftoverOwner(IList<ConnectorStagingNames> connectors, string fileName) {
            if (connectors == null || string.IsNullOrEmpty(fileName)) { return null; }
            foreach (ConnectorStagingNames connector in connectors) {
                if (connector != null && connector.IsLeftover(fileName)) {
                    return connector.Prefix;
                }
            }
            return null;
        }
    }
}
