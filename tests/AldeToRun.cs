using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The runs share /usr/share/FenteLix and the process names that the kill step looks for.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeTo.Tests
{
    /// <summary>
    /// a fresh APSTHOME laid out as the README says, with the tool stand-ins and an empty tool
    /// folder in FenteLix, and runs of the bundled program in it, started the way the README
    /// starts it; Dispose ends the background downloader that a run leaves
    /// </summary>
    class AldeToRun : IDisposable
    {
        public const string Config = "[config]\nwebserviceserver=http://127.0.0.1:8080/ws\ncompanyid=12\nsolutionid=3\nproductid=4\n";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public const string FenteLix = "/usr/share/FenteLix";
        public const string Tools = FenteLix + "/FDDownloadTools";
        public readonly string Home = Path.Combine(Path.GetTempPath(), "apst-" + Guid.NewGuid().ToString("N"));

        public AldeToRun(string config = Config)
        {
            Directory.CreateDirectory(Path.Combine(Home, "hydra"));
            Directory.CreateDirectory(FenteLix);
            if (Directory.Exists(Tools))
                Directory.Delete(Tools, true);
            File.WriteAllText(Path.Combine(Home, "config.ini"), config);
            foreach (string tool in new[] { "HydraDownloaderUI", "HydraCompanySetting", "fdpredeploy", "HydraDeployUI" })
                File.Copy(Path.Combine(Root, "stubs/bin", tool + ".exe"), Path.Combine(Home, "hydra", tool + ".exe"));
            File.Copy(Path.Combine(Root, "stubs/bin/twCreateShortCut.exe"), Path.Combine(Home, "twCreateShortCut.exe"));
        }

        public void Dispose()
        {
            foreach (Process proc in Process.GetProcessesByName("HydraDownloaderUI"))
                proc.Kill();
            Directory.Delete(Home, true);
        }

        static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "Makefile")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        /// <summary>
        /// runs bin/AldeTo with the command and the environment given as name, value pairs, then
        /// waits for the copy it restarts in FenteLix to end
        /// </summary>
        public void Start(string command, params string[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Root, "bin/AldeTo"), command);
            info.UseShellExecute = false;
            info.EnvironmentVariables["APSTHOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/bin");
            for (int i = 0; i + 1 < environment.Length; i += 2)
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            Process.Start(info).WaitForExit();
            DateTime deadline = DateTime.Now.AddMinutes(2);
            while (Process.GetProcessesByName("AldeTo").Length > 0)
            {
                Assert.True(DateTime.Now < deadline, "the restarted AldeTo did not end");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// the text of a file in APSTHOME, empty when it is missing
        /// </summary>
        public string Read(string name)
        {
            string path = Path.Combine(Home, name);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public string Log { get { return Read("AldeToLog.txt"); } }

        /// <summary>
        /// a key's value in tetherwing.ini, null when it is missing
        /// </summary>
        public string Result(string key)
        {
            Match m = Regex.Match(Read("tetherwing.ini"), "^" + key + "=(.*?)\r?$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
