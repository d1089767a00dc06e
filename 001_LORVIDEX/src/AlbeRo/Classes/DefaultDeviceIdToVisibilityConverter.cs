/*
 * Shows an element only when the bound device id's text equals the signed-in user's default device
 * from user settings, and collapses it otherwise.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace AlbeRo.Classes
{
    public class DefaultDeviceIdToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var deviceId = value?.ToString();
            var defaultDeviceId = UserSettingsHelper.GetDefaultDevice(App.aAuth0User?.Profile["name"]?.ToString());

            return deviceId == defaultDeviceId ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return null;
        }
    }
}
