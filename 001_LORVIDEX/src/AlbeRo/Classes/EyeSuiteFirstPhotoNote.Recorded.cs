using System;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteFirstPhotoNote
    {
        /// <summary>The visit the photo hangs on, as its ledger key names it; 0 when the key does not read.</summary>
        public uint ExamKey
        {
            get
            {
                EyeSuiteImageKeyParts parts;
                return EyeSuiteImageKeys.TryParse(Key, out parts) ? parts.ExamKey : 0u;
            }
        }

        /// <summary>When EyeSuite recorded the photo (its capture time, this PC's clock); the earliest time when it recorded none.</summary>
        public DateTimeOffset Recorded
        {
            get
            {
                return CapturedAt.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(CapturedAt.Value, DateTimeKind.Local))
                    : DateTimeOffset.MinValue;
            }
        }
    }
}
