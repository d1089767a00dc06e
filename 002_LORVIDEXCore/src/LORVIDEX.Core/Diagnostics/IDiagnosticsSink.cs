/*
 * Appends a diagnostic message under a source name, with an optional exception that defaults to
 * null.
 */
namespace LORVIDEX.Core.Diagnostics
{
    using System;
    using System.Threading.Tasks;

    public interface IDiagnosticsSink
    {
        Task AppendAsync(string source, string message, Exception exception = null);
    }
}
