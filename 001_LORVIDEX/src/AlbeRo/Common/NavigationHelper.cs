using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo.Common
{
    /// <summary>
    /// The page-state helper of the standard UWP template's Common folder: a page calls
    /// <see cref="OnNavigatedTo"/> and <see cref="OnNavigatedFrom"/> from its own overrides and
    /// gets <see cref="LoadState"/> and <see cref="SaveState"/>. The state saved when a page is left
    /// is handed back to the same page in the back stack when the user returns to it; a new
    /// navigation to a page starts it without state.
    /// </summary>
    public class NavigationHelper
    {
        // The per-frame session state (page key → that page's state), kept for the lifetime of the frame.
        private static readonly ConditionalWeakTable<Frame, Dictionary<string, object>> sFrameStates =
            new ConditionalWeakTable<Frame, Dictionary<string, object>>();

        private readonly Page mPage;
        private string mPageKey;

        public NavigationHelper(Page page)
        {
            mPage = page ?? throw new ArgumentNullException(nameof(page));
        }

        /// <summary>Raised when the page is navigated to, with the navigation parameter and any saved state.</summary>
        public event LoadStateEventHandler LoadState;

        /// <summary>Raised when the page is left, to fill the state handed back on return.</summary>
        public event SaveStateEventHandler SaveState;

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            Frame frame = mPage.Frame;
            if (frame == null)
            {
                RaiseLoadState(new LoadStateEventArgs(e?.Parameter, null));
                return;
            }

            Dictionary<string, object> frameState = sFrameStates.GetOrCreateValue(frame);
            mPageKey = "Page-" + frame.BackStackDepth;

            if (e == null || e.NavigationMode == NavigationMode.New)
            {
                // A new page at this depth: forget the state of any page that was at this depth or deeper.
                string nextPageKey = mPageKey;
                int nextPageIndex = frame.BackStackDepth;
                while (frameState.Remove(nextPageKey))
                {
                    nextPageIndex++;
                    nextPageKey = "Page-" + nextPageIndex;
                }

                RaiseLoadState(new LoadStateEventArgs(e?.Parameter, null));
            }
            else
            {
                frameState.TryGetValue(mPageKey, out object pageState);
                RaiseLoadState(new LoadStateEventArgs(e.Parameter, pageState as Dictionary<string, object>));
            }
        }

        /// <summary>The arguments of the last LoadState raised (the navigation parameter of the page's current visit).</summary>
        public LoadStateEventArgs LastLoadState { get; private set; }

        private void RaiseLoadState(LoadStateEventArgs args)
        {
            LastLoadState = args;
            LoadState?.Invoke(this, args);
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            Frame frame = mPage.Frame;
            var pageState = new Dictionary<string, object>();
            SaveState?.Invoke(this, new SaveStateEventArgs(pageState));
            if (frame != null && mPageKey != null)
            {
                sFrameStates.GetOrCreateValue(frame)[mPageKey] = pageState;
            }
        }
    }

    public delegate void LoadStateEventHandler(object sender, LoadStateEventArgs e);

    public delegate void SaveStateEventHandler(object sender, SaveStateEventArgs e);

    public class LoadStateEventArgs : EventArgs
    {
        public LoadStateEventArgs(object navigationParameter, Dictionary<string, object> pageState)
        {
            NavigationParameter = navigationParameter;
            PageState = pageState;
        }

        /// <summary>The parameter given to Frame.Navigate when the page was requested.</summary>
        public object NavigationParameter { get; private set; }

        /// <summary>The state the page saved when it was last left; null on a new navigation.</summary>
        public Dictionary<string, object> PageState { get; private set; }
    }

    public class SaveStateEventArgs : EventArgs
    {
        public SaveStateEventArgs(Dictionary<string, object> pageState)
        {
            PageState = pageState;
        }

        /// <summary>The dictionary to fill with the page's state.</summary>
        public Dictionary<string, object> PageState { get; private set; }
    }
}
