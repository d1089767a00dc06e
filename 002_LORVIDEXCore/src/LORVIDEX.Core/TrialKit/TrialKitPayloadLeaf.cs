namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// One non-null scalar of a TrialKit response, with how deep it sat and the array element it came from.
    /// </summary>
    public sealed class TrialKitPayloadLeaf
    {
        /// <summary>
        /// Property name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Scalar value as text.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Nesting depth below the root object.
        /// </summary>
        public int Depth { get; set; }

        /// <summary>
        /// The array element holding the leaf ("name[index]"), or null outside arrays.
        /// </summary>
        public string ArrayGroup { get; set; }
    }
}
