using System;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>What the file name parser needs from the app around it.</summary>
    public interface IFilenameParserHost
    {
        bool IsDebugLoggingEnabled { get; }

        Task<string> TryReadImageTitleAsync();

        Task<DateTimeOffset> TryReadImageDateTakenAsync();

        FilenameParserDeviceMatch TryMatchConfiguredDeviceTag(string fileNameLower);

        Task WriteErrorLogAsync(string category, string message, string details);

        void LogParseFailure(string message, Exception exception);
    }

    /// <summary>What the PRN parser needs from the app around it.</summary>
    public interface IPrnParserHost
    {
        void LogNonHfaDetected();
    }
}
