using System;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace AlbeRo.Classes
{
    internal static class UiThreadAwaitExtensions
    {
        /// <summary>
        /// Awaited, the rest of the caller runs on the UI thread: at once when it is already there (or there is no
        /// window), else queued to the window's dispatcher. <paramref name="step"/> names what runs next.
        /// </summary>
        public static UiThreadAwaitable BeRunOnAwaitAsync(this string step)
        {
            CoreDispatcher dispatcher;
            try
            {
                dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            }
            catch (Exception)
            {
                dispatcher = null;
            }
            return new UiThreadAwaitable(dispatcher, step);
        }
    }

    internal readonly struct UiThreadAwaitable : INotifyCompletion
    {
        private readonly CoreDispatcher mDispatcher;

        internal UiThreadAwaitable(CoreDispatcher dispatcher, string step)
        {
            mDispatcher = dispatcher;
            Step = step;
        }

        /// <summary>What runs once on the UI thread.</summary>
        public string Step { get; }

        public UiThreadAwaitable GetAwaiter()
        {
            return this;
        }

        public bool IsCompleted
        {
            get { return mDispatcher == null || mDispatcher.HasThreadAccess; }
        }

        public void OnCompleted(Action continuation)
        {
            _ = mDispatcher.RunAsync(CoreDispatcherPriority.Normal, () => continuation());
        }

        public void GetResult()
        {
        }
    }
}
