using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Printing;

namespace AlbeRo
{
    /// <summary>
    /// Base of the pages that print (the gallery): it owns the PrintDocument and its registration
    /// with the view's PrintManager, the chosen print layout (photo size, scaling, photos per page)
    /// and the preview pages, and routes the system back request to <see cref="OnBackPressed"/>.
    /// The page overrides the print handlers to lay out its pages.
    /// </summary>
    public class BasePage : Page
    {
        public enum PhotoSize
        {
            ps4x6,
            ps5x7,
            ps8x10,
            psFullPage
        }

        public enum Scaling
        {
            sFit,
            sCrop,
            sNone,
            sShrinkToFit
        }

        public enum ImgsPerPage
        {
            x1,
            x2,
            x4,
            x8,
            x16
        }

        public enum PhotoPaperSelectionType
        {
            pstPlainPaper
        }

        /// <summary>The system back request as the page sees it; set Handled to keep the default (go back) from running.</summary>
        public class BackPressedEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }

        protected PrintDocument printDocument;
        protected IPrintDocumentSource printDocumentSource;

        /// <summary>Preview and print pages generated so far, by zero-based page number (the page guards it with its own lock when it generates pages off the UI thread).</summary>
        protected Dictionary<int, UIElement> pageCollection = new Dictionary<int, UIElement>();

        /// <summary>The layout the current pages were generated for.</summary>
        protected PageDescription currentPageDescription;

        /// <summary>Counts pagination requests, so a page generation can tell it was overtaken.</summary>
        protected long requestCount;

        protected PhotoSize print_PhotoSize = PhotoSize.ps4x6;
        protected Scaling print_PhotoScale = Scaling.sFit;
        protected ImgsPerPage print_ImgsPerPage = ImgsPerPage.x4;
        protected bool print_IsLandscape;
        protected int print_NumberOfPages;
        protected int print_NumberOfPhotos;
        protected string print_Practice = string.Empty;
        protected string print_Provider = string.Empty;

        /// <summary>The app's LocalSettings, where the page keeps its own choices.</summary>
        protected ApplicationDataContainer mAppSettings;

        private PrintManager mPrintManager;

        public BasePage()
        {
            mAppSettings = ApplicationData.Current.LocalSettings;
            Loaded += BasePage_Loaded;
            Unloaded += BasePage_Unloaded;
        }

        protected PrintDocument PrintDocument
        {
            get { return printDocument; }
        }

        protected IPrintDocumentSource PrintDocumentSource
        {
            get { return printDocumentSource; }
        }

        /// <summary>
        /// Creates the PrintDocument and registers for the view's print requests; a page that
        /// registers again replaces its earlier registration.
        /// </summary>
        protected virtual void RegisterForPrinting()
        {
            UnregisterForPrinting();

            printDocument = new PrintDocument();
            printDocumentSource = printDocument.DocumentSource;
            printDocument.Paginate += CreatePrintPreviewPages;
            printDocument.GetPreviewPage += GetPrintPreviewPage;
            printDocument.AddPages += AddPrintPages;

            mPrintManager = PrintManager.GetForCurrentView();
            mPrintManager.PrintTaskRequested += PrintTaskRequested;
        }

        /// <summary>Drops the print registration, so another page can register.</summary>
        protected virtual void UnregisterForPrinting()
        {
            if (mPrintManager != null)
            {
                mPrintManager.PrintTaskRequested -= PrintTaskRequested;
                mPrintManager = null;
            }

            if (printDocument != null)
            {
                printDocument.Paginate -= CreatePrintPreviewPages;
                printDocument.GetPreviewPage -= GetPrintPreviewPage;
                printDocument.AddPages -= AddPrintPages;
                printDocument = null;
                printDocumentSource = null;
            }

            pageCollection.Clear();
            currentPageDescription = null;
        }

