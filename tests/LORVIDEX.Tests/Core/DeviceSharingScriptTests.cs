using System;
using System.Linq;
using System.Text.RegularExpressions;
using LORVIDEX.Core.Ingest;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class DeviceSharingScriptTests
    {
        // Set up sharing writes the embedded Share-Inbox.ps1 beside its launcher: the script is there, and its
        // param block declares exactly the parameters the launcher passes it.
        [Fact]
        public void EmbeddedScriptDeclaresTheParametersTheLauncherPasses()
        {
            string launcher = DeviceSharing.BuildLauncher(@"C:\unified_imaging\inbox", new[] { "Optos", "Zeiss Cirrus" }, "0123abcd");
            string call = launcher.Substring(launcher.IndexOf(DeviceSharing.ScriptFileName + "\"", StringComparison.Ordinal));
            string[] passed = Regex.Matches(call, @" -([A-Za-z]+)").Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(n => n).ToArray();

            string param = Regex.Match(DeviceSharing.ScriptText, @"(?ms)^param\((.*?)^\)").Groups[1].Value;
            string[] declared = Regex.Matches(param, @"\$([A-Za-z]+)").Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(n => n).ToArray();

            Assert.NotEmpty(passed);
            Assert.Equal(passed, declared);
        }
    }
}
