using System;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// One confirmed move of the machine's own address.
    /// <list type="bullet">
    /// <item><see cref="OldAddress"/> is the address that left and <see cref="NewAddress"/> the one that arrived.</item>
    /// <item><see cref="OldWasPrimary"/> tells whether the address that left was the remembered primary.</item>
    /// <item><see cref="SeenAtUtc"/> is when the new set first appeared, and <see cref="OldSinceUtc"/> is when the old one was accepted.</item>
    /// <item><see cref="WhileClosed"/> is the launch flag that was pending when the change was confirmed.</item>
    /// </list>
    /// </summary>
    public sealed class LocalAddressChange
    {
        public string OldAddress { get; set; }

        public string NewAddress { get; set; }

        public bool OldWasPrimary { get; set; }

        public DateTimeOffset SeenAtUtc { get; set; }

        public DateTimeOffset? OldSinceUtc { get; set; }

        public bool WhileClosed { get; set; }
    }
}
