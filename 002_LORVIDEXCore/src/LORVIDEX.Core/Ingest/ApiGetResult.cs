namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The outcome of one polite request against the VM: the deserialized entity (null unless the
    /// request succeeded and the body held one), the HTTP status as a number, and why it failed.
    /// </summary>
    public sealed class ApiGetResult<T> where T : class
    {
        public ApiGetResult(T value, int statusCode, string failure)
        {
            Value = value;
            StatusCode = statusCode;
            Failure = value == null ? (failure ?? "empty") : null;
        }

        public T Value { get; }

        /// <summary>The numeric status: 0 when the request never produced one (timeout, DNS, refused).</summary>
        public int StatusCode { get; }

        /// <summary>Why this failed; null on success.</summary>
        public string Failure { get; }

        public bool Succeeded
        {
            get { return Value != null; }
        }
    }
}
