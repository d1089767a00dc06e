using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private sealed partial class DeviceShareCodePanel
        {
            private static readonly TimeSpan ShareTestTimeout = TimeSpan.FromSeconds(10);

            /// <summary>Takes the pasted connection code: DeviceShareConnector reaches and signs in to the share, and the folder it opened is offered to the card.</summary>
            private async void Use_Click(object sender, RoutedEventArgs e)
            {
                if (mBusy)
                {
                    return;
                }

                if (!DeviceShareCode.TryParse(mCode.Text, out DeviceShareCode code))
                {
                    Show("That is not a connection code. Paste the whole line the share kit printed (it starts " + DeviceShareCode.Prefix + ").", Amber);
                    return;
                }

                if (!string.IsNullOrEmpty(code.Kind) && !string.Equals(code.Kind, mKind, StringComparison.OrdinalIgnoreCase))
                {
                    Show("That code is for the " + DeviceShareCode.KindLabel(code.Kind) + " folder, not the " + mLabel + " folder.", Amber);
                    return;
                }

                SetBusy(true);
                try
                {
                    DeviceShareConnector.Result result = await DeviceShareConnector.ConnectAsync(code, mGrantToken);
                    if (!result.Ok)
                    {
                        Show(result.Sentence, Amber);
                        if (result.NeedsPicker)
                        {
                            await mPick();
                        }
                        return;
                    }

                    string problem = await mAdopt(result.Unc);
                    if (problem == null)
                    {
                        Show("Connected: the " + mLabel + " folder is " + result.Unc + ".", Green);
                        return;
                    }

                    Show(problem, Amber);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("Device share code not used", ex, null, null);
                    Show("The code could not be used (" + ex.Message + ").", Amber);
                }
                finally
                {
                    SetBusy(false);
                }
            }

            /// <summary>Checks that the folder in use answers and can be read (no more than ten seconds).</summary>
            private async void Test_Click(object sender, RoutedEventArgs e)
            {
                if (mBusy)
                {
                    return;
                }

                string path = mCurrentPath?.Invoke();
                if (string.IsNullOrWhiteSpace(path))
                {
                    Show("No " + mLabel + " folder yet: paste a connection code, or press " + mPickerName + ".", Amber);
                    return;
                }

                SetBusy(true);
                Show("Testing " + path + "…", Colors.LightGray);
                try
                {
                    Task<StorageFolder> open = StorageFolder.GetFolderFromPathAsync(path).AsTask();
                    if (await Task.WhenAny(open, Task.Delay(ShareTestTimeout)) != open)
                    {
                        _ = open.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        Show(path + " did not answer within " + ((int)ShareTestTimeout.TotalSeconds).ToString() + " seconds. Is the " + mLabel + " PC on, and its file sharing open?", Amber);
                        return;
                    }

                    StorageFolder folder = await open;
                    await folder.GetItemsAsync(0, 1);
                    Show(path + " answers and can be read.", Green);
                }
                catch (UnauthorizedAccessException)
                {
                    Show(path + " answers but refuses this PC's sign-in. Press " + mPickerName + " and sign in with the share's account.", Amber);
                }
                catch (Exception ex)
                {
                    Show(path + " cannot be opened (" + ex.Message + ").", Amber);
                }
                finally
                {
                    SetBusy(false);
                }
            }
        }
    }
}
