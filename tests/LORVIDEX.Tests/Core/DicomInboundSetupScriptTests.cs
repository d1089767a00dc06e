using LORVIDEX.Core.Ingest;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class DicomInboundSetupScriptTests
    {
        // The setup script written for a package carries its family name and the restart task; the launcher runs it.
        [Fact]
        public void ScriptForAPackageCarriesItsNameAndTheTaskAndTheLauncherRunsIt()
        {
            string script = DicomInboundSetupScript.PowerShellFor("Contoso.Viewer_abc123xyz");

            Assert.Contains("[string]$PackageFamilyName = 'Contoso.Viewer_abc123xyz'", script);
            Assert.Contains("LoopbackExempt -is -n=$PackageFamilyName", script);
            Assert.Contains(DicomInboundSetupScript.TaskName, script);
            Assert.Contains(DicomInboundSetupScript.PowerShellFileName, DicomInboundSetupScript.LauncherText);
        }
    }
}
