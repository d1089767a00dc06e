using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using LORVIDEX.Core.Net;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The gallery's state that its pieces share: the patient's images, the selection, the view, the FA timer, the OCT and pair caches.</summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private NavigationHelper navigationHelper;
        private CameraMgr mCameraMgr;

        private ObservableCollection<Img> mImgs = new ObservableCollection<Img>();
        private ObservableCollection<Img> mSelectedImgs = new ObservableCollection<Img>();
        private List<Img> mAllGalleryThumbs = new List<Img>();
        private List<Img> dirtyImgs = new List<Img>();
        private Img mSelectedImg;
        private Image mSelectedImageElement;
        private NotifyCollectionChangedEventHandler mImgs_CollectionChanged;
        private NotifyCollectionChangedEventHandler mSelectedImgs_CollectionChanged;
        private ObservableCollection<string> mImgTypes = new ObservableCollection<string>();
        private ObservableCollection<long> mCaptureDates = new ObservableCollection<long>();

        private ViewModes mViewMode;
        private ScrollViewer mGalleryScrollViewer;
        private List<ScrollViewer> mSyncedScrollViewers = new List<ScrollViewer>();
        private bool mIsSyncEnabled;
        private int mSettledViewerSyncRequestId;
        private bool mFromGalleryGridViewDrop;
        private bool mIsProgrammaticThumbnailSelectionChange;
        private DateTimeOffset mSuppressRightTapUntil = DateTimeOffset.MinValue;

        private bool mIsMousePanning;
        private bool mIsMousePanPending;
        private bool mMousePanUsesRightButton;
        private uint mMousePanPointerId;
        private FrameworkElement mMousePanInteractionElement;
        private ScrollViewer mMousePanScrollViewer;

        private DispatcherTimer mFATimer;
        private Grid mGridPictureStyleContent;
        private string mStatusTimeBarText = string.Empty;

        private bool mIsThumbnailPairSessionActive;
        private int mPairButtonRefreshRequestId;
        private List<Img> mPairRefreshWarmedImgs = new List<Img>();
        private Dictionary<Guid, ThumbnailPairVerdict> mThumbnailPairAvailabilityCache = new Dictionary<Guid, ThumbnailPairVerdict>();
        private Dictionary<Guid, Task<bool>> mThumbnailPairAvailabilityTasks = new Dictionary<Guid, Task<bool>>();

        private Dictionary<Guid, TaskCompletionSource<bool>> mOctDataLoadingSignals = new Dictionary<Guid, TaskCompletionSource<bool>>();
        private Dictionary<Guid, TaskCompletionSource<bool>> mDicomIdentityLoadingSignals = new Dictionary<Guid, TaskCompletionSource<bool>>();
        private TransientRetryPolicy mOctThumbnailRetryPolicy = new TransientRetryPolicy();
        private HashSet<Guid> mOctThumbnailWarmupCandidateIds = new HashSet<Guid>();
        private HashSet<Guid> mOctThumbnailWarmupQueuedIds = new HashSet<Guid>();
        private HashSet<Guid> mOctThumbnailWarmupActiveIds = new HashSet<Guid>();
        private HashSet<Guid> mOctThumbnailWarmupCompletedIds = new HashSet<Guid>();
        private HashSet<Guid> mOctThumbnailWarmupRetryIds = new HashSet<Guid>();
        private bool mIsSynchronizingFrameSelection;
        private string mPendingOctReferenceOverlayReason = "unspecified";
        private bool mOctReferenceOverlayUpdatePending;
        private SemaphoreSlim mOctReferenceOverlayUpdateLock = new SemaphoreSlim(1, 1);
        private string mLastOctReferenceOverlayDiagnosticSignature = string.Empty;
        private int mSettledOctReferenceOverlayRequestId;

        private int mTrialKitSendWatchSequence;
        private bool mAreTrialVisitBaselineActionsLocked;

        /// <summary>The camera / FA status line of the status bar.</summary>
        private string StatusTimeBarText
        {
            get { return mStatusTimeBarText; }
            set
            {
                mStatusTimeBarText = value ?? string.Empty;
                if (txtStatus != null)
                {
                    txtStatus.Text = mStatusTimeBarText;
                }
            }
        }
    }
}
