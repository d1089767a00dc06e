using System;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// The connector's in-flight upload journal: one <see cref="EdcUploadIntent"/> per line as JSON, lines starting with '#' are comments.
    /// </summary>
    public sealed class EdcUploadJournal
    {
        /// <summary>
        /// The intent one journal line holds, or null for a blank, comment or torn line.
        /// </summary>
        public static EdcUploadIntent DecodeLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            string text = line.Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal)) return null;
            try
            {
                EdcUploadIntent intent = JsonConvert.DeserializeObject<EdcUploadIntent>(text);
                if (intent == null || string.IsNullOrEmpty(intent.IntentId)) return null;
                return intent;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
