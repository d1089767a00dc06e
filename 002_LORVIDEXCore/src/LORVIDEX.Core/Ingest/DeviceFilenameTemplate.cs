using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// A site-reviewed source-filename contract. <see cref="Delimiter"/> is
    /// literal text; these templates intentionally do not accept regular
    /// expressions, parser names or ambient source slots.
    /// POSITION->field, e.g. {"0":"emrid","1":"lastname","2":"dob","3":"device","4":"modality"}.
    /// Field names are the same lowercase keys produced by premap and they are
    /// parsed independently of delivery time.
    /// </summary>
    public sealed class DeviceFilenameTemplate
    {
        public string Delimiter { get; set; }
        public Dictionary<int, string> PositionToField { get; set; } =
            new Dictionary<int, string>();
    }
}
