using System;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>What the DICOM connector has brought in lately, for the question asked before it is turned off.</summary>
    internal static class DicomSendHistoryService
    {
        /// <summary>
        /// How many scans (studies) devices sent to this PC by DICOM in the last <paramref name="days"/> days;
        /// -1 when the store cannot be read.
        /// </summary>
        public static async Task<int> CountConnectedScansAsync(int days)
        {
            try
            {
                return await LocalDicomIndexStore.Instance.CountStudiesReceivedSinceAsync(DateTimeOffset.UtcNow.AddDays(-days)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DICOM connected scans count failed", ex, null, null);
                return -1;
            }
        }
    }
}
