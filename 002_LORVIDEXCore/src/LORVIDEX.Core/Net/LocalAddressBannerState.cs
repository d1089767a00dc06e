using System;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// The notice shown when this machine is found to have a new address. It is carried from one look to the next.
    /// <list type="bullet">
    /// <item><see cref="OldAddress"/> is the address that left.</item>
    /// <item><see cref="NewAddress"/> is the one in use now, updated in place when the address moves again.</item>
    /// <item><see cref="ChangedAtUtc"/> is when the latest change was seen.</item>
    /// <item><see cref="WhileClosed"/> is copied from the change.</item>
    /// <item><see cref="Closed"/> tells whether the notice was dismissed.</item>
    /// </list>
    /// </summary>
    public sealed class LocalAddressBannerState
    {
        public string OldAddress { get; set; }

        public string NewAddress { get; set; }

        public DateTimeOffset ChangedAtUtc { get; set; }

        public bool WhileClosed { get; set; }

        public bool Closed { get; set; }

        public LocalAddressBannerState Clone()
        {
            return (LocalAddressBannerState)MemberwiseClone();
        }
    }
}
