using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using AlbeRo.Services;
using LORVIDEX.Core.Connections;
using LORVIDEX.Tests.Agent;
using Xunit;

namespace LORVIDEX.Tests.App
{
    public class DashboardTests
    {
        static DicomRemoteApplicationEntity Peer(string ae, bool enabled, string status, DateTimeOffset? checkedAt, params string[] services) => new DicomRemoteApplicationEntity
        {
            AETitle = ae, Host = "127.0.0.1", Port = 11112, IsEnabled = enabled,
            AllowedServices = services.ToList(), LastVerificationStatus = status,
            LastVerificationAt = checkedAt?.ToString("O", CultureInfo.InvariantCulture),
        };

        static StatusKind Graph(DicomRemoteApplicationEntity peer, DateTimeOffset now)
        {
            DateTimeOffset? at = peer.LastVerificationAt == null ? null : DateTimeOffset.Parse(peer.LastVerificationAt, CultureInfo.InvariantCulture);
            bool verified = peer.LastVerificationStatus == ConfigService.SOURCE_VERIFICATION_STATUS_PASSED;
            var evaluation = ConnectionGraphEvaluator.Evaluate(ConnectionEdgeKind.DicomPeer,
                new ConnectionEvidence { IsConfigured = true, IsEnabled = peer.IsEnabled, LastSuccessUtc = verified ? at : null, LastFailureUtc = verified ? null : at },
                EdgeFreshnessPolicy.For(ConnectionEdgeKind.DicomPeer), now);
            return Enum.Parse<StatusKind>(evaluation.Status.ToString());
        }

        /// <summary>The rows the dashboard's snapshot builds for these remote AEs (its BuildRemoteSourceRow, with these rules).</summary>
        static IList<ConnectionDashboardRow> Rows(IEnumerable<DicomRemoteApplicationEntity> peers, IReadOnlyList<DicomAutomationRule> rules) =>
            peers.Select(peer => (ConnectionDashboardRow)Internal.Call(new ConnectionDashboardService(), "BuildRemoteSourceRow", peer, null, rules ?? Array.Empty<DicomAutomationRule>(), null, null, null)).ToList();

        [Fact]
        public void EachRemoteRowCarriesTheStatusTheConnectionGraphGivesIt()
        {
            var now = DateTimeOffset.UtcNow;
            var peers = new[]
            {
                Peer("WORKING", true, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now.AddHours(-1), "remote-query"),
                Peer("FAILING", true, ConfigService.SOURCE_VERIFICATION_STATUS_FAILED, now.AddMinutes(-5), "remote-query"),
                Peer("OFF", false, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now.AddHours(-1), "remote-query"),
            };

            IList<ConnectionDashboardRow> rows = Rows(peers, Array.Empty<DicomAutomationRule>());

            Assert.Equal(new[] { "WORKING", "FAILING", "OFF" }, rows.Select(r => r.SourceAETitle));
            Assert.Equal(new[] { (StatusKind.Ok, "Ready"), (StatusKind.Err, "Verify failed"), (StatusKind.Idle, "Disabled") },
                rows.Select(r => (r.StatusKind, r.StatusLabel)));
            Assert.Equal(peers.Select(p => Graph(p, now)), rows.Select(r => r.StatusKind));
        }

        /// <summary>A passed verification ages by the DICOM-peer freshness policy (fresh 24 h, stale 7 days), as in the graph.</summary>
        [Theory]
        [InlineData(23, StatusKind.Ok, "Ready")]
        [InlineData(72, StatusKind.Warn, "Stale")]
        [InlineData(24 * 8, StatusKind.Idle, "Not checked")]
        public void AVerifiedPeerAgesAsTheGraphsFreshnessPolicySays(int hoursAgo, StatusKind kind, string label)
        {
            var now = DateTimeOffset.UtcNow;
            var peer = Peer("PACS", true, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now.AddHours(-hoursAgo), "remote-retrieve");

            ConnectionDashboardRow row = Rows(new[] { peer }, null).Single();

            Assert.Equal((kind, label), (row.StatusKind, row.StatusLabel));
            Assert.Equal(Graph(peer, now), row.StatusKind);
        }

        /// <summary>Before the graph: an operator's offline mark, a verified source that can do nothing it is set up for, and one never checked.</summary>
        [Fact]
        public void OfflineMarkAndUnreadyOrUncheckedSourcesAreNotShownAsWorking()
        {
            var now = DateTimeOffset.UtcNow;
            var offline = Peer("OFFLINE", true, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now, "remote-query");
            offline.IsMarkedOffline = true;
            var noService = Peer("NOSERVICE", true, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now);
            var noHost = Peer("NOHOST", true, ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, now, "remote-query");
            noHost.Host = " ";
            var unchecked_ = Peer("NEW", true, null, null, "remote-query");

            var rows = Rows(new[] { offline, noService, noHost, unchecked_ }, null);

            Assert.Equal(new[] { (StatusKind.Warn, "Offline"), (StatusKind.Warn, "Partial"), (StatusKind.Warn, "Partial"), (StatusKind.Idle, "Configured") },
                rows.Select(r => (r.StatusKind, r.StatusLabel)));
        }
    }
}
