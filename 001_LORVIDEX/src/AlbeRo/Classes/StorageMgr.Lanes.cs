using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace AlbeRo.Classes
{
    /// <summary>The step of the unsaved-patient retry that threw (the retry's trace keeps the first error of each).</summary>
    public enum UnsavedPatientRetryErrorStep
    {
        Lookup,
        Create,
        Persist,
        Insert
    }

    /// <summary>What driving one Uploading record did, and so how the resume pass goes on with it.</summary>
    public enum UploadingRecordStep
    {
        /// <summary>Its files went up (or go up now) and it is inserted.</summary>
        UploadThenInsert,
        /// <summary>An upload of it is in flight in this process: left alone.</summary>
        SkippedInFlight,
        /// <summary>A background upload of it is still running: left alone.</summary>
        SkippedUploadRunning,
        /// <summary>Moved to the review folder.</summary>
        MovedToReview,
        /// <summary>Moved to the cloud's unassigned list.</summary>
        MovedCloudUnassigned,
        /// <summary>Its files are up already: only the record is inserted.</summary>
        InsertOnly,
        /// <summary>The unassigned image's blobs completed: upload the rest and insert.</summary>
        UnassignedBlobsCompleted
    }

    public partial class StorageMgr
    {
        /// <summary>Runs <paramref name="step"/> on the UI thread (at once when already there or when there is no window).</summary>
        private static async Task RunOnUiThreadAsync(Func<Task> step)
        {
            CoreDispatcher dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            if (dispatcher == null || dispatcher.HasThreadAccess)
            {
                await step();
                return;
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    await step();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            await done.Task;
        }
    }
}
