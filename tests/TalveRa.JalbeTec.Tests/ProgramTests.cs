using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpSwitchPrintsTheOptionList()
        {
            var (_, output) = TestSupport.RunProgram("/?");

            Assert.Contains("Command line options:", output);
            Assert.Contains("/UPLOAD      Send data to web portal", output);
            Assert.Contains("/DOWNLOAD    Download data from the web portal", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void ImageSwitchAsTheHelpSpellsItRunsWithoutTheWindow()
        {
            var (_, output) = TestSupport.RunProgram("/A:\"" + TestSupport.NewSettingsFolder() + "\" /IMAGE", 30000);

            Assert.Contains("Program Started v1.0.0.0 Auto", output);
            Assert.Contains("No System DSN", output);
        }
    }
}
