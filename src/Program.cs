/*
 * Refreshes a set of helper tools and drives external download, company-setting and deploy
 * executables, recording the outcome in tetherwing.ini under %APSTHOME%. Main reads four keys from
 * config.ini, lets only one instance past a global mutex, and relaunches itself from the FenteLix
 * folder under CommonApplicationData when started anywhere else. The chosen switch then kills
 * running tool processes, mirrors %APSTHOME%\hydra into FDDownloadTools, makes sure
 * clientStatus.json exists, and runs the external tools in a fixed order. The static fields
 * apstEnv and tmpPath are set by Main and read by most helpers, so those helpers build paths from
 * empty strings if called before Main sets them.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Configuration.Install;

namespace AldeTo
{
    class Program
    {
        /// <summary>
        /// Set by Main from the APSTHOME environment variable. Until then it is empty, and logIt
        /// writes only to the console and trace listeners.
        /// </summary>
        public static string apstEnv = string.Empty;
        /// <summary>
        /// Becomes CommonApplicationData\FenteLix in Main, after the mutex check. The tool folder
        /// FDDownloadTools and the relaunched copy of this exe both live under it.
        /// </summary>
        public static string tmpPath = string.Empty;
        /// <summary>
        /// Non-null only while this process owns the named mutex it created itself. The END block
        /// of Main releases it on the same thread that acquired it.
        /// </summary>
        public static Mutex g_mutex = null;
        /// <summary>
        /// Kept in a static field so the delegate stays reachable for as long as EnumChildWindows
        /// calls back into it from native code.
        /// </summary>
        public static win32API.CallBack callBackEnumChildWindows = new win32API.CallBack(ChildWindowProcess);

        /// <summary>
        /// command syntax
        /// </summary>
        public static void help()
        {
            try
            {
                // Main prints these lines for -help and also for any command line that matches
                // none of the switches.
                logIt("-PrepareEnv \n       Download and Deploy All Components for first time using");
                logIt("-StartDownLoad \n        Start Download Components");
                logIt("-UpdateEnv \n        Deploy All new Components");
            }
            catch(Exception ex)
            {
                logIt(string.Format("run help exception:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// log message both screen and log file
        /// </summary>
        /// <param name="s">log message</param>
        public static void logIt(string s)
        {
            try
            {
                Console.WriteLine("[AldeTo] " + s);
                Trace.WriteLine("[AldeTo] " + s);

                // File logging starts only after Main has set apstEnv. Every exception in this
                // method is swallowed, so logging never throws back into a caller.
                if (!string.IsNullOrEmpty(apstEnv))
                {
                    string fullPath = Path.Combine(apstEnv, "AldeToLog.txt");
                    if (!File.Exists(fullPath))
                    {
                        FileStream fs = new FileStream(fullPath, FileMode.CreateNew);
                        fs.Close();
                        fs.Dispose();
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(fullPath);
                        // The cap is 50 * 1024 * 1024 = 52,428,800 bytes. A larger log is deleted
                        // outright rather than rotated.
                        if (fi.Length > 50 * 1024 * 1024)
                        {
                            File.Delete(fullPath);
                        }
                    }

                    //write log
                    StreamWriter sw = new StreamWriter(new FileStream(fullPath, FileMode.Append), System.Text.Encoding.Default);
                    // The writer above opens in Append mode, which also recreates the file after a
                    // size-based delete. Encoding.Default writes the text in the system ANSI code
                    // page.
                    sw.Write(s + "\r\n");
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// the handle function for callBackEnumChildWindows("windows")
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        public static bool ChildWindowProcess(IntPtr hwnd, int lParam)
        {
            // Returning true tells EnumChildWindows to keep enumerating. Every child window it
            // reports therefore gets the mouse sweep.
            RefreshTrayArea(hwnd);
            return true;
        }

        /// <summary>
        /// refresh window put mouse on, it will send message to all the windows start with "Shell_TrayWnd, TrayNotifyWnd, SysPage, NotifyIconOverflowWindow" (col is 5, row is 5) 
        /// </summary>
        public static void RefreshTrayArea()
        {
            // Walks Shell_TrayWnd, then TrayNotifyWnd, then SysPager to reach the visible
            // notification area, then sweeps the separate overflow window. killDL calls this after
            // killing processes so the shell re-checks tray icons whose owners have exited.
            IntPtr trayHandle = win32API.FindWindow("Shell_TrayWnd", null);
            IntPtr trayNotifyWndHandle = win32API.FindWindowEx(trayHandle, IntPtr.Zero, "TrayNotifyWnd", null);
            IntPtr sysPagerHandle = win32API.FindWindowEx(trayNotifyWndHandle, IntPtr.Zero, "SysPager", null);
            win32API.EnumChildWindows(sysPagerHandle, callBackEnumChildWindows, 0);
            IntPtr overflowNotifyHandle = win32API.FindWindow("NotifyIconOverflowWindow", null);
            win32API.EnumChildWindows(overflowNotifyHandle, callBackEnumChildWindows, 0);
        }

        
        /// <summary>
        /// refresh window put mouse on, it will send message the window, (col is 5, row is 5) 
        /// </summary>
        public static void RefreshTrayArea(IntPtr windowHandle)
        {
            win32API.RECT rect;
            win32API.GetClientRect(windowHandle, out rect);
            // Posts WM_MOUSEMOVE on a 5-pixel grid over the client area, with y in the high word
            // and x in the low word of lParam. For example, x=10 and y=15 gives (15<<16)+10 =
            // 983050. PostMessage queues the moves without waiting for the window to process them.
            for (int x = 0; x < rect.right; x += 5)
              for (int y = 0; y < rect.bottom; y += 5)
                win32API.PostMessage(windowHandle, (uint)win32API.MouseMessages.WM_MOUSEMOVE, 0, (y<<16) + x);
        }

        /// <summary>
        /// remove the different files between source and target directory
        /// </summary>
        /// <param name="csSource">source path</param>
        /// <param name="csTarget">target path</param>
        public static bool ClearTargetBeforeCopyDirectory(string csSource, string csTarget)
        {
            // The result is the value from the last recursive subdirectory call, or true from an
            // early exit. A source with files but no subdirectories leaves it false. Main ignores
            // the return value.
            bool bResult = false;
            logIt(string.Format("-------ClearTargetBeforeCopyDirectory++: source - {0}, target - {1}", csSource, csTarget));
            try
            {
                // A missing target or a missing source means there is nothing to delete, and both
                // cases report true.
                if (!Directory.Exists(csTarget))
                {
                    logIt("target directory is not exist, do not need clear it");
                    bResult = true;
                }
                else if (!Directory.Exists(csSource))
                {
                    logIt("source directory is not exist, do not need clear target");
                    bResult = true;
                }
                else
                {
                    // Recurses into each source subdirectory, pairing it with the same-named
                    // subdirectory under the target, so the whole tree is mirrored by relative
                    // path.
                    string[] array = Directory.GetDirectories(csSource);
                    if (array.Length > 0)
                    {
                        foreach (string dir in array)
                        {
                            bResult = ClearTargetBeforeCopyDirectory(dir, Path.Combine(csTarget, Path.GetFileName(dir)));
                        }
                    }

                    // Deletes only the target files whose names also appear in the source. Files
                    // that exist only in the target are kept, and File.Delete does not throw when
                    // the target file is already absent.
                    array = Directory.GetFiles(csSource);
                    foreach (string file in array)
                    {
                        File.Delete(Path.Combine(csTarget, Path.GetFileName(file)));
                        logIt(string.Format("-------delete file: {0}", Path.Combine(csTarget, Path.GetFileName(file))));
                    }
                }
            }
            catch (Exception ex)
            {
                logIt(string.Format("ClearTargetBeforeCopyDirectory exception {0}\n", ex.ToString()));
                bResult = false;
            }
            logIt(string.Format("-------ClearTargetBeforeCopyDirectory--: source - {0}, target - {1}", csSource, csTarget));
            return bResult;
        }

        /// <summary>
        /// call the pre deploy tools to reset download and deploy environment
        /// </summary>
        /// <returns></returns>
        public static int callPreDeploy()
        {
            // Returns -1 when the tool is missing or anything throws. Otherwise it returns the
            // tool's own exit code.
            int errorCode = 0;
            try
            {
                string preDeployTool = System.IO.Path.Combine(tmpPath, "FDDownloadTools\\fdpredeploy.exe");
                
                if (!System.IO.File.Exists(preDeployTool))
                {
                    errorCode = -1;
                    return errorCode;
                }
                if (System.IO.File.Exists(preDeployTool))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = preDeployTool;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Arguments = "";
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    // Waits up to 300000 ms, which is 5 minutes. If the tool is still running
                    // after that, reading ExitCode throws, and the catch turns the result into -1.
                    p.WaitForExit(300000);
                    errorCode = p.ExitCode;
                }
                else
                {
                    errorCode = -1;
                }
            }
            catch (Exception)
            {
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// kill download or deploy components
        /// </summary>
        public static void killDL()
        {
            logIt("start kill download and deploy components");
            try
            {
                // Matches processes by name without the .exe extension. GetProcessesByName returns
                // an empty array when none are running, so each loop may do nothing.
                Process[] downUI = Process.GetProcessesByName("HydraDownloaderUI");
                Process[] downSev = Process.GetProcessesByName("HydraDownloader");
                Process[] deploy = Process.GetProcessesByName("hydraDeploy");
                // Kill throws if a process has already exited; that process is skipped and the
                // remaining kills and the tray refresh still run.
                foreach (Process proc in downUI)
                {
                    try { proc.Kill(); } catch (Exception) { }
                }
                foreach (Process proc in downSev)
                {
                    try { proc.Kill(); } catch (Exception) { }
                }
                foreach (Process proc in deploy)
                {
                    try { proc.Kill(); } catch (Exception) { }
                }
                try
                {
                    // Runs only after all the kills, so that the processes owning the tray icons
                    // have exited before the sweep.
                    RefreshTrayArea();
                }
                catch(Exception)
                {
                    // refresh tray failed, but no other influence
                }
                // Pauses five seconds before returning. Every caller in Main copies over
                // FDDownloadTools right after this call.
                Thread.Sleep(5000);
            }
            catch (Exception e)
            {
                logIt(string.Format("kill download and deploy components exception {0}", e.ToString()));
            }
            logIt("end kill download and deploy components");
        }

        /// <summary>
        /// check clientStatus.json file exist or not, if not, create a new one
        /// </summary>
        /// <param name="companyID"></param>
        /// <param name="solutionid"></param>
        /// <param name="productid"></param>
        public static void checkStatusJson(string companyID, string solutionid, string productid)
        {
            logIt("start check clientStatus.json");
            try
            {
                string statusPath = System.IO.Path.Combine(apstEnv, "clientStatus.json");
                // An existing clientStatus.json is never read or changed here. Only a missing file
                // is created.
                if (!System.IO.File.Exists(statusPath))
                {
                    // The three IDs are inserted verbatim, without quotes. For example,
                    // companyid=12 yields "company":12, so the config values appear as raw JSON
                    // tokens.
                    string newStatus = "{\"client\": {\"company\":" + companyID + ",\"solutionid\":" + solutionid + ",\"productid\":" + productid +
                        "},\"sync\":{\"status\": {\"framework\": {\"version\": \"\",\"filelist\": []},\"phonedll\": {\"filelist\": [],\"deletelist\": []},\"driver\": {\"filelist\": [],\"deletelist\": []},\"prl\": {\"filelist\": [],\"deletelist\": []},\"phonetips\": {\"filelist\": [],\"deletelist\": []},\"firmware\": {\"filelist\": [],\"deletelist\": []}}},\"protocol\":\"2.0\"}";
                    FileStream fs1 = new FileStream(statusPath, FileMode.Create);
                    StreamWriter sw1 = new StreamWriter(fs1);
                    sw1.Write(newStatus);
                    sw1.Flush();
                    sw1.Close();
                    fs1.Close();
                    logIt("already create a new clientStatus.json");
                    logIt("Json content is : " + newStatus);
                }
            }
            catch (Exception e)
            {
                logIt(string.Format("check StatusJson exception {0}", e.ToString()));
            }
            logIt("end check clientStatus.json");
        }

        /// <summary>
        /// run hydra downloader, for call no request mode(immediately) and request mode(once)
        /// </summary>
        /// <param name="ServerUrl"></param>
        /// <param name="waitTime"></param>
        /// <param name="bOnce"></param>
        /// <returns></returns>
        public static int runDownload(string ServerUrl, int waitTime, bool bOnce=false)
        {
            logIt("start run download");
            int exitCode = -1;
            try
            {
                string downloadPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                // Backslash-escapes embedded double quotes so the URL stays inside the quoted
                // -url="..." argument. A null URL becomes an empty string.
                string quotedUrl = (ServerUrl ?? string.Empty).Replace("\"", "\\\"");
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = System.IO.Path.Combine(downloadPath, "HydraDownloaderUI.exe");
                // The two argument strings differ only by the trailing -once switch. Main passes
                // bOnce=true for the retried foreground download in -PrepareEnv.
                if(bOnce)
                {
                    startInfo.Arguments = string.Format("-log=\"{0}\" -clientFile=\"{1}\" -downloadTo=\"{2}\" -url=\"{3}\" -once",
                        System.IO.Path.Combine(apstEnv, "DownLoadLog.txt"), System.IO.Path.Combine(apstEnv, "clientStatus.json"),
                        System.IO.Path.Combine(downloadPath, "DownloadTemp"), quotedUrl);
                }
                else
                {
                    startInfo.Arguments = string.Format("-log=\"{0}\" -clientFile=\"{1}\" -downloadTo=\"{2}\" -url=\"{3}\"",
                        System.IO.Path.Combine(apstEnv, "DownLoadLog.txt"), System.IO.Path.Combine(apstEnv, "clientStatus.json"),
                        System.IO.Path.Combine(downloadPath, "DownloadTemp"), quotedUrl);
                }
                logIt(string.Format("run download:{0}, param:{1}", startInfo.FileName, startInfo.Arguments));
                Process proc = System.Diagnostics.Process.Start(startInfo);
                // A waitTime of -1 waits indefinitely, 0 does not wait at all, and any other value
                // is a timeout in milliseconds. For example, 0 starts the downloader and reads
                // ExitCode at once; if the downloader is still running, that read throws and the
                // method returns -1.
                if (waitTime == -1)
                    proc.WaitForExit();
                else if(waitTime != 0)
                    proc.WaitForExit(waitTime);
                exitCode = proc.ExitCode;
            }
            catch(Exception e)
            {
                logIt(string.Format("run download exception:{0}", e.ToString()));
            }
            logIt("end run download");
            return exitCode;
        }

        /// <summary>
        /// run hydra deployer
        /// </summary>
        /// <param name="waitTime"></param>
        /// <returns></returns>
        public static int runDeploy(int waitTime)
        {
            logIt("start run deploy");
            int exitCode = -1;
            try
            {
                // The pre-deploy tool runs synchronously first, and its exit code is ignored. The
                // deploy starts whether or not it succeeded.
                callPreDeploy();
                string deployPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = System.IO.Path.Combine(deployPath, "HydraDeployUI.exe");
                // The -source folder is the same DownloadTemp folder that runDownload passes as
                // -downloadTo, so a deploy uses what an earlier download placed there.
                startInfo.Arguments = string.Format("-log=\"{0}\" -source=\"{1}\" -clientstatus=\"{2}\" -projectName=APST -dotask",
                    System.IO.Path.Combine(apstEnv, "DeployLog.txt"), System.IO.Path.Combine(deployPath, "DownloadTemp"),
                    System.IO.Path.Combine(apstEnv, "ClientStatus.json"));
                logIt(string.Format("run deploy:{0}, param:{1}", startInfo.FileName, startInfo.Arguments));
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                Process proc = System.Diagnostics.Process.Start(startInfo);
                // The waitTime values mean the same as in runDownload. Main always passes -1 here,
                // so the deploy's real exit code is returned.
                if (waitTime == -1)
                    proc.WaitForExit();
                else if (waitTime != 0)
                    proc.WaitForExit(waitTime);
                exitCode = proc.ExitCode;
            }
            catch(Exception e)
            {
                logIt(string.Format("run deploy exception:{0}",e.ToString()));
            }
            logIt("end run deploy");
            return exitCode;
        }

        /// <summary>
        /// call hydraSetting tools, get the latest company settings as possible
        /// </summary>
        /// <returns></returns>
        private static int callhydraSetting()
        {
			logIt("callhydraSetting start !!!");
			int errorCode = -1;
            try
            {
                string hydraPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                string hydraSettings = System.IO.Path.Combine(hydraPath, "HydraCompanySetting.exe");
                // Returns -1 without starting anything when HydraCompanySetting.exe is absent from
                // FDDownloadTools.
                if (File.Exists(hydraSettings))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = hydraSettings;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Arguments = "";
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    // Waits with no timeout, so a tool that never exits blocks Main's -PrepareEnv
                    // flow at this point.
                    p.WaitForExit();
                    errorCode = p.ExitCode;
                }
                else
                {
                    logIt(string.Format("{0} is not exist!", hydraSettings));
                }
            }
            catch (Exception e)
            {
                errorCode = -1;
				logIt("call hydra company setting exception " + e.ToString());
            }
            logIt("callhydraSetting end !!!");
            return errorCode;
        }

        /// <summary>
        /// main flow as process's syntax or no params when running it the first time
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static int Main(string[] args)
        {
            int ret = 0;
            try
            {
                DateTime beginTime = System.DateTime.Now;
                // ExpandEnvironmentVariables returns the input text unchanged when the variable is
                // not defined.
                apstEnv = Environment.ExpandEnvironmentVariables("%APSTHOME%");
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                logIt(string.Format("{0} --- start AldeTo task Version:{1}", beginTime, version));
                if (string.IsNullOrEmpty(apstEnv))
                {
                    ret = 1;
                    logIt("[ERROR] do not find the environment APST");
                }
                else
                {
                    // One 512-char buffer is reused for all four keys. nLen is the number of chars
                    // copied, not counting the terminator, so only the new value is turned into a
                    // string. A missing key gets the empty default, giving nLen 0.
                    char[] strTemp = new char[512];
                    uint nLen = win32API.GetPrivateProfileString("config", "webserviceserver", "", strTemp, 512, System.IO.Path.Combine(apstEnv, "config.ini"));
                    string strUrl = new string(strTemp, 0, System.Convert.ToInt32(nLen));
                    nLen = win32API.GetPrivateProfileString("config", "companyid", "", strTemp, 512, System.IO.Path.Combine(apstEnv, "config.ini"));
                    string strCompanyID = new string(strTemp, 0, System.Convert.ToInt32(nLen));
                    nLen = win32API.GetPrivateProfileString("config", "solutionid", "", strTemp, 512, System.IO.Path.Combine(apstEnv, "config.ini"));
                    string strSolutionID = new string(strTemp, 0, System.Convert.ToInt32(nLen));
                    nLen = win32API.GetPrivateProfileString("config", "productid", "", strTemp, 512, System.IO.Path.Combine(apstEnv, "config.ini"));
                    string strProductID = new string(strTemp, 0, System.Convert.ToInt32(nLen));

                    // All four settings are required before any tool runs or the mutex is taken.
                    // Missing settings still reach END, so errcode is written as 1.
                    if (string.IsNullOrEmpty(strUrl) || string.IsNullOrEmpty(strCompanyID) ||
                        string.IsNullOrEmpty(strSolutionID) || string.IsNullOrEmpty(strProductID))
                    {
                        ret = 1;
                        logIt("[ERROR] do not find webserviceserver or CompanyID or productid or solutionId ");
                    }
                    else
                    {
						try
						{
							// Waits two seconds, then only probes whether the mutex exists.
							// Finding it means another instance is running, and this one jumps to
							// END with ret still 0.
							System.Threading.Thread.Sleep(2000);
							// The Global\ prefix places the mutex in the machine-wide kernel
							// namespace, so instances in different user sessions see the same
							// object.
							Mutex.OpenExisting("Global\\AldeTo_Mutex");
							logIt("Only one instance of this application is allowed!");
							goto END;
						}
						catch (WaitHandleCannotBeOpenedException)
						{
							// Only reached when no mutex existed at OpenExisting. Another instance
							// may create it first; this process goes on only if it created and so
							// owns the mutex, and releases it at END.
							bool createdNew;
							g_mutex = new Mutex(true, "Global\\AldeTo_Mutex", out createdNew);
							if (!createdNew)
							{
								g_mutex = null;
								logIt("Only one instance of this application is allowed!");
								goto END;
							}
						}
						catch (Exception)
						{
							ret = 2;
							logIt("Create mutex error.");
							goto END;
						}
						
                        // Compares this process's own directory with the target folder, ignoring
                        // case. The compare is a plain string compare, so two different spellings
                        // of one path count as different.
                        string myPath = Process.GetCurrentProcess().MainModule.FileName;
                        string exePath = Path.GetDirectoryName(myPath);
                        tmpPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        tmpPath = Path.Combine(tmpPath, "FenteLix");
                        logIt(string.Format("exePath: {0}\r\ntmpPath: {1}", exePath, tmpPath));
                        // Only a copy running from the FenteLix folder under CommonApplicationData
                        // does the real work. Any other location copies the exe there, starts the
                        // copy with the same arguments and apstEnv as working directory, then
                        // exits without waiting for it.
                        if (string.Compare(exePath, tmpPath, true) != 0)
                        {
                            logIt("copy myself to tmp folder and run then exit current process");
                            // The copy keeps this exe's file name and overwrites any earlier copy.
                            // A copy failure is only logged, and the File.Exists check below
                            // decides whether a relaunch happens.
                            string anotherPath = Path.Combine(tmpPath, Path.GetFileName(myPath));
                            try
                            {
                                File.Copy(myPath, anotherPath, true);
                            }
                            catch (Exception e1)
                            {
                                logIt(string.Format("copy file exception. err: {0}", e1.ToString()));
                            }
                            if (File.Exists(anotherPath))
                            {
                                string param = string.Empty;
                                // Rebuilds the command line by joining each argument with a
                                // trailing space.
                                for (int k = 0; k < args.Length; k++)
                                {
                                    param += args[k] + " ";
                                }
                                logIt(string.Format("try to restart myself:{0}, param:{1}", anotherPath, param));
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = anotherPath;
                                startInfo.Arguments = param;
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo.CreateNoWindow = true;
                                startInfo.WorkingDirectory = apstEnv;
                                // The child is not waited for. This instance goes to END and
                                // releases its mutex, and the child, which first sleeps two
                                // seconds, can then create the mutex for itself.
                                System.Diagnostics.Process.Start(startInfo);
                            }
                            else
                            {
                                logIt("[ERROR] start tmp exe fail");
                            }
                            goto END;
                        }
                        
                        // InstallContext parses switches such as -PrepareEnv, and a switch given
                        // without a value counts as true. Only the first matching switch below
                        // runs, in the order help, PrepareEnv, StartDownLoad, UpdateEnv.
                        InstallContext paramInfo = new InstallContext(null, args);

                        // -debug blocks on a key press before any work starts. It can be combined
                        // with any other switch.
                        if (paramInfo.IsParameterTrue("debug"))
                        {
                            Console.WriteLine("Wait for debug, press any key to continue...");
                            Console.ReadKey();
                        }

                        #region logic for specified parameters
                        if (paramInfo.IsParameterTrue("help"))
                        {
                            help();
						}
						else if (paramInfo.IsParameterTrue("PrepareEnv"))
						{
                            // Each step's failure ends the run with ret 1. The order is: kill the
                            // running tools, mirror hydra into FDDownloadTools, ensure
                            // clientStatus.json, download, company settings, deploy, shortcut,
                            // then a fresh mirror and a background download.
                            killDL();
							string downloadPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                            ClearTargetBeforeCopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath);
                            // The matching files in the target were deleted just before, and then
                            // the whole hydra tree is copied with overwrite. The old tools must
                            // already be killed at this point.
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath, true);
                            checkStatusJson(strCompanyID, strSolutionID, strProductID);
                            int errDL = -1;
                            // Tries the one-shot download up to three times, waiting for each
                            // attempt to finish.
                            for(int j=0;j<3; j++)
                            {
                                logIt(string.Format("run download:{0} times", j));
                                errDL = runDownload(strUrl, -1, true);
                                // Exit code 100 also stops the retries, but the check below
                                // accepts only 0, so a final 100 still fails the run with ret 1.
                                if (0 == errDL || 100 == errDL)
                                    break;
                            }
							
                            if (errDL != 0)
                            {
                                ret = 1;
                                logIt(string.Format("download fail({0})", errDL));
                                goto END;
                            }
                            
                            // Company settings are fetched only after a successful download, again
                            // with up to three attempts, and only exit code 0 counts as success.
                            int outCode = -1;
                            for(int m=0;m<3;m++)
                            {
                                logIt(string.Format("run company setting:{0} times", m));
                                outCode = callhydraSetting();
                                if (0 == outCode)
                                    break;
                            }
                            
                            if (outCode != 0)
                            {
                                ret = 1;
                                logIt(string.Format("Get company settings fail({0})", outCode));
                                goto END;
                            }

                            // The deploy gets up to three attempts. Each attempt runs the
                            // pre-deploy tool again before starting the deployer.
                            int errDP = -1;
                            for(int n=0; n<3; n++)
                            {
                                logIt(string.Format("run deploy:{0} times", n));
                                errDP = runDeploy(-1);
                                if (0 == errDP)
                                    break;
                            }
							
                            if (errDP != 0)
                            {
                                ret = 1;
                                logIt(string.Format("deploy fail({0})", errDP));
                                goto END;
                            }

                            // The shortcut tool is optional and is started without waiting, so its
                            // result never affects ret.
                            string twShortCut = Path.Combine(apstEnv, "twCreateShortCut.exe");
                            if (File.Exists(twShortCut))
                            {
                                logIt(string.Format("run create shortcut: {0}", twShortCut));
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = twShortCut;
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo.CreateNoWindow = true;
                                startInfo.WorkingDirectory = apstEnv;
                                System.Diagnostics.Process.Start(startInfo);
                            }

                            // Mirrors hydra into FDDownloadTools a second time, after the deploy,
                            // and then starts the normal downloader. The downloader is not waited
                            // for, and its exit code is ignored.
                            ClearTargetBeforeCopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath);
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath, true);
                            checkStatusJson(strCompanyID, strSolutionID, strProductID);
                            runDownload(strUrl, 0, false);
						}
						else if (paramInfo.IsParameterTrue("StartDownLoad"))
						{
							// Same refresh of the tool folder as the other switches, followed only
							// by the non-waiting background download. No deploy runs.
							killDL();
							string downloadPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                            ClearTargetBeforeCopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath);
							Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath, true);
                            checkStatusJson(strCompanyID, strSolutionID, strProductID);
                            runDownload(strUrl, 0, false);
                        }
						else if (paramInfo.IsParameterTrue("UpdateEnv"))
                        {
                            // Deploys once, with no retries, from whatever DownloadTemp already
                            // holds. It then re-mirrors the tools and starts the background
                            // download, as -PrepareEnv does.
                            killDL();
							string downloadPath = System.IO.Path.Combine(tmpPath, "FDDownloadTools");
                            ClearTargetBeforeCopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath);
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath, true);
                            // The deploy key is cleared before the deploy and set to its exit code
                            // afterwards. If the run ends in between, the key stays empty.
                            win32API.WritePrivateProfileString("AldeTo", "deploy", "", Path.Combine(apstEnv, "tetherwing.ini"));
                            int errDP = runDeploy(-1);
                            win32API.WritePrivateProfileString("AldeTo", "deploy", string.Format("{0}",errDP), Path.Combine(apstEnv, "tetherwing.ini"));
                            // Only these three deploy exit codes mark the run as failed. Any other
                            // nonzero code, including -1 from an exception, leaves ret at 0.
                            if (errDP == 9 || errDP == 21 || errDP == 10000)
                            {
                                ret = 1;
                            }
                            // These steps run whatever the deploy result was, so the background
                            // download is started even after a failed deploy.
                            ClearTargetBeforeCopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath);
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(Path.Combine(apstEnv, "hydra"), downloadPath, true);
                            checkStatusJson(strCompanyID, strSolutionID, strProductID);
                            runDownload(strUrl, 0, false);
                        }
                        else
                        {
                            help();
                        }
                        #endregion
                    }
                }
                
            }
            catch (Exception e)
            {
                // task fail
                ret = 1;
                logIt(string.Format("exception happen: {0}", e.ToString()));
            }
        // Every path, including the early exits through goto, ends here. errcode is written to
        // tetherwing.ini with ret: 0 for success, 1 for a failed stage, an exception or missing
        // settings, and 2 when the mutex could not be created.
        END:
            try
            {
                // Runs for every path, including the early exits for an instance that is already
                // running and for the relaunch. Those paths write errcode 0, the same value as a
                // successful run.
                win32API.WritePrivateProfileString("AldeTo", "errcode", string.Format("{0}",ret), Path.Combine(apstEnv, "tetherwing.ini"));
                DateTime endTime = System.DateTime.Now;
                logIt(string.Format("{0} --- end AldeTo task\r\n", endTime));
                // Only the instance that created the mutex releases it. The instance that merely
                // found it, or lost the race to create it, has g_mutex null and skips the release.
                if (null != g_mutex)
                {
                    g_mutex.ReleaseMutex();
                    g_mutex = null;
                }
            }
            catch (Exception e2)
            {
                logIt(string.Format("exception happen, err: {0}\n", e2.ToString()));
            }

            return ret;
        }
    }
}
