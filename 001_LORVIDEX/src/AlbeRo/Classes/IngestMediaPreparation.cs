using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The display PNG and thumbnail an intake makes for a new image: a later rebuild of the same image's media
    /// (EnsureIngestMediaReadyAsync) joins a preparation that runs or ran this session instead of making them again.
    /// </summary>
    internal static class IngestMediaPreparation
    {
        private const int MaxRemembered = 2000;

        private static readonly object sLock = new object();
        private static readonly Dictionary<Guid, TaskCompletionSource<bool>> sPreparations = new Dictionary<Guid, TaskCompletionSource<bool>>();
        private static readonly Queue<Guid> sOrder = new Queue<Guid>();

        /// <summary>One preparation under way; disposing it marks it done.</summary>
        public sealed class Handle : IDisposable
        {
            private readonly TaskCompletionSource<bool> mDone;

            internal Handle(TaskCompletionSource<bool> done)
            {
                mDone = done;
            }

            public void Dispose()
            {
                mDone.TrySetResult(true);
            }
        }

        /// <summary>Starts the preparation of <paramref name="imageId"/>'s media.</summary>
        public static Handle Begin(Guid imageId)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sLock)
            {
                if (!sPreparations.ContainsKey(imageId))
                {
                    sOrder.Enqueue(imageId);
                    while (sOrder.Count > MaxRemembered)
                    {
                        sPreparations.Remove(sOrder.Dequeue());
                    }
                }
                sPreparations[imageId] = done;
            }
            return new Handle(done);
        }

        /// <summary>Waits for the preparation of <paramref name="imageId"/> when one runs or ran; false when there was none.</summary>
        public static async Task<bool> JoinAsync(Guid imageId)
        {
            TaskCompletionSource<bool> done;
            lock (sLock)
            {
                if (!sPreparations.TryGetValue(imageId, out done))
                {
                    return false;
                }
            }
            return await done.Task.ConfigureAwait(false);
        }
    }
}
