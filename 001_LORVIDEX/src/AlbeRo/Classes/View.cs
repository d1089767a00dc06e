using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The settings pages' small view helpers: a remembered value per store, and a yes/no question.</summary>
    internal static class View
    {
        /// <summary>Remembers a value typed on a settings page for one store, in LocalSettings under "store.key".</summary>
        public static void SaveRememberedStore(string store, string key, string value)
        {
            App.mAppSettings.Values[(string.IsNullOrEmpty(store) ? "local" : store) + "." + key] = (value ?? string.Empty).Trim();
        }

        /// <summary>Asks a yes/no question in a dialog; true when the yes button was pressed.</summary>
        public static async Task<bool> AskYesNoAsync(object content, string title, string yes, string no)
        {
            ContentDialog dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = yes,
                CloseButtonText = no,
                DefaultButton = ContentDialogButton.Close
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
    }
}
