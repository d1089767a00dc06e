using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// What the local watch remembers between runs.
    /// <list type="bullet">
    /// <item><see cref="RememberedAll"/> holds the address set last accepted.</item>
    /// <item><see cref="Remembered"/> holds its primary address, and <see cref="RememberedSinceUtc"/> when it was accepted.</item>
    /// <item><see cref="HeldKey"/> is a set that was held back rather than announced.</item>
    /// <item><see cref="Candidate"/> and <see cref="CandidateSinceUtc"/> are a changed set that is still being timed.</item>
    /// <item><see cref="LaunchPending"/> is set on the first look of a launch and cleared once the set is settled.</item>
    /// </list>
    /// </summary>
    public sealed class LocalAddressState
    {
        public LocalAddressState()
        {
            RememberedAll = new List<string>();
        }

        public string Remembered { get; set; }

        public List<string> RememberedAll { get; set; }

        /// <summary>
        /// Whether <see cref="Remembered"/> was on the internet card rather than a spare one.
        /// </summary>
        public bool RememberedFromInternet { get; set; }

        /// <summary>
        /// This set was held back rather than announced. That happens when the internet card's address went away while
        /// only a spare card answered. The set is not timed again while that persists.
        /// </summary>
        public string HeldKey { get; set; }

        public DateTimeOffset? RememberedSinceUtc { get; set; }

        public string Candidate { get; set; }

        public DateTimeOffset? CandidateSinceUtc { get; set; }

        public bool LaunchPending { get; set; }

        public LocalAddressState Clone()
        {
            LocalAddressState localAddressState = (LocalAddressState)MemberwiseClone();
            localAddressState.RememberedAll = new List<string>(RememberedAll ?? new List<string>());
            return localAddressState;
        }
    }
}
