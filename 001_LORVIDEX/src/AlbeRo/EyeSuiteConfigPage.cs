using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using LORVIDEX.Core.EyeSuite.Connector;
using AlbeRo.Classes;

namespace AlbeRo
{
}
