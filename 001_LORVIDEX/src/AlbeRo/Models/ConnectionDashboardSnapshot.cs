using System.Collections.Generic;

namespace AlbeRo.Models
{
    /// <summary>Everything the Connections dashboard shows after one refresh.</summary>
    public partial class ConnectionDashboardSnapshot
    {
        public StatusKind OverallStatusKind { get; set; }
        public string OverallStatusLabel { get; set; }
        public string Summary { get; set; }
        public string LastRefreshedText { get; set; }
        public int OnlineCount { get; set; }
        public int AttentionCount { get; set; }
        public int RemoteSourceCount { get; set; }
        public IReadOnlyList<double> ThroughputPoints { get; set; }
        public IList<ConnectionDashboardRow> Connections { get; set; }
        public IList<ConnectionDashboardOperationRow> Operations { get; set; }
        public IList<ConnectionDashboardOperationRow> DeviceReadinessRows { get; set; }
        public IList<ConnectionDashboardProfileRow> Profiles { get; set; }
        public IList<ConnectionDashboardAutomationRuleRow> AutomationRuleRows { get; set; }
        public string ActiveMwlPresetId { get; set; }
        public string ActiveMwlPresetText { get; set; }
        public bool CloudQueryRetrieveDiscoveryEnabled { get; set; }
        public string CloudQueryRetrieveDiscoveryText { get; set; }
        public bool CloudQueryRetrieveMaterializationEnabled { get; set; }
        public string CloudQueryRetrieveMaterializationText { get; set; }
        public int WorklistRowCount { get; set; }
        public int WorklistUnreadCount { get; set; }
        public IList<ConnectionDashboardWorklistRow> WorklistRows { get; set; }
        public IList<ConnectionDashboardWorklistLeftOutRow> WorklistLeftOutRows { get; set; }
        public string WorklistSetupAeTitle { get; set; }
        public string WorklistSetupAddress { get; set; }
        public string WorklistSetupPort { get; set; }
    }
}
