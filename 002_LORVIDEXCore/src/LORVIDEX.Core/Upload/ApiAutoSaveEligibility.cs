using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Upload
{
    /// <summary>
    /// Decides whether an uploaded image must ALSO be recorded through the vault's own
    /// <c>InsertImageApi</c>.
    /// </summary>
    /// <remarks>
    /// The media upload stores the files; persisting the image is a separate call. The
    /// decision is made from the image and device identifiers only.
    /// </remarks>
    public static class ApiAutoSaveEligibility
    {
        /// <summary>
        /// Returns true when the API must be asked to persist the image.
        /// </summary>
        public static bool ShouldApiAutoSave(Input input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // Nothing has been uploaded yet, so there is nothing to persist.
            if (input.ImageId == Guid.Empty)
            {
                return false;
            }

            // Only images from a device this installation knows are persisted.
            if (!input.KnownDeviceIds.Any(id => id == input.DeviceId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Everything the decision is allowed to consider.
        /// </summary>
        public sealed class Input
        {
            public Input(Guid imageId, Guid deviceId, IEnumerable<Guid> knownDeviceIds)
            {
                ImageId = imageId;
                DeviceId = deviceId;
                KnownDeviceIds = knownDeviceIds;
            }

            /// <summary>Identifier returned by the media service.</summary>
            public Guid ImageId { get; }

            /// <summary>Device that produced the image.</summary>
            public Guid DeviceId { get; }

            /// <summary>
            /// The devices this installation knows, by identifier only.
            /// </summary>
            public IEnumerable<Guid> KnownDeviceIds { get; }
        }
    }
}
