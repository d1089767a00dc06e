/*
 * Appends one tab-separated diagnostic line per call (timestamp, source, message, exception type
 * and message) to a single log file. A one-slot semaphore makes concurrent callers write one at a
 * time. Before each write it creates the directory and, once the file reaches the size limit,
 * moves it to a ".previous" sibling, so at most one older file is kept. IO failures are swallowed
 * rather than passed to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
    public sealed class FileDiagnosticsLog : IDiagnosticsSink
    {
        private readonly string mLogFilePath;
        private readonly long mMaxLengthBytes;
        private readonly SemaphoreSlim mWriteGate = new SemaphoreSlim(1, 1);

        public FileDiagnosticsLog(string logFilePath, long maxLengthBytes = 5 * 1024 * 1024)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
                throw new ArgumentNullException("logFilePath");

            mLogFilePath = logFilePath;
            // A zero or negative limit falls back to 5 MiB, which is 5,242,880 bytes.
            mMaxLengthBytes = maxLengthBytes > 0 ? maxLengthBytes : 5 * 1024 * 1024;
        }

        public string LogFilePath => mLogFilePath;

        public async Task AppendAsync(string source, string message, Exception exception = null)
        {
            // The slot is released in the finally block, so a failed write cannot leave later
            // callers waiting forever.
            await mWriteGate.WaitAsync().ConfigureAwait(false);

            try
            {
                var Directory = Path.GetDirectoryName(mLogFilePath);
                if (!string.IsNullOrWhiteSpace(Directory))
                    System.IO.Directory.CreateDirectory(Directory);

                RotateIfNeeded();

                // Sanitized fields keep each entry on one line with exactly four tab-separated
                // fields; with no exception the last field is empty.
                var Line = string.Join(
                    "\t",
                    DateTimeOffset.Now.ToString("o"),
                    Sanitize(source) ?? "(none)",
                    Sanitize(message) ?? string.Empty,
                    exception == null
                        ? string.Empty
                        : exception.GetType().Name + ": " + Sanitize(exception.Message));

                using (var Writer = new StreamWriter(mLogFilePath, append: true, encoding: Encoding.UTF8))
                    await Writer.WriteLineAsync(Line).ConfigureAwait(false);
            }
            catch
            {
                // Diagnostics must never turn a failed IO operation into a second failure.
            }
            finally
            {
                mWriteGate.Release();
            }
        }

        private void RotateIfNeeded()
        {
            try
            {
                var Info = new FileInfo(mLogFilePath);

                // Rotation starts at the limit itself, so a file of exactly 5,242,880 bytes is
                // moved.
                if (!Info.Exists || Info.Length < mMaxLengthBytes)
                    return;

                var PreviousPath = mLogFilePath + ".previous";

                // File.Move fails if the target exists, so the old copy is deleted first.
                if (File.Exists(PreviousPath))
                    File.Delete(PreviousPath);

                File.Move(mLogFilePath, PreviousPath);
            }
            catch
            {
                // A locked log must not stop the line from being written.
            }
        }

        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // For example, " a\tb\r\n" becomes "a b".
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
