using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Reconciliation;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // The settings page (AlbeRo.ConfigPage). Its settings live in LocalSettings (WinRT, out of reach here): App.SetSwitch
    // stores a connector's switch as the text "true"/"false" under the catalog's key, and the page reads it back through
    // ConnectorCatalog.IsOnFromSettings; PatientReconciliationService reads the DICOM tab's two reconciliation settings
    // through App and hands them to PatientIdentityRules. Here run the parts that need no WinRT: the routes the page's callers
    // navigate with, the catalog reading the stored shape, and the rules the two reconciliation settings steer.
    public class SettingsPageTests
    {
        // AddressChangeBanner passes "network" (the Support tab, no catalog entry); the connections dashboard passes
        // "optos", "imagenet" and "heyex", which ConfigPage.ShowConfigRoute opens through the catalog's routes.
        [Theory]
        [InlineData("optos", ConnectorCatalog.OptosTab)]
        [InlineData("imagenet", ConnectorCatalog.ImageNet5Tab)]
        [InlineData("heyex", ConnectorCatalog.HeyexTab)]
        public void DashboardRoutesOpenTheConnectorsTab(string route, string tab)
        {
            IReadOnlyList<ConnectorCatalogEntry> routed = ConnectorCatalog.ForRoute(route);
            Assert.NotEmpty(routed);
            Assert.All(routed, entry => Assert.Equal(tab, entry.Tab));
        }

        // Either IMAGEnet lane switched on, stored as the page stores it, shows the connector on; a stored bool (the shape
        // App.SetSetting writes for other settings) is not read as on, which is why the switches are kept as text.
        [Fact]
        public void CatalogReadsTheStoredSwitchText()
        {
            ConnectorCatalogEntry imageNet = ConnectorCatalog.Find(ConnectorCatalog.ImageNet5);
            var stored = new Dictionary<string, object> { ["imagenet5connectorenabled"] = "false", ["imagenet5octenabled"] = "true" };
            Assert.True(ConnectorCatalog.IsOnFromSettings(imageNet, key => stored.TryGetValue(key, out object v) ? v : null));

            stored["imagenet5octenabled"] = "false";
            Assert.False(ConnectorCatalog.IsOnFromSettings(imageNet, key => stored.TryGetValue(key, out object v) ? v : null));
            Assert.False(ConnectorCatalog.IsOnFromSettings(ConnectorCatalog.Find(ConnectorCatalog.Heyex), key => true));
        }

        // A device EMR number with leading zeros and agreeing names: matched only while "ignore leading zeros" is on, and held
        // for review when auto-match is off.
        [Fact]
        public void ReconciliationSettingsDecideTheVerdict()
        {
            string Verdict(bool ignoreLeadingZeros, bool autoMatch)
            {
                string device = PatientIdentityRules.NormalizeEmrId("000123", ignoreLeadingZeros);
                string patient = PatientIdentityRules.NormalizeEmrId("123", ignoreLeadingZeros);
                bool agrees = device == patient;
                return PatientIdentityRules.Classify(agrees, !agrees, false, false, true, true, autoMatch).Verdict;
            }

            Assert.Equal(PatientIdentityRules.VerdictAutoMatched, Verdict(true, true));
            Assert.Equal(PatientIdentityRules.VerdictNeedsReview, Verdict(false, true));
            Assert.Equal(PatientIdentityRules.VerdictNeedsReview, Verdict(true, false));
        }
    }
}
