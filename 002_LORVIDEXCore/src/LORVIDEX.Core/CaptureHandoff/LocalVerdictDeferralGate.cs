using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace LORVIDEX.Core.CaptureHandoff
{
    /// <summary>
    /// The working files a pass left on this PC for a local reason (nothing was sent): which kind of reason, since
    /// when and how often. A file that is sent or gone is forgotten with <see cref="Forget"/>.
    /// </summary>
    public static class LocalVerdictDeferralGate
    {
        public enum LocalOnlyKind
        {
            /// <summary>A companion sidecar whose image has not arrived.</summary>
            CompanionWithoutImages
        }

        public sealed class LocalVerdict
        {
            public LocalOnlyKind Kind { get; internal set; }
            public DateTimeOffset FirstUtc { get; internal set; }
            public DateTimeOffset LastUtc { get; internal set; }
            public int Count { get; internal set; }
        }

        private static readonly ConcurrentDictionary<string, LocalVerdict> sVerdicts = new ConcurrentDictionary<string, LocalVerdict>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Notes that the pass left <paramref name="workingFileName"/> on this PC for <paramref name="kind"/>.</summary>
        public static Task RecordLocalVerdictAsync(LocalOnlyKind kind, string workingFileName)
        {
            if (!string.IsNullOrWhiteSpace(workingFileName))
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                sVerdicts.AddOrUpdate(workingFileName,
                    _ => new LocalVerdict { Kind = kind, FirstUtc = now, LastUtc = now, Count = 1 },
                    (_, verdict) =>
                    {
                        lock (verdict)
                        {
                            verdict.Kind = kind;
                            verdict.LastUtc = now;
                            verdict.Count++;
                        }
                        return verdict;
                    });
            }
            return Task.CompletedTask;
        }

        /// <summary>The verdict noted for a working file; null when none.</summary>
        public static LocalVerdict TryGet(string workingFileName)
        {
            return workingFileName != null && sVerdicts.TryGetValue(workingFileName, out LocalVerdict verdict) ? verdict : null;
        }

        public static void Forget(string workingFileName)
        {
            if (workingFileName != null)
            {
                sVerdicts.TryRemove(workingFileName, out _);
            }
        }
    }
}
