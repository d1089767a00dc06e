/*
 * Settings for an imaging diagnostics run: optional callbacks that judge whether a record is
 * unsent and check its CRC, sample sizes that default to 5, a limit of 10 listed roots, and gate
 * options.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;

    public sealed class EyeSuiteImagingDiagnosticsOptions {
        public bool SampleSendableOnly { get; set; }

        public Func<EyeSuiteImageRecord, bool> IsUnsent { get; set; }

        public Func<EyeSuiteImageRecord, string, EyeSuiteCrcCheck> CrcCheck { get; set; }

        public int FileSamplePerRoot { get; set; } = 5;

        public int CrcSampleSize { get; set; } = 5;

        public int MaxRootsListed { get; set; } = 10;

        /// <summary>
        /// Each options object gets its own gate options instance, so changing one does not affect
        /// another.
        /// </summary>
        public EyeSuiteImageGateOptions Gate { get; set; } = new EyeSuiteImageGateOptions();
    }
}
