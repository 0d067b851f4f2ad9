/*
 * Runs the built FactoryReset tool in the temp folder and expects exit code 0, with both the reset
 * prompt and the confirmation on standard output.
 */
using System.IO;
using Xunit;

namespace FieldUtilities.Tests
{
    public class FactoryResetTests
    {
        [Fact]
        public void AnswersTheResetPromptWithY()
        {
            var (exitCode, output) = Tool.Run("001_FactoryReset/src/FactoryReset", Path.GetTempPath(), null);

            Assert.Equal(0, exitCode);
            Assert.Contains("Restore factory defaults?", output);
            Assert.Contains("Factory defaults restored.", output);
        }
    }
}
