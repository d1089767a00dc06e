using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo
{
    /// <summary>
    /// The live tower (the progress ring and caption the pages show), the activity notice and the
    /// shot overlay: posted from any thread, applied on the UI thread.
    /// </summary>
    public sealed partial class App : Application
    {
        private const int ACTIVITY_NOTICE_VISIBLE_MS = 8000;
        private const int LiveTowerWrapLength = 40;

        private static int aLiveTowerGeneration;
        private static int aActivityNoticeGeneration;
        private static Popup sActivityNoticePopup;

        private static ProgressRing sLiveTowerProgressRing;
        private static TextBlock sLiveTowerProgressText;
        private static Grid sLiveTowerProgressTextGrid;
        private static Grid sShotOverlayContainerGrid;
        private static Grid sShotOverlayImageGrid;
        private static Image sShotOverlayImage;
        private static BitmapImage sShotOverlayImageSource;

        // The elements are created on first use, which is on the UI thread.
        public static ProgressRing aLiveTowerProgressRing
        {
            get { return sLiveTowerProgressRing ?? (sLiveTowerProgressRing = new ProgressRing { Width = 20, Height = 20 }); }
        }

        public static TextBlock aLiveTowerProgressText
        {
            get { return sLiveTowerProgressText ?? (sLiveTowerProgressText = new TextBlock { VerticalAlignment = VerticalAlignment.Center }); }
        }

        public static Grid aLiveTowerProgressTextGrid
        {
            get { return sLiveTowerProgressTextGrid ?? (sLiveTowerProgressTextGrid = new Grid()); }
        }

        public static Grid aShotOverlayContainerGrid
        {
            get { return sShotOverlayContainerGrid ?? (sShotOverlayContainerGrid = new Grid { Visibility = Visibility.Collapsed }); }
        }

        public static Grid aShotOverlayImageGrid
        {
            get { return sShotOverlayImageGrid ?? (sShotOverlayImageGrid = new Grid()); }
        }

        public static Image aShotOverlayImage
        {
            get { return sShotOverlayImage ?? (sShotOverlayImage = new Image { Stretch = Stretch.Uniform }); }
        }

        /// <summary>The picture the shot overlay shows (the last captured shot).</summary>
        public static BitmapImage aShotOverlayImageSource
        {
            get { return sShotOverlayImageSource ?? (sShotOverlayImageSource = new BitmapImage()); }
        }

        /// <summary>
        /// Shows a caption in the live tower, from any thread. <paramref name="ensureVisible"/> opens
        /// it in a popup when no page shows the tower; <paramref name="timeOut"/> clears it after a while.
        /// </summary>
        public static void PostLiveTower(bool isActive = false, string progText = "", bool ensureVisible = false, bool timeOut = false)
        {
            _ = UpdateLiveTower(isActive, progText, timeOut, ensureVisible);
        }

        /// <summary>As <see cref="PostLiveTower"/>, finishing when the caption has been applied.</summary>
        public static async Task UpdateLiveTower(bool isActive = false, string progText = "", bool timeOut = false, bool ensureVisible = false)
        {
            try
            {
                CoreWindow window = CoreApplication.MainView.CoreWindow;
                if (window == null)
                {
                    return;
                }

                Func<bool> isCurrent = () => CoreApplication.MainView.CoreWindow == window;
                await window.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    () => ApplyLiveTowerUpdate(isCurrent, isActive, progText ?? string.Empty, ensureVisible, timeOut));
            }
            catch
            {
                // The tower is optional; no window (or a closing one) is not an error.
            }
        }

        /// <summary>
        /// Shows the activity notice (a patient or image came in or changed), from any thread;
        /// tapping it opens the patient's gallery, or the web app when there is no patient.
        /// </summary>
        public static void PostActivityMessage(bool newPatient, string activityMessage, string data, Guid patientId = default(Guid), Guid? imgId = null)
        {
            try
            {
                CoreWindow window = CoreApplication.MainView.CoreWindow;
                if (window == null)
                {
                    return;
                }

                Func<bool> isCurrent = () => CoreApplication.MainView.CoreWindow == window;
                _ = DisplayActivityMessageAsync(newPatient, activityMessage, data, patientId, imgId, isCurrent);
            }
            catch
            {
            }
        }

        /// <summary>Shows the activity notice for a patient and waits until it is on screen.</summary>
        public static Task DisplayActivityMessage(bool newPatient, string activityMessage, string data, Guid patientId)
        {
            CoreWindow window = CoreApplication.MainView.CoreWindow;
            return DisplayActivityMessageAsync(newPatient, activityMessage, data, patientId, null, () => CoreApplication.MainView.CoreWindow == window);
        }

        /// <summary>Shows (after a capture, when the setting is on) or hides the last shot over the window.</summary>
        public static async Task ShowShotOverlayImage(bool show)
        {
            try
            {
                CoreWindow window = CoreApplication.MainView.CoreWindow;
                if (window == null)
                {
                    return;
                }

                await window.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    using (EnterUiSection("ShowShotOverlayImage"))
                    {
                        Grid container = aShotOverlayContainerGrid;
                        Grid imageGrid = aShotOverlayImageGrid;
                        if (show && aShowShotOverlay)
                        {
                            if (aShotOverlayImage.Source == null)
                            {
                                aShotOverlayImage.Source = aShotOverlayImageSource;
                            }
                            if (!imageGrid.Children.Contains(aShotOverlayImage))
                            {
                                imageGrid.Children.Add(aShotOverlayImage);
                            }
                            if (!container.Children.Contains(imageGrid))
                            {
                                container.Children.Add(imageGrid);
                            }
                            container.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            container.Children.Remove(imageGrid);
                            container.Visibility = Visibility.Collapsed;
                        }
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>Long captions wrap onto two lines; short ones stay on one.</summary>
        private static void ApplyLiveTowerTextLayout(string progText)
        {
            TextBlock text = aLiveTowerProgressText;
            bool isLong = (progText ?? string.Empty).Length > LiveTowerWrapLength;
            text.TextWrapping = isLong ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap;
            text.MaxLines = isLong ? 2 : 1;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        /// <summary>True when the tower caption is part of the window's content (a page shows it).</summary>
        private static bool IsLiveTowerTextInLiveTree()
        {
            UIElement root = Window.Current?.Content;
            if (root == null)
            {
                return false;
            }

            DependencyObject node = aLiveTowerProgressText;
            while (node != null)
            {
                if (ReferenceEquals(node, root))
                {
                    return true;
                }
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        /// <summary>Shows the caption in a popup at the top right of the window.</summary>
        private static Popup ShowLiveTowerNoticePopup(string progText)
        {
            Rect bounds = Window.Current.Bounds;
            var notice = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                MaxWidth = 420,
                Child = new TextBlock
                {
                    Text = progText ?? string.Empty,
                    Foreground = new SolidColorBrush(Colors.White),
                    TextWrapping = TextWrapping.WrapWholeWords
                }
            };
            var popup = new Popup
            {
                Child = notice,
                HorizontalOffset = Math.Max(0, bounds.Width - 440),
                VerticalOffset = 12
            };
            popup.IsOpen = true;
            return popup;
        }

        /// <summary>Opens the activity notice at the bottom right of the window, replacing any open one.</summary>
        private static void ShowActivityNotice(bool newPatient, string activityMessage, string data, Guid patientId, Guid? imgId, Func<bool> isCurrent)
        {
            HideActivityNotice();

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = activityMessage ?? string.Empty,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                TextWrapping = TextWrapping.WrapWholeWords
            });
            if (!string.IsNullOrWhiteSpace(data))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = data,
                    Foreground = new SolidColorBrush(Colors.White),
                    TextWrapping = TextWrapping.WrapWholeWords
                });
            }

            var notice = new Border
            {
                Background = new SolidColorBrush(newPatient ? Color.FromArgb(0xF0, 0x1E, 0x7A, 0x46) : Color.FromArgb(0xF0, 0x1F, 0x4E, 0x8C)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 10, 14, 10),
                Width = 360,
                Child = panel
            };
            notice.Tapped += CreateActivityNoticeTappedHandler(isCurrent, patientId, imgId, Window.Current?.Content as Frame);

            Rect bounds = Window.Current.Bounds;
            sActivityNoticePopup = new Popup
            {
                Child = notice,
                HorizontalOffset = Math.Max(0, bounds.Width - 380),
                VerticalOffset = Math.Max(0, bounds.Height - 140)
            };
            sActivityNoticePopup.IsOpen = true;
        }

        private static void HideActivityNotice()
        {
            Popup popup = sActivityNoticePopup;
            sActivityNoticePopup = null;
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
