using System;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>How long the page waits for the look at which device programs are on this PC
        /// (LoadConnectorFoundChecksAsync); a slower look leaves the connectors list as it is.</summary>
        private static readonly TimeSpan FoundChecksTimeout = TimeSpan.FromSeconds(10);
    }
}
