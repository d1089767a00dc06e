/*
 * Runs the app's launch sequence between waiting on an activation gate and releasing it: it starts
 * background services, builds or reuses the root Frame, and shows the main window. A new Frame
 * gets a background, suspension registration, navigation handlers and interaction-time tracking,
 * and after a termination it tries to restore saved navigation state; the login page is shown only
 * when the frame has no content. After activation it reads the package version and display name,
 * prepares the shared image-overlay elements, and creates and caches the app-data folders. It then
 * initializes the local DICOM index, storage commitment and worklist stores in that order. A
 * failure in one of those three is written as a support diagnostic and launch continues, while any
 * other failure is traced and rethrown, with the gate released either way.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;

namespace AlbeRo
{
    public sealed partial class App : Application
    {
        private async Task LaunchCoreAsync(string activationSource, ApplicationExecutionState previousExecutionState, string arguments)
        {
            // The wait sits outside the try, so a failed wait never reaches the finally and never
            // releases a gate it did not enter.
            await this._activationGate.WaitAsync();

            try
            {
                try
                {
                    // The returned task is discarded, so launch continues while the health service
                    // starts, and its failures do not surface here.
                    _ = ClientHealthService.Instance.StartAsync(activationSource);
                    AlbeRo.Classes.PresenceBeaconService.Start();
                    AlbeRo.Classes.TrialKitJournalMirrorService.Start();
                    AppendStartupTrace($"{activationSource} started. PreviousExecutionState={previousExecutionState.ToString()}");

                    // here we get current of windows for resume from previous state
                    Frame rootFrame = Window.Current.Content as Frame;
                    bool isNewSession = false;

                    // this condition done to avoid loading new frame or new window over and over after starting app
                    if (rootFrame == null)
                    {
                        // here we set background image
                        rootFrame = new Frame();
                        // The background brush is set only when the Frame is first created, so
                        // later activations that reuse the frame keep whatever it already has.
                        rootFrame.Background = new Windows.UI.Xaml.Media.ImageBrush()
                        {
                            Stretch = Windows.UI.Xaml.Media.Stretch.UniformToFill,
                            ImageSource = new Windows.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/UI-Background2.jpg"))
                        };

                        // if program suspensed people open program from LIVE tile, if program close he open form splash screen
                        Common.SuspensionManager.RegisterFrame(rootFrame, "AppFrame");
                        // The frame's language is the first entry of the app's preferred language
                        // list.
                        rootFrame.Language = Windows.Globalization.ApplicationLanguages.Languages[0];

                        // here we assign event handler OnNavigationFailed to perform some action after Navigation Failed
                        rootFrame.NavigationFailed += OnNavigationFailed;

                        // here we assign event handler RootFrame_Navigated to perform some action after Navigation done
                        rootFrame.Navigated += RootFrame_Navigated;

                        // register pointer pressed and key down handlers on the root's Frame so it can receive
                        // handled events bubbled up from anything underneath in the UI tree and
                        // record the time of the last user interaction.
                        rootFrame.AddHandler(
                            Windows.UI.Xaml.UIElement.PointerPressedEvent,
                            new Windows.UI.Xaml.Input.PointerEventHandler((s, args) =>
                            {
                                // Each press overwrites the timestamp with the current UTC time,
                                // so the field always holds the most recent interaction.
                                aLastUserInteractionUtc = DateTimeOffset.UtcNow;
                            }),
                            true);
                        rootFrame.AddHandler(
                            Windows.UI.Xaml.UIElement.KeyDownEvent,
                            new Windows.UI.Xaml.Input.KeyEventHandler((s, args) =>
                            {
                                aLastUserInteractionUtc = DateTimeOffset.UtcNow;
                            }),
                            true);

                        // if people open app from suspense state he will restore from last state else he start app from scratch
                        if (previousExecutionState == ApplicationExecutionState.Terminated)
                        {
                            // A SuspensionManagerException from a failed restore is swallowed; if
                            // the frame is still empty afterwards, the content check below
                            // navigates to LoginPage instead.
                            try
                            {
                                await Common.SuspensionManager.RestoreAsync();
                            }
                            catch (Common.SuspensionManagerException)
                            {
                            }
                        }

                        // change current windows to windows frame
                        Window.Current.Content = rootFrame;
                    }

                    // load settings
                    LoadCachedSettings();

                    // Content is non-null when a restored or earlier navigation already placed a
                    // page, so a resume keeps that page, and the launch arguments reach LoginPage
                    // only on an empty frame.
                    if (rootFrame.Content == null)
                    {
                        // load LoginPage with parameter arguments
                        rootFrame.Navigate(typeof(LoginPage), arguments);
                    }

                    // Trace entries on both sides of Activate show in the startup log whether
                    // window activation itself stalled or failed.
                    AppendStartupTrace("Activating main window.");
                    Window.Current.Activate();
                    // The running-state publish is not awaited and runs only once the window has
                    // been activated.
                    _ = ClientHealthService.Instance.PublishRunningAsync();
                    AppendStartupTrace("Main window activated.");
                    AlbeRo.Classes.HistoryIndicator.Start();
                    EnsureExtendedExecutionAfterLaunchAsync(activationSource);

                    if (isNewSession)
                    {
                        return;
                    }

                    // get the version from the appx manifest
                    try
                    {
                        version = String.Join(".",
                            Windows.ApplicationModel.Package.Current.Id.Version.Major,
                            Windows.ApplicationModel.Package.Current.Id.Version.Minor,
                            Windows.ApplicationModel.Package.Current.Id.Version.Build,
                            Windows.ApplicationModel.Package.Current.Id.Version.Revision);
                    }
                    catch
                    {
                        version = String.Empty;
                    }

                    // check if beta version
                    if (Windows.ApplicationModel.Package.Current.DisplayName == "DradeZa Beta")
                    {
                        // The flag is only ever set to true here, never cleared, so it keeps any
                        // earlier true value.
                        isBetaVersion = true;
                    }

                    // hide "loading" LIVE tiles grid and progress bar
                    aLiveTowerProgressRing.IsActive = false;
                    // Stopping the ring and clearing its text hides the loading indicator for the
                    // live tiles once the window is up.
                    aLiveTowerProgressText.Text = String.Empty;


                    // globals container for image
                    aShotOverlayContainerGrid.Name = "ShotOverlayContainerGrid";

                    //globals for image
                    aShotOverlayImageGrid.Name = "ShotOverlayImageGrid";
                    // The overlay grid gets a black background so the area around a shown image is
                    // dark.
                    aShotOverlayImageGrid.Background = new Windows.UI.Xaml.Media.SolidColorBrush(Windows.UI.Colors.Black);

                    // globals for image
                    aShotOverlayImage.Name = "ShotOverlayImage";
                    // The image shares aShotOverlayImageSource, so code that changes that source
                    // changes what this image displays.
                    aShotOverlayImage.Source = aShotOverlayImageSource;

                    try
                    {
                        // A XAML element can have only one parent, so if the image is already in
                        // the grid from an earlier activation, Add throws and the empty catch lets
                        // launch go on.
                        aShotOverlayImageGrid.Children.Add(aShotOverlayImage);
                    }
                    catch (Exception)
                    {
                    }

                    // create APP folders files, this folder is for final file
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aImgInboxPath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    // OpenIfExists makes each call create the folder on the first run and simply
                    // open it on later runs, so these calls are safe to repeat on every launch.
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aUnsavedPath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aWorkingPath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aUploadingPath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aDiagnosticsPath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aDicomStorePath), Windows.Storage.CreationCollisionOption.OpenIfExists);
                    // The Get calls come after all the Create calls because GetFolderAsync fails
                    // on a folder that does not exist; the results are kept in fields for use
                    // elsewhere.
                    aUnsavedFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aUnsavedPath));
                    aUploadingFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aUploadingPath));
                    aImgInboxFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aImgInboxPath));
                    aWorkingFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aWorkingPath));
                    aDiagnosticsFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aDiagnosticsPath));
                    aDicomStoreFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(System.IO.Path.Combine(aAppDataRootPath, aDicomStorePath));
                    // The DICOM store subfolders are created relative to aDicomStoreFolder, so
                    // they must follow the line that assigns it.
                    aDicomStoreInstancesFolder = await aDicomStoreFolder.CreateFolderAsync(aDicomStoreInstancesPath, Windows.Storage.CreationCollisionOption.OpenIfExists);
                    aDicomStoreIndexFolder = await aDicomStoreFolder.CreateFolderAsync(aDicomStoreIndexPath, Windows.Storage.CreationCollisionOption.OpenIfExists);
                    aDicomStoreQuarantineFolder = await aDicomStoreFolder.CreateFolderAsync(aDicomStoreQuarantinePath, Windows.Storage.CreationCollisionOption.OpenIfExists);
                    aDicomStoreTempFolder = await aDicomStoreFolder.CreateFolderAsync(aDicomStoreTempPath, Windows.Storage.CreationCollisionOption.OpenIfExists);

                    // let's get root uwp app folder
                    aAppFolder = Windows.ApplicationModel.Package.Current.InstalledLocation;
                    // Both sweeps are started after every folder field has been assigned.
                    LocalSidecarSweepService.NudgeIfDue();
                    ConnectorStagingStartupSweep.StartOnce();

                    // Startup task diagnosis is awaited, so the DICOM initialization below waits
                    // until it finishes.
                    await StartupTaskService.DiagnoseAsync(activationSource);

                    try
                    {
                        // A failed index initialization is logged as a support diagnostic instead
                        // of ending launch, so the app still opens without the local index.
                        await LocalDicomIndexStore.Instance.InitializeAsync();
                    }
                    catch (Exception localDicomIndexException)
                    {
                        await AppendSupportDiagnosticAsync("LocalDicomIndex", "Failed to initialize local DICOM index during app startup.", localDicomIndexException);
                    }

                    // Expired-state purging runs on a thread-pool thread and is not awaited, so it
                    // overlaps with the initializers that follow.
                    _ = System.Threading.Tasks.Task.Run(ClientHealthService.Instance.PurgeExpiredStateAsync);

                    try
                    {
                        // Runs after the index initialization has finished; failure is logged
                        // under its own category and launch continues.
                        await LocalDicomStorageCommitmentService.Instance.InitializeAsync();
                    }
                    catch (Exception storageCommitmentException)
                    {
                        await AppendSupportDiagnosticAsync("DicomStorageCommitment", "Failed to initialize local Storage Commitment journal during app startup.", storageCommitmentException);
                    }

                    try
                    {
                        // Worklist cache initialization comes last of the three and handles
                        // failure the same way: log it and keep going.
                        await LocalDicomModalityWorklistService.Instance.InitializeAsync();
                    }
                    catch (Exception modalityWorklistException)
                    {
                        await AppendSupportDiagnosticAsync("DicomMwl", "Failed to initialize local MWL cache during app startup.", modalityWorklistException);
                    }

                    // Always run after navigation — including on app resume, not just fresh launch.
                    await ClientRuntimeCoordinator.HandleNavigationAsync(rootFrame, rootFrame.CurrentSourcePageType, activationSource);
                    // Replay of open storage-commitment transactions starts only after the
                    // commitment journal has been initialized above; it is called without await.
                    ReplayOutstandingStorageCommitmentTransactionsAsync();
                }
                catch (Exception ex)
                {
                    // The failing source is traced with the exception, and the bare throw rethrows
                    // it with its original stack trace; the outer finally still releases the gate.
                    AppendStartupTrace($"{activationSource} failed.", ex);
                    throw;
                }
            }
            finally
            {
                // Releasing in finally frees the gate for the next activation whether launch
                // succeeded, returned early or threw.
                _activationGate.Release();
            }
        }
    }
}
