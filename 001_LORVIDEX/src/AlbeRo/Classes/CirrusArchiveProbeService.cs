using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Tests a CIRRUS folder typed on the settings page (the chosen folder when nothing is typed): whether it is the
    /// archive, and how many folders of scans it holds.
    /// </summary>
    internal static class CirrusArchiveProbeService
    {
        public static async Task<CirrusProbeResult> ProbeAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return await CirrusConnectorService.Instance.TryProbeAsync().ConfigureAwait(false);
            }
            Stopwatch watch = Stopwatch.StartNew();
            CirrusProbeResult result = new CirrusProbeResult
            {
                ProbedPath = path,
                ArchivePath = path,
                IsDriveLetterPath = CirrusConnectorService.IsDriveLetterPath(path),
                PathIsDriveAddressed = CirrusConnectorService.IsDriveLetterPath(path)
            };
            try
            {
                StorageFolder folder = await CirrusGuard.RunAsync<StorageFolder>(
                    ct => StorageFolder.GetFolderFromPathAsync(path).AsTask(ct),
                    CirrusArchiveLayout.LookupTimeout, "probe typed path", CancellationToken.None).ConfigureAwait(false);
                CirrusArchiveLayout.Resolution resolution = await CirrusArchiveLayout.ResolveAsync(folder, CancellationToken.None).ConfigureAwait(false);
                result.Shape = resolution.Shape;
                result.Buckets = resolution.Buckets;
                result.Detail = resolution.Detail;
                if (!resolution.Ok)
                {
                    result.Sentence = resolution.ProblemSentence;
                    return result;
                }
                result.Ok = true;
                result.ArchivePath = resolution.DataFiles.Path;
                result.Sentence = resolution.Buckets == 0
                    ? "DradeZa can read the CIRRUS archive. It has no scans yet."
                    : string.Format(CultureInfo.CurrentCulture, "DradeZa can read the CIRRUS archive ({0:N0} folders of scans).", resolution.Buckets);
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Sentence = CirrusArchiveLayout.SentenceFor(CirrusIoFailure.Classify(ex));
                result.Detail = "phase=typed-path " + CirrusIoFailure.Describe(ex);
            }
            finally
            {
                result.ElapsedMs = watch.ElapsedMilliseconds;
            }
            return result;
        }

        /// <summary>Writes the test's sentence and its warnings into a text block on the page.</summary>
        public static void AppendTo(this CirrusProbeResult probe, TextBlock target)
        {
            if (probe == null || target == null)
            {
                return;
            }
            string text = probe.Sentence ?? string.Empty;
            if (probe.Warnings != null && probe.Warnings.Count > 0)
            {
                text += (text.Length > 0 ? Environment.NewLine : string.Empty) + string.Join(Environment.NewLine, probe.Warnings);
            }
            target.Text = string.IsNullOrEmpty(target.Text) ? text : target.Text + Environment.NewLine + text;
        }
    }
}
