namespace AlbeRo.Classes
{
    /// <summary>What the local queue did with one intake handed to it.</summary>
    public enum LocalQueueIntakeDisposition
    {
        /// <summary>Taken into the queue as a new item.</summary>
        Discovered,
        /// <summary>The queue already tracks this item.</summary>
        AlreadyTracked,
        /// <summary>Taken, but waiting for a signed-in user before it can go up.</summary>
        RequiresAuthentication,
        /// <summary>The cloud already holds this picture.</summary>
        AlreadyInCloud,
        /// <summary>The practice or location that owns the queue changed while the intake ran.</summary>
        OwnershipChanged,
        /// <summary>The queue's scope fingerprint is not the one the intake was made for.</summary>
        ScopeFingerprintMismatch,
        /// <summary>The source file was gone when the queue came to copy it.</summary>
        SourceFileMissing
    }
}
