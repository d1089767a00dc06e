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
        Other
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
