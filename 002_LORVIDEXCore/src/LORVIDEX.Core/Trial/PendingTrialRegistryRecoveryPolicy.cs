/*
 * Chooses which of three stored copies of the pending trial registry (primary, backup, temp) to
 * load, from the state reported for each. Select validates all three states, then returns an
 * immutable decision naming the source and whether writing is allowed, repair is needed or the
 * registry is degraded.
 */
using System;

namespace LORVIDEX.Core.Trial
{
    public sealed class PendingTrialRegistryRecoveryDecision
    {
        internal PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource selectedSource, bool canWrite, bool requiresHealing, bool isDegraded)
        {
            SelectedSource = selectedSource;
            CanWrite = canWrite;
            RequiresHealing = requiresHealing;
            IsDegraded = isDegraded;
        }

        public PendingTrialRegistryRecoverySource SelectedSource { get; private set; }
        public bool CanWrite { get; private set; }
        public bool RequiresHealing { get; private set; }
        public bool IsDegraded { get; private set; }
    }

    public static class PendingTrialRegistryRecoveryPolicy
    {
        /// <summary>
        /// Sources are tried in a fixed priority: primary, then backup, then temp. For example, a
        /// non-valid primary with a valid backup and a valid temp picks Backup.
        /// </summary>
        public static PendingTrialRegistryRecoveryDecision Select(
            PendingTrialRegistryCandidateState primaryState,
            PendingTrialRegistryCandidateState backupState,
            PendingTrialRegistryCandidateState tempState)
        {
            ValidateState(primaryState, "primaryState");
            ValidateState(backupState, "backupState");
            ValidateState(tempState, "tempState");

            if (primaryState == PendingTrialRegistryCandidateState.Valid)
                return new PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource.Primary, true, false, false);
            if (backupState == PendingTrialRegistryCandidateState.Valid)
                return new PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource.Backup, false, true, false);
            if (tempState == PendingTrialRegistryCandidateState.Valid)
                return new PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource.Temp, false, true, false);
            // Only when all three are absent is a fresh empty registry created, and it is
            // writable.
            if (primaryState == PendingTrialRegistryCandidateState.Absent
                && backupState == PendingTrialRegistryCandidateState.Absent
                && tempState == PendingTrialRegistryCandidateState.Absent)
            {
                return new PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource.NewEmpty, true, false, false);
            }

            // Reached when no copy is valid and at least one is not absent, so nothing loads and
            // writes stay blocked.
            return new PendingTrialRegistryRecoveryDecision(PendingTrialRegistryRecoverySource.None, false, false, true);
        }

        private static void ValidateState(PendingTrialRegistryCandidateState state, string parameterName)
        {
            // IsDefined rejects integers cast to the enum that match no declared member.
            if (!Enum.IsDefined(typeof(PendingTrialRegistryCandidateState), state))
                throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
