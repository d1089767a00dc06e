/*
 * Holds fixed kebab-case phase names as const strings, which compiled callers embed and compare by
 * value.
 */
namespace LORVIDEX.Core.Edc
{
    public static class TrialKitPhases
    {
        public const string SignIn = "sign-in";

        public const string SetDefaults = "set-defaults";

        public const string Account = "account";

        public const string ResolveSubject = "resolve-subject";

        public const string EnsureRecord = "ensure-record";

        public const string Upload = "upload";

        public const string Verify = "verify";

        public const string Read = "read";
    }
}
