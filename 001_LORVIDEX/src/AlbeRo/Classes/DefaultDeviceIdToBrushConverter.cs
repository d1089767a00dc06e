/*
 * Binding converter that paints a device id blue when its text equals the default device saved in
 * user settings under the signed-in user's profile name, and gray otherwise.
 */
using System;
using Windows.UI;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;

namespace AlbeRo.Classes
{
    public class DefaultDeviceIdToBrushConverter : IValueConverter
    {
        private readonly SolidColorBrush grayBrush = new SolidColorBrush(Windows.UI.Colors.Gray);
        private readonly SolidColorBrush blueBrush = new SolidColorBrush(Color.FromArgb(255, 0, 122, 204));

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var deviceId = value?.ToString();
            // The default is looked up again on every conversion, so a changed setting shows on
            // the next rebind.
            var defaultDeviceId = UserSettingsHelper.GetDefaultDevice(App.aAuth0User?.Profile["name"]?.ToString());

            return deviceId == defaultDeviceId ? blueBrush : grayBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return null;
        }
    }
}
