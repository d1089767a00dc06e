using System.Collections.ObjectModel;
using System.ComponentModel;
using AlbeRo.Classes;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Heidelberg;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    /// <summary>
    /// The rows the settings page's device lists show (HEYEX scans, IMAGEnet 5 roots, images and activity, CellChek patients
    /// and their lines, CIRRUS parked items, HEYEX servers found) and the collections that hold them.
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        private readonly ObservableCollection<HeyexRowVm> mHeyexRows = new ObservableCollection<HeyexRowVm>();
        private readonly ObservableCollection<HeyexFoundVm> mHeyexFound = new ObservableCollection<HeyexFoundVm>();
        private readonly ObservableCollection<CellChekPatientVm> mCellChekPatients = new ObservableCollection<CellChekPatientVm>();
        private readonly ObservableCollection<ImageNet5RootRowVm> mImageNet5Roots = new ObservableCollection<ImageNet5RootRowVm>();
        private readonly ObservableCollection<ImageNet5ImageRowVm> mImageNet5Images = new ObservableCollection<ImageNet5ImageRowVm>();
        private readonly ObservableCollection<ImageNet5ActivityRowVm> mImageNet5Activity = new ObservableCollection<ImageNet5ActivityRowVm>();
        private readonly ObservableCollection<CirrusParkedRowVm> mCirrusParkedRows = new ObservableCollection<CirrusParkedRowVm>();

        /// <summary>A row whose shown values can change: raises PropertyChanged for what it sets.</summary>
        public abstract class RowVm : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            protected void Set<T>(ref T field, T value, string name)
            {
                if (!Equals(field, value))
                {
                    field = value;
                    Raise(name);
                }
            }
        }

        /// <summary>One HEYEX scan in the browse list.</summary>
        public sealed partial class HeyexRowVm : RowVm
        {
            private bool mIsSelected;
            private string mStatusText;
            private SolidColorBrush mStatusBrush;
            private HeyexBrowseStatus mStatus;

            public HeyexBrowseRow Row { get; set; }
            public int Sid { get; set; }
            public string Exam { get; set; }
            public string ExamTooltip { get; set; }
            public string Patient { get; set; }
            public string HeyexId { get; set; }
            public string Dob { get; set; }
            public string Eye { get; set; }
            public string Scans { get; set; }
            public string Device { get; set; }
            public string Tooltip { get; set; }
            public bool CanImport { get; set; }
            public HeyexSeriesIndexEntry Entry => Row?.Entry;

            public bool IsSelected { get => mIsSelected; set => Set(ref mIsSelected, value, nameof(IsSelected)); }
            public string StatusText { get => mStatusText; set => Set(ref mStatusText, value, nameof(StatusText)); }
            public SolidColorBrush StatusBrush { get => mStatusBrush; set => Set(ref mStatusBrush, value, nameof(StatusBrush)); }
            public HeyexBrowseStatus Status { get => mStatus; set => Set(ref mStatus, value, nameof(Status)); }

            /// <summary>True when the row shows the same cells as the other (then only unshown state is taken over).</summary>
            public bool SameCells(HeyexRowVm other)
            {
                return other != null && Sid == other.Sid && Exam == other.Exam && ExamTooltip == other.ExamTooltip
                    && Patient == other.Patient && HeyexId == other.HeyexId && Dob == other.Dob && Eye == other.Eye
                    && Scans == other.Scans && Device == other.Device && Tooltip == other.Tooltip
                    && CanImport == other.CanImport && StatusText == other.StatusText && Status == other.Status;
            }

            /// <summary>Takes over the state the cells do not show: the browse row and the selection.</summary>
            public void TakeStateFrom(HeyexRowVm other)
            {
                Row = other.Row;
                IsSelected = other.IsSelected;
            }

            /// <summary>Shows what the import made of this scan.</summary>
            public void ApplyImportOutcome(HeyexImportOutcome outcome)
            {
                string detail = string.IsNullOrWhiteSpace(outcome.Detail) ? string.Empty : " (" + outcome.Detail + ")";
                switch (outcome.Result)
                {
                    case HeyexImportResult.Imported:
                    case HeyexImportResult.AlreadyImported:
                        Status = HeyexBrowseStatus.Imported;
                        StatusText = (outcome.Result == HeyexImportResult.Imported ? "Imported" : "Already imported") + detail;
                        StatusBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x9F, 0xD4, 0x9F));
                        IsSelected = false;
                        break;
                    case HeyexImportResult.Held:
                        StatusText = "Held: still being written" + detail;
                        StatusBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF0, 0xD0, 0x80));
                        break;
                    default:
                        StatusText = outcome.Result.ToString() + detail;
                        StatusBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A));
                        break;
                }
            }

            /// <summary>Shows the row's cloud answer again (its status and text are recomputed by the page).</summary>
            public void RefreshCloud()
            {
                Raise(nameof(StatusText));
                Raise(nameof(StatusBrush));
                Raise(nameof(Status));
                Raise(nameof(IsSelected));
            }
        }

        /// <summary>A HEYEX server share found on the network.</summary>
        public sealed class HeyexFoundVm
        {
            public HeyexServerCandidate Candidate { get; set; }
            public string Description { get; set; }
            public string UseTooltip { get; set; }
            public string AutomationId { get; set; }
        }

        /// <summary>One CellChek patient with the lines of its pictures and reports.</summary>
        public sealed class CellChekPatientVm : RowVm
        {
            private Visibility mLinesVisibility = Visibility.Visible;

            public CellChekBrowsePatient Patient { get; set; }
            public ObservableCollection<CellChekLineVm> Lines { get; } = new ObservableCollection<CellChekLineVm>();
            public Visibility LinesVisibility { get => mLinesVisibility; set => Set(ref mLinesVisibility, value, nameof(LinesVisibility)); }
            public string Key => Patient?.Key;
            public string Name => Patient?.DisplayName;

            /// <summary>Shows the patient's card and each line again.</summary>
            public void Refresh()
            {
                Raise(nameof(Name));
                foreach (CellChekLineVm line in Lines)
                {
                    line.Refresh();
                }
            }
        }

        /// <summary>One CellChek picture (or the report of an exam) of a patient.</summary>
        public sealed class CellChekLineVm : RowVm
        {
            public CellChekPatientVm Owner { get; set; }
            public CellChekBrowsePicture Picture { get; set; }
            public CellChekReportLine Report { get; set; }
            public string ExamTime { get; set; }
            public string ExamTimeTooltip { get; set; }
            public string ExamNumber { get; set; }
            public string Eye { get; set; }
            public string Results { get; set; }
            public string ResultsTooltip { get; set; }
            public string Key => Picture != null ? Picture.Key : Report?.Key;
            public CellChekBrowsePatient Patient => Owner?.Patient;
            public bool IsReport => Report != null;
            public string LogText => Picture != null ? Picture.LogText : Report?.LogText;

            private string mStatus;
            private string mStatusDetail;
            public string Status { get => mStatus; set => Set(ref mStatus, value, nameof(Status)); }
            public string StatusDetail { get => mStatusDetail; set => Set(ref mStatusDetail, value, nameof(StatusDetail)); }

            /// <summary>The hand-sent state of the picture or report this line shows.</summary>
            public CellChekManualSend ManualSend
            {
                get => Picture != null ? Picture.ManualSend : Report?.ManualSend;
                set
                {
                    if (Picture != null) { Picture.ManualSend = value; }
                    else if (Report != null) { Report.ManualSend = value; }
                    Raise(nameof(ManualSend));
                }
            }

            public void Refresh()
            {
                Raise(string.Empty);
            }
        }

        /// <summary>One IMAGEnet 5 root folder the studies name, with its grant state.</summary>
        public sealed class ImageNet5RootRowVm : RowVm
        {
            public string DeclaredLocation { get; set; }
            public string UsageLabel { get; set; }
            public string Location { get; set; }
            public string StateText { get; set; }
            public string GrantLabel { get; set; }
            public bool NeedsGrant { get; set; }
            public int ChildCount { get; set; }
            public bool IsParent { get; set; }
            public bool IsNeeded { get; set; }
            public bool IsOptional { get; set; }

            private bool mGrantBusy;
            public bool GrantBusy { get => mGrantBusy; set => Set(ref mGrantBusy, value, nameof(GrantBusy)); }
        }

        /// <summary>One IMAGEnet 5 image or OCT in the browse list.</summary>
        public sealed partial class ImageNet5ImageRowVm : RowVm
        {
            private bool mIsSelected;
            private string mStatusText;
            private SolidColorBrush mStatusBrush;

            private string mInDradeZa;

            public ImageNet5BrowseItem Item { get; set; }
            public bool CanImport => Item != null && !Item.AlreadyImported && Item.FileReachable;
            public string InDradeZa { get => mInDradeZa; set => Set(ref mInDradeZa, value, nameof(InDradeZa)); }
            public bool IsSelected { get => mIsSelected; set => Set(ref mIsSelected, value, nameof(IsSelected)); }
            public string StatusText { get => mStatusText; set => Set(ref mStatusText, value, nameof(StatusText)); }
            public SolidColorBrush StatusBrush { get => mStatusBrush; set => Set(ref mStatusBrush, value, nameof(StatusBrush)); }
        }

        /// <summary>One line of the IMAGEnet 5 activity list.</summary>
        public sealed class ImageNet5ActivityRowVm
        {
            public string When { get; set; }
            public string Kind { get; set; }
            public string Mrn { get; set; }
            public string Eye { get; set; }
            public string Result { get; set; }
        }

        /// <summary>One CIRRUS scan or file parked (not sent), with why.</summary>
        public sealed class CirrusParkedRowVm : RowVm
        {
            private bool mCanReset = true;
            private string mResetText = "Try again";
            public bool CanReset { get => mCanReset; set => Set(ref mCanReset, value, nameof(CanReset)); }
            public string ResetText { get => mResetText; set => Set(ref mResetText, value, nameof(ResetText)); }

            public string Key { get; set; }
            public string What { get; set; }
            public string Day { get; set; }
            public string Eye { get; set; }
            public string Reason { get; set; }
        }
    }
}
