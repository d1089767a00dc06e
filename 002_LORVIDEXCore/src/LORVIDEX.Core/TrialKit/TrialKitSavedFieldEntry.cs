using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// One saved field entry returned from TrialKit.
    /// </summary>
    public sealed class TrialKitSavedFieldEntry
    {
        /// <summary>
        /// Field identifier.
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// Human-readable label of the field.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Value of the field.
        /// </summary>
        public string FieldValue { get; set; }
    }
}
