using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage : Page
    {
    }
}
