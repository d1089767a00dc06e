namespace LORVIDEX.Core.Health
{
    /// <summary>How serious a reason is, used to sort which items matter more. Higher number = more serious. The translation lives in the app.</summary>
    public enum HealthLevel
    {
        Unknown = 0,
        Working = 1,
        Slower = 2,
        NeedsPerson = 3,
    }

    /// <summary>The stable reason codes the Plain Report and Support Bundle speak in. The English sentence for each one lives in the app, never here.</summary>
    public static class HealthCodes
    {
        public const string SignInRequired = "sign_in_required";
        public const string AgentNotReporting = "agent_not_reporting";
        public const string DicomListenerStopped = "dicom_listener_stopped";
        public const string ConnectorStuck = "connector_stuck";
        public const string PcOffline = "pc_offline";
        public const string AutoSignInOff = "auto_sign_in_off";

        /// <summary>The PC is on but has no network connection at all.</summary>
        public const string NoInternet = "no_internet";

        /// <summary>
        /// New imaging is arriving markedly slower than expected. Measures what
        /// arrives, not what was expected: a light clinic day is a normal thing to
        /// see and stays quiet.
        /// </summary>
        public const string NewImagesSlow = "new_images_slow";

        /// <summary>A single item has been waiting a clinically meaningful time to leave. Older-or-equal to <see cref="UnsavedWaiting"/>.</summary>
        public const string QueueStuck = "queue_stuck";

        /// <summary>New patient images are held locally waiting for us, not stuck.</summary>
        public const string UnsavedWaiting = "unsaved_waiting";

        /// <summary>The AI analysis is waiting to go up, but nothing is blocking that from happening.</summary>
        public const string UploadWaiting = "upload_waiting";

        /// <summary>Something already left and the system is retrying it, distinct from something waiting for the first time.</summary>
        public const string Retrying = "retrying";

        /// <summary>The history catch-up stopped because this PC is out of disk space.</summary>
        public const string HistoryPausedDisk = "history_paused_disk";

        /// <summary>The history catch-up has stalled for no clear stated reason.</summary>
        public const string HistoryNotMoving = "history_not_moving";
    }

    /// <summary>Why the history catch-up is paused.</summary>
    public static class NodeHealthPause
    {
        public const string LiveFirst = "live";
        public const string Disk = "disk";
        public const string Update = "update";
        public const string Uploads = "uploads";
        public const string Offline = "offline";
    }
}
