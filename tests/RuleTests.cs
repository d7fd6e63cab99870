/*
 * Checks the failure paths and helper rules the jobs depend on. Out-of-process tests start the
 * bundled program, set a tool's exit code through a *_EXIT variable, and read the outcome from the
 * log, the tool logs and tetherwing.ini. In-process tests set Program.apstEnv to the run's home,
 * then call a helper directly: target clearing, status-file creation, log rollover and the
 * single-instance check through Main.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace AldeTo.Tests
{
    /// <summary>
    /// the rules and error paths that the jobs rest on
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MissingSettingFailsBeforeAnyWork()
        {
            // Dropping the productid line leaves one of the four required settings missing.
            using (AldeToRun run = new AldeToRun(AldeToRun.Config.Replace("productid=4\n", "")))
            {
                run.Start("PrepareEnv");
                Assert.Contains("[ERROR] do not find webserviceserver or CompanyID or productid or solutionId", run.Log);
                Assert.DoesNotContain("copy myself", run.Log);
                // The constructor deleted this folder, so its absence shows the run copied no
                // tools.
                Assert.False(Directory.Exists(AldeToRun.Tools));
                Assert.Empty(Directory.GetFiles(run.Home, "*.log"));
                Assert.Equal("", run.Read("DownLoadLog.txt") + run.Read("DeployLog.txt"));
                Assert.Equal("1", run.Result("errcode"));
            }
        }

        [Fact]
        public void DownloadExit100IsNotRetriedAndFailsPrepareEnv()
        {
            using (AldeToRun run = new AldeToRun())
            {
                run.Start("PrepareEnv", "HydraDownloaderUI_EXIT", "100");
                // TrimEnd removes the final newline, so one launch gives exactly one element and
                // any retry would add another.
                Assert.Single(run.Read("DownLoadLog.txt").TrimEnd('\n').Split('\n'));
                Assert.Contains("download fail(100)", run.Log);
                Assert.Equal("", run.Read("DeployLog.txt"));
                Assert.Equal("1", run.Result("errcode"));
            }
        }

        [Fact]
        public void MissingCompanySettingToolIsTriedThreeTimesThenFailsPrepareEnv()
        {
            using (AldeToRun run = new AldeToRun())
            {
                File.Delete(Path.Combine(run.Home, "hydra", "HydraCompanySetting.exe"));
                run.Start("PrepareEnv");
                // Splitting on the message gives one more piece than it has occurrences, so 4
                // means three attempts, each logged once.
                Assert.Equal(4, run.Log.Split(new[] { "HydraCompanySetting.exe is not exist!" }, StringSplitOptions.None).Length);
                Assert.Contains("Get company settings fail(-1)", run.Log);
                Assert.Equal("", run.Read("DeployLog.txt"));
                Assert.Equal("1", run.Result("errcode"));
            }
        }

        [Fact]
        public void ExceptionInTheJobFailsIt()
        {
            using (AldeToRun run = new AldeToRun())
            {
                // Without the hydra folder the job throws; the test checks that the exception is
                // logged and errcode becomes 1.
                Directory.Delete(Path.Combine(run.Home, "hydra"), true);
                run.Start("PrepareEnv");
                Assert.Contains("exception happen: System.IO.DirectoryNotFoundException", run.Log);
                Assert.Equal("1", run.Result("errcode"));
            }
        }

        [Fact]
        public void UpdateEnvDeployExit9FailsTheTask()
        {
            using (AldeToRun run = new AldeToRun())
            {
                Directory.CreateDirectory(Path.Combine(AldeToRun.Tools, "DownloadTemp"));
                run.Start("UpdateEnv", "HydraDeployUI_EXIT", "9");
                // The deploy key records the tool's exit code of 9, and errcode still reports the
                // failure as 1.
                Assert.Equal("9", run.Result("deploy"));
                Assert.Equal("1", run.Result("errcode"));
            }
        }

        [Fact]
        public void KillStepEndsARunningDownloader()
        {
            using (AldeToRun run = new AldeToRun())
            {
                // Starts a downloader from the test before the run. StartDownLoad must end it, and
                // Dispose later kills the one that the run started.
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AldeToRun.Root, "stubs/bin/HydraDownloaderUI.exe"),
                    "-clientFile=" + Path.Combine(run.Home, "config.ini"));
                info.UseShellExecute = false;
                info.WorkingDirectory = run.Home;
                Process running = Process.Start(info);
                run.Start("StartDownLoad");
                Assert.True(running.HasExited);
            }
        }

        [Fact]
        public void ClearTargetDeletesOnlyTheSourceNames()
        {
            using (AldeToRun run = new AldeToRun())
            {
                string source = Path.Combine(run.Home, "source"), target = Path.Combine(run.Home, "target");
                // Source and target share a.exe and sub/b.dll, and target also holds only.txt and
                // sub/keep.txt. Matching by relative path, including subfolders, deletes the
                // shared two and keeps the rest.
                foreach (string file in new[] { "source/a.exe", "source/sub/b.dll", "target/a.exe", "target/sub/b.dll", "target/only.txt", "target/sub/keep.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(run.Home, file)));
                    File.WriteAllText(Path.Combine(run.Home, file), file);
                }
                Program.apstEnv = run.Home;
                Program.ClearTargetBeforeCopyDirectory(source, target);
                Assert.False(File.Exists(Path.Combine(target, "a.exe")));
                Assert.False(File.Exists(Path.Combine(target, "sub/b.dll")));
                Assert.True(File.Exists(Path.Combine(target, "only.txt")));
                Assert.True(File.Exists(Path.Combine(target, "sub/keep.txt")));
            }
        }

        [Fact]
        public void CheckStatusJsonKeepsAnExistingFile()
        {
            using (AldeToRun run = new AldeToRun())
            {
                File.WriteAllText(Path.Combine(run.Home, "clientStatus.json"), "{\"client\": {}}");
                Program.apstEnv = run.Home;
                // An existing file stays byte for byte even though it lacks the ids passed here.
                Program.checkStatusJson("12", "3", "4");
                Assert.Equal("{\"client\": {}}", run.Read("clientStatus.json"));
            }
        }

        [Fact]
        public void LogStartsAnewOnlyOver50MB()
        {
            using (AldeToRun run = new AldeToRun())
            {
                string log = Path.Combine(run.Home, "AldeToLog.txt");
                // Exactly 52,428,800 bytes is not over the limit, so the first entry is appended
                // and the file grows past it. The second entry then finds it over the limit and
                // starts a new file.
                using (FileStream fs = new FileStream(log, FileMode.Create))
                    fs.SetLength(50 * 1024 * 1024);
                Program.apstEnv = run.Home;
                Program.logIt("kept");
                Assert.True(new FileInfo(log).Length > 50 * 1024 * 1024);
                Program.logIt("new");
                Assert.EndsWith("new\r\n", run.Log);
                // Under 10 bytes means the 50 MiB is gone and little beyond the 5-byte "new\r\n"
                // remains.
                Assert.True(new FileInfo(log).Length < 10);
            }
        }

        [Fact]
        public void SecondInstanceDoesNoWork()
        {
            using (AldeToRun run = new AldeToRun())
            using (Mutex held = new Mutex(true, "Global\\AldeTo_Mutex"))
            {
                // Main runs in this process, so APSTHOME must be set here for its log to land in
                // the run's home.
                Environment.SetEnvironmentVariable("APSTHOME", run.Home);
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "PrepareEnv" } });
                Assert.Contains("Only one instance of this application is allowed!", run.Log);
                // No exePath line and no tools folder show that Main stopped before the restart
                // and copy steps.
                Assert.DoesNotContain("exePath", run.Log);
                Assert.False(Directory.Exists(AldeToRun.Tools));
                // Released before the using disposes it, because this thread has owned the mutex
                // since it was created.
                held.ReleaseMutex();
            }
        }
    }
}
