namespace LORVIDEX.Core.Ingest
{
    public enum DeviceDobPolicy
    {
        Placeholder,
        ReviewQueue
    }

    public static class DeviceInterpretationFeatureDefaults
    {
        public const bool SwappedNameMatchingEnabled = true;
        public const bool ReviewQueueMatchingEnabled = false;
    }

    public enum DeviceListPublishResult
    {
        Published,
        SignInChanged,
        AlreadyLoaded
    }

    public enum DeviceMissAction
    {
        ReturnWithoutDevice,
        HoldForRetry,
        CreateDevice
    }

    public enum DeviceNameOrder
    {
        Standard,
        Swapped
    }

    public enum DeviceShareProblem
    {
        None,
        PcNotFound,
        Firewall,
        WrongPassword,
        NoPermission,
        NoShare,
        Other,
        /// <summary>Windows did not keep (or was not given) the sign-in for the device PC.</summary>
        SignInNotRemembered,
        /// <summary>The app's file system permission is off, so it cannot open the share by path.</summary>
        FileSystemPermissionOff
    }

    public enum DeviceShareState
    {
        Unknown,
        NoFolder,
        Shared,
        SharedUntested,
        Problem
    }
}
