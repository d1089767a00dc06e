using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Models;
using AlbeRo.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// The DICOM hub's flow summary (the dashboard's "flow" route): the overall state and one line per
    /// connection and per operation, as the connections dashboard service reports them.
    /// </summary>
    public sealed partial class DicomHubSummaryPage : Page
    {
        private readonly IConnectionDashboardService mConnectionDashboardService = new ConnectionDashboardService();

        public DicomHubSummaryPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            await RefreshAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private async Task RefreshAsync()
        {
            try
            {
                ConnectionDashboardSnapshot snapshot = await mConnectionDashboardService.GetSnapshotAsync();
                txtOverallStatus.Text = snapshot?.OverallStatusLabel ?? "Not loaded";
                txtSummary.Text = snapshot?.Summary ?? string.Empty;
                txtLastRefreshed.Text = snapshot?.LastRefreshedText ?? string.Empty;
                listConnections.ItemsSource = (snapshot?.Connections ?? Array.Empty<ConnectionDashboardRow>())
                    .Where(row => row != null)
                    .Select(row => Line(row.Name, row.StatusLabel, row.ShortDetail ?? row.Detail))
                    .ToList();
                listOperations.ItemsSource = (snapshot?.Operations ?? Array.Empty<ConnectionDashboardOperationRow>())
                    .Where(row => row != null)
                    .Select(row => Line(row.Name, row.StatusLabel, row.Detail))
                    .ToList();
            }
            catch (Exception ex)
            {
                txtOverallStatus.Text = "The summary could not be loaded";
                txtSummary.Text = ex.Message;
            }
        }

        private static string Line(string name, string status, string detail)
        {
            string head = string.IsNullOrWhiteSpace(status) ? name : name + " — " + status;
            return string.IsNullOrWhiteSpace(detail) ? head : head + ": " + detail.Trim();
        }
    }
}
