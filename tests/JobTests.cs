/*
 * Runs each job of the bundled program (help, PrepareEnv, StartDownLoad, UpdateEnv) once in a
 * fresh AldeToRun home and checks the log, the files the tools wrote and the keys in
 * tetherwing.ini. Each test disposes its run, which kills any downloader still running, and the
 * tests run one at a time because they share FenteLix.
 */
using System.IO;
using Xunit;

namespace AldeTo.Tests
{
    /// <summary>
    /// one run a job of the bundled program, read back from what it left
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void HelpRestartsInFenteLixAndListsTheCommands()
        {
            using (AldeToRun run = new AldeToRun())
            {
                run.Start("help");
                Assert.Contains("try to restart myself:/usr/share/FenteLix/AldeTo", run.Log);
                // The trailing \r pins the end of the logged line, since log lines end in CRLF, so
                // a longer path would not match.
                Assert.Contains("exePath: /usr/share/FenteLix\r", run.Log);
                foreach (string command in new[] { "-PrepareEnv", "-StartDownLoad", "-UpdateEnv" })
                    Assert.Contains(command, run.Log);
                // errcode 0 in tetherwing.ini marks a finished job; the failure tests expect 1.
                Assert.Equal("0", run.Result("errcode"));
            }
        }

        [Fact]
        public void PrepareEnvRunsTheToolsInOrder()
        {
            using (AldeToRun run = new AldeToRun())
            {
                run.Start("PrepareEnv");
                Assert.Contains("{\"company\":12,\"solutionid\":3,\"productid\":4}", run.Read("clientStatus.json"));
                // The constructor empties FDDownloadTools first, so every tool found there was
                // copied by this run.
                Assert.All(Directory.GetFiles(Path.Combine(run.Home, "hydra")),
                    tool => Assert.True(File.Exists(Path.Combine(AldeToRun.Tools, Path.GetFileName(tool)))));
                // IndexOf searches from the previous step's position and returns -1 when a step is
                // missing or appears only earlier, which fails with the step text as the message.
                // The last step's \r separates the background launch, whose url ends the line,
                // from the first one followed by -once.
                int at = 0;
                foreach (string step in new[] { "-url=\"http://127.0.0.1:8080/ws\" -once", "callhydraSetting start",
                    "run deploy:", "run create shortcut", "-url=\"http://127.0.0.1:8080/ws\"\r" })
                {
                    int next = run.Log.IndexOf(step, at);
                    Assert.True(next >= at, step);
                    at = next;
                }
                // The downloader writes one line per launch: first the one-off -once call, then
                // the background call with the url unquoted.
                string[] downloads = run.Read("DownLoadLog.txt").Split('\n');
                Assert.EndsWith(" -once", downloads[0]);
                Assert.EndsWith(" -url=http://127.0.0.1:8080/ws", downloads[1]);
                Assert.Equal("HydraCompanySetting\n", run.Read("HydraCompanySetting.log"));
                Assert.Equal("fdpredeploy\n", run.Read("fdpredeploy.log"));
                Assert.StartsWith("HydraDeployUI ", run.Read("DeployLog.txt"));
                Assert.Equal("twCreateShortCut\n", run.Read("twCreateShortCut.log"));
                Assert.Equal("0", run.Result("errcode"));
            }
        }

        [Fact]
        public void StartDownLoadStartsTheBackgroundDownload()
        {
            using (AldeToRun run = new AldeToRun())
            {
                run.Start("StartDownLoad");
                Assert.EndsWith(" -url=http://127.0.0.1:8080/ws\n", run.Read("DownLoadLog.txt"));
                // The background downloader is still running after Start returns, and exactly one
                // copy of it is running.
                Assert.Single(System.Diagnostics.Process.GetProcessesByName("HydraDownloaderUI"));
                Assert.Equal("0", run.Result("errcode"));
            }
        }

        [Fact]
        public void UpdateEnvRecordsTheDeploy()
        {
            using (AldeToRun run = new AldeToRun())
            {
                // the folder an earlier download left for the deploy
                Directory.CreateDirectory(Path.Combine(AldeToRun.Tools, "DownloadTemp"));
                run.Start("UpdateEnv");
                Assert.StartsWith("HydraDeployUI ", run.Read("DeployLog.txt"));
                // The deploy key holds the deploy tool's exit code;
                // UpdateEnvDeployExit9FailsTheTask checks the same key after an exit code of 9.
                Assert.Equal("0", run.Result("deploy"));
                Assert.Equal("0", run.Result("errcode"));
            }
        }
    }
}
