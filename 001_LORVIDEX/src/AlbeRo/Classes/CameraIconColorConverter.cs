/*
 * Binding converter that gives a black brush when the bound collection of image paths has at least
 * one entry, and a white brush when it is empty or the value is null.
 */
using System;
using System.Collections.ObjectModel;
using Windows.UI;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;
namespace AlbeRo.Classes
{
    public class CameraIconColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            SolidColorBrush black = new SolidColorBrush(Colors.Black);
            SolidColorBrush white = new SolidColorBrush(Colors.White);

            if (value != null)
            {
                var imagePaths = (value as ObservableCollection<string>);

                //if image paths > 0
                if (imagePaths.Count > 0)
                {
                    return black;
                }
                else
                {
                    return white;
                }

            }
            else
            {
                return white;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Only one-way binding is supported; converting back always throws.
            throw new NotSupportedException();
        }
    }
}
