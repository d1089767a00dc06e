namespace AlbeRo.Classes
{
    /// <summary>The values of App.aTenantStatus (the sign-in profile's "tenantstatus"): a tenant that may capture and upload.</summary>
    public static class TenantStatus
    {
        /// <summary>A production tenant.</summary>
        public const int Production = 1;

        /// <summary>A pre-production tenant.</summary>
        public const int Preprod = 2;
    }
}
