/*
 * Describes why an EyeSuite exam could not be decoded. It pairs a failure kind with readable text,
 * and only resource exhaustion counts as transient, meaning a retry might succeed.
 */
namespace LORVIDEX.Core.EyeSuite
{
    public sealed class EyeSuiteDecodeFailure
    {
        public EyeSuiteDecodeFailure(EyeSuiteDecodeFailureKind kind, string reason)
        {
            Kind = kind;
            Reason = reason;
        }

        public EyeSuiteDecodeFailureKind Kind { get; }

        public string Reason { get; }

        public bool IsTransient
        {
            get { return Kind == EyeSuiteDecodeFailureKind.ResourceExhausted; }
        }

        public override string ToString()
        {
            return Kind.ToString() + ": " + Reason;
        }
    }
}