        /// <summary>Creates the print task for the document; pages override it to add their options.</summary>
        protected virtual void PrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs e)
        {
            PrintTask printTask = null;
            printTask = e.Request.CreatePrintTask(Frame?.Content?.GetType().Name ?? "DradeZa", sourceRequested =>
            {
                sourceRequested.SetSource(printDocumentSource);
            });
        }

        /// <summary>Pagination: the page works out its layout and page count.</summary>
        protected virtual void CreatePrintPreviewPages(object sender, PaginateEventArgs e)
        {
            pageCollection.Clear();
            ((PrintDocument)sender).SetPreviewPageCount(Math.Max(1, print_NumberOfPages), PreviewPageCountType.Intermediate);
        }

        /// <summary>Hands the preview the page it asks for, when it has been generated.</summary>
        protected virtual void GetPrintPreviewPage(object sender, GetPreviewPageEventArgs e)
        {
            if (pageCollection.TryGetValue(e.PageNumber - 1, out UIElement page))
            {
                ((PrintDocument)sender).SetPreviewPage(e.PageNumber, page);
            }
        }

        /// <summary>Hands the printer every generated page.</summary>
        protected virtual void AddPrintPages(object sender, AddPagesEventArgs e)
        {
            var document = (PrintDocument)sender;
            for (int pageNumber = 0; pageNumber < pageCollection.Count; pageNumber++)
            {
                if (pageCollection.TryGetValue(pageNumber, out UIElement page))
                {
                    document.AddPage(page);
                }
            }
            document.AddPagesComplete();
        }

        /// <summary>The system back request; by default the frame goes back when it can.</summary>
        protected virtual Task OnBackPressed(BackPressedEventArgs e)
        {
            if (!e.Handled && Frame != null && Frame.CanGoBack)
            {
                e.Handled = true;
                Frame.GoBack();
            }
            return Task.CompletedTask;
        }

        private void BasePage_Loaded(object sender, RoutedEventArgs e)
        {
            SystemNavigationManager.GetForCurrentView().BackRequested += BasePage_BackRequested;
        }

        private void BasePage_Unloaded(object sender, RoutedEventArgs e)
        {
            SystemNavigationManager.GetForCurrentView().BackRequested -= BasePage_BackRequested;
            UnregisterForPrinting();
        }

        private async void BasePage_BackRequested(object sender, BackRequestedEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            e.Handled = true;
            await OnBackPressed(new BackPressedEventArgs());
        }
    }

    /// <summary>The geometry of one print layout, in device-independent pixels.</summary>
    public class PageDescription : IEquatable<PageDescription>
    {
        public Size Margin;
        public Size PageSize;
        public Size ViewablePageSize;
        public Size PictureViewSize;
        public Size CellSize;
        public bool IsContentCropped;

        public bool Equals(PageDescription other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return Margin == other.Margin
                && PageSize == other.PageSize
                && ViewablePageSize == other.ViewablePageSize
                && PictureViewSize == other.PictureViewSize
                && CellSize == other.CellSize
                && IsContentCropped == other.IsContentCropped;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PageDescription);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Margin, PageSize, ViewablePageSize, PictureViewSize, CellSize, IsContentCropped);
        }
    }

    /// <summary>The preview page shown when the chosen photo size does not fit on the paper.</summary>
    public sealed class PrintPreviewUnavailable : Grid
    {
        public PrintPreviewUnavailable(Size paperSize, Size printableSize)
        {
            Width = paperSize.Width;
            Height = paperSize.Height;
            Background = new SolidColorBrush(Windows.UI.Colors.White);

            Children.Add(new Border
            {
                Width = printableSize.Width,
                Height = printableSize.Height,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Windows.UI.Colors.Gray),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "Print preview is unavailable: the photo does not fit on the selected paper. Pick a smaller photo size or larger paper.",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(24),
                    Foreground = new SolidColorBrush(Windows.UI.Colors.Black)
                }
            });
        }
    }
}
