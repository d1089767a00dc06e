using System;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// One study entry returned from TrialKit.
    /// </summary>
    public sealed class TrialKitStudyEntry
    {
        /// <summary>
        /// TrialKit study identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Display name of the study.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Kind of the entry.
        /// </summary>
        public string Type { get; set; }
    }
}
