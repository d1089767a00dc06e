/*
 * Wraps one bitmap for binding. Setting HdBitmap to a different value stores it and raises
 * PropertyChanged with the property's name, so a bound image control reloads. Assigning the value
 * already held raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Entities
{
    public class ShotOverlay : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string caller = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }

        private BitmapImage hdBitmap;

        public BitmapImage HdBitmap
        {
            get { return hdBitmap; }
            set
            {
                if (value != hdBitmap)
                {
                    hdBitmap = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
