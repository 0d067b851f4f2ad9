/*
 * Runs ResetToDHCP in the temp folder with the repository's stubs folder first on PATH. It expects
 * exit 0 and the reset message before the restart message.
 */
using System.IO;
using Xunit;

namespace FieldUtilities.Tests
{
    public class ResetToDHCPTests
    {
        [Fact]
        public void ResetsToDHCPThenRequestsReboot()
        {
            // stubs/ first on PATH, so that the machine's own reboot is never reached.
            string stubs = Path.Combine(Tool.Root, "stubs");
            Assert.True(File.Exists(Path.Combine(stubs, "reboot")));

            var (exitCode, output) = Tool.Run("003_FieldUtilities/src/ResetToDHCP", Path.GetTempPath(), stubs);

            Assert.Equal(0, exitCode);
            // Both messages must be present, with the reset first. The whole output is the failure
            // message.
            int reset = output.IndexOf("resetting the network configuration to DHCP");
            int reboot = output.IndexOf("restart requested");
            Assert.True(reset >= 0 && reboot > reset, output);
        }
    }
}
