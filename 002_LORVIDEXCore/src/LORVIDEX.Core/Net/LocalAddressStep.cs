namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// The outcome of one <see cref="LocalAddressWatch.Step(LocalAddressState, string, System.Collections.Generic.IEnumerable{string}, System.DateTimeOffset, bool, bool)"/>:
    /// <see cref="LocalAddressStep.State"/> to persist, <see cref="LocalAddressStep.Change"/> when a confirmed move of
    /// the PC's own address was just folded in (<c>null</c> otherwise),
    /// and <see cref="LocalAddressStep.LookAgainSoon"/> when a changed set is still being timed
    /// (<see cref="LocalAddressWatch.ConfirmAfter"/>) so the next look should come sooner than the normal one.
    /// </summary>
    public sealed class LocalAddressStep
    {
        public LocalAddressStep(LocalAddressState state, LocalAddressChange change, bool lookAgainSoon)
        {
            State = state;
            Change = change;
            LookAgainSoon = lookAgainSoon;
        }

        public LocalAddressState State { get; private set; }

        public LocalAddressChange Change { get; private set; }

        public bool LookAgainSoon { get; private set; }
    }
}
