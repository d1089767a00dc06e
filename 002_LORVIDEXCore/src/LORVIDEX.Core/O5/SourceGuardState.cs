using System;

namespace LORVIDEX.Core.O5
{
    /// <summary>Whether a source's scanning is guarded (held back), and why.</summary>
    public sealed class SourceGuardState
    {
        private SourceGuardState(bool active, string reason)
        {
            IsActive = active;
            Reason = reason;
        }

        public bool IsActive { get; }

        /// <summary>Why the guard is on; null while it is off.</summary>
        public string Reason { get; }

        public static SourceGuardState Active(string reason)
        {
            return new SourceGuardState(true, string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason);
        }

        public static SourceGuardState Inactive()
        {
            return new SourceGuardState(false, null);
        }
    }

    /// <summary>The guard one source keeps: its current state, and whether a new one changed it.</summary>
    public sealed class SourceGuard
    {
        public SourceGuardState Guard { get; private set; } = SourceGuardState.Inactive();

        public bool IsGated => Guard.IsActive;

        /// <summary>Takes <paramref name="state"/>; true when it differs from the one held before.</summary>
        public bool Apply(SourceGuardState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            bool changed = state.IsActive != Guard.IsActive || !string.Equals(state.Reason, Guard.Reason, StringComparison.Ordinal);
            Guard = state;
            return changed;
        }
    }
}
