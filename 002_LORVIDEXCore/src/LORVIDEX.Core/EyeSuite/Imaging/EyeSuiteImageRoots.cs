using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Imaging {
    /// <summary>Trusted image roots from the install probe and sanitized location settings.</summary>
    public sealed class EyeSuiteImageRoots {
        public bool SavesOnThisPc { get; set; }
        public string ThisPcRoot { get; set; }
        public string AlternateRoot { get; set; }
        public string UncRoot { get; set; }
        public IReadOnlyDictionary<char, string> DriveMap { get; set; }
    }
}
