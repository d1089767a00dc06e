/*
 * Holds whether an allow action saved and a message to show.
 */
namespace AlbeRo.Classes {
    internal sealed class StorageConfirmationAllowResult {
        public bool Saved { get; set; }
        public string Message { get; set; }
    }
}
