using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LORVIDEX.Core.Hosting;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class HostingTests
    {
        static AgentUpdatePlan PlanFromManifest(Version current, string manifestJson)
        {
            // Read the manifest the way AgentSelfUpdater does, then ask the planner.
            using (var doc = JsonDocument.Parse(manifestJson))
            {
                JsonElement root = doc.RootElement, v, z, s;
                return AgentUpdatePlanner.Plan(current,
                    root.TryGetProperty("version", out v) ? v.GetString() : null,
                    root.TryGetProperty("zipUrl", out z) ? z.GetString() : null,
                    root.TryGetProperty("sha256", out s) ? s.GetString() : null);
            }
        }

        // A feed announcing a newer version with a package and digest is downloaded; the package is accepted only
        // when its bytes hash to the announced digest (either case).
        [Fact]
        public void NewerManifestIsDownloadedAndOnlyTheMatchingPackageAccepted()
        {
            byte[] package = Encoding.UTF8.GetBytes("PK agent 2.1.0 payload");
            string digest = Convert.ToHexString(SHA256.HashData(package));
            string manifest = "{\"version\":\" 2.1.0 \",\"zipUrl\":\"https://feed/agent-2.1.0.zip\",\"sha256\":\"" + digest + "\"}";

            var plan = PlanFromManifest(new Version(2, 0, 5), manifest);

            Assert.Equal(AgentUpdateAction.Download, plan.Action);
            Assert.Equal(new Version(2, 1, 0), plan.TargetVersion);
            Assert.True(AgentUpdatePlanner.VerifySha256(package, digest.ToLowerInvariant()));
            package[0] ^= 1;
            Assert.False(AgentUpdatePlanner.VerifySha256(package, digest));
        }

        // A bad manifest is skipped with one reason, before anything is downloaded; the same version is no update.
        [Theory]
        [InlineData("{\"version\":\"two\",\"zipUrl\":\"u\",\"sha256\":\"%\"}", "manifest-version-invalid")]
        [InlineData("{\"version\":\"2.1.0\",\"sha256\":\"%\"}", "manifest-zipurl-missing")]
        [InlineData("{\"version\":\"2.1.0\",\"zipUrl\":\"u\",\"sha256\":\"abc123\"}", "manifest-sha256-invalid")]
        [InlineData("{\"version\":\"2.0.5\",\"zipUrl\":\"u\",\"sha256\":\"%\"}", "up-to-date")]
        public void BadOrCurrentManifestTakesNoAction(string manifest, string reason)
        {
            var plan = PlanFromManifest(new Version(2, 0, 5), manifest.Replace("%", new string('a', 64)));
            Assert.Equal(AgentUpdateAction.None, plan.Action);
            Assert.Equal(reason, plan.Reason);
        }
    }
}
