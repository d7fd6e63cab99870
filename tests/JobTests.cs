using Xunit;

namespace AldeTo.Tests
{
    /// <summary>
    /// one run a job of the bundled program, read back from what it left in APSTHOME
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void HelpRestartsInFenteLixAndListsTheCommands()
        {
            AldeToRun run = new AldeToRun();
            run.Start("help");
            Assert.Contains("try to restart myself:/usr/share/FenteLix/AldeTo", run.Log);
            Assert.Contains("exePath: /usr/share/FenteLix\r", run.Log);
            foreach (string command in new[] { "-PrepareEnv", "-StartDownLoad", "-UpdateEnv" })
                Assert.Contains(command, run.Log);
            Assert.Equal("0", run.Result("errcode"));
        }
    }
}
