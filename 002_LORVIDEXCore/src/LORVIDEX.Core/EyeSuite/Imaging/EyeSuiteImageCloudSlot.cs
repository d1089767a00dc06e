using System;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// One slot of the figures fetch as the photos' cloud status card sees
    /// it: the slot's stable key (device+eye, or "pending" per waiting
    /// photo), the rounded eye capture time, and whether a row sits in it.
    /// The form screen maps it from the raw <see cref="EyeSuiteFigures"/>
    /// slot.
    /// </summary>
    public sealed class EyeSuiteImageCloudSlot
    {
        public string Key { get; }
        public string? DeviceName { get; }
        public string? Eye { get; }
        public DateTime? CapturedLocal { get; }
        public bool Claimed { get; }
        /// <summary>
        /// The DradeZa image currently having this photo's content,
        /// null when none does or no method wrote it down.
        /// </summary>
        public Guid? OwnImageId { get; }

        public EyeSuiteImageCloudSlot(string key, string? deviceName, string? eye,
            DateTime? capturedLocal, bool claimed)
            : this(key, deviceName, eye, capturedLocal, claimed, null)
        {
        }

        public EyeSuiteImageCloudSlot(string key, string? deviceName, string? eye,
            DateTime? capturedLocal, bool claimed, Guid? ownImageId)
        {
            Key = key;
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName!.Trim();
            Eye = eye;
            CapturedLocal = capturedLocal;
            Claimed = claimed;
            OwnImageId = ownImageId == Guid.Empty ? null : ownImageId;
        }
    }
}
