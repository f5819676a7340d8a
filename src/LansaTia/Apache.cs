/*
 * Starts, stops, checks and registers the Apache web server in one of two modes chosen by
 * Installation.getInstallationMode(). In "single" mode it runs httpd.exe from the installation
 * path as a child process stored in Installation.httpdUserProcess, and it finds that process again
 * through httpd\logs\httpd.pid. In any other mode it drives a Windows service located by
 * getApacheService. Every start first calls ensurePHPExtensionDependencies, which copies PHP's
 * dependency DLLs next to httpd.exe. Most failures are swallowed, so callers learn of a problem
 * mainly through isApacheRunning.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Threading;

namespace LansaTia
{
    public static class Apache
    {


        /// <summary>
        /// Prefers the legacy "ApacheNorvofenLansaTia" service over "LansaTiaHTTPD"; returns null
        /// when neither exists.
        /// </summary>
        public static ServiceController getApacheService()
        {
            // GetServices can throw, for example when the service manager cannot be queried; any
            // exception makes the method return null.
            try
            {
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ApacheNorvofenLansaTia");
                if (service != null) return service;

                // The service list is read a second time here rather than reusing the first
                // result.
                service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "LansaTiaHTTPD");
                if (service != null) return service;
            }
            catch (Exception) { }
            return null;
        }

        public static void startApache()
        {
            ensurePHPExtensionDependencies();

            // Any mode value other than "single" falls through to the service branch below.
            if (LansaTia.Installation.getInstallationMode() == "single")
            {
                // Single / local instance mode

                 String ipath = LansaTia.Installation.InstallationPath;

                 // A new httpd is started only when none has been launched or the stored one has
                 // exited, so calling this while the child runs does nothing beyond the DLL copy.
                 if ((Installation.httpdUserProcess == null) || Installation.httpdUserProcess.HasExited)
                 {
                     if (!File.Exists(ipath + @"httpd\bin\httpd.exe")) return; // wait until finishing downloading
                     // Impersonation is undone on both exits: in the catch before the rethrow, and
                     // after a normal finish.
                     LansaTia.Windows.ImpersonatePowerUser();
                     try
                     {
                         // Each attempt replaces httpdUserProcess with a new Process. A failing
                         // start costs about two seconds per attempt, six in all, and leaves the
                         // last exited process stored.
                         for (int i = 0; i < 3; i++) // 3 attempts (in case of hiccups)
                         {
                             LansaTia.Installation.httpdUserProcess = new Process();
                             LansaTia.Installation.httpdUserProcess.StartInfo.FileName = ipath + @"httpd\bin\httpd.exe";
                             LansaTia.Installation.httpdUserProcess.StartInfo.RedirectStandardOutput = true;
                             LansaTia.Installation.httpdUserProcess.StartInfo.RedirectStandardError = true;
                             LansaTia.Installation.httpdUserProcess.StartInfo.UseShellExecute = false;
                             LansaTia.Installation.httpdUserProcess.StartInfo.CreateNoWindow = true;

                             try
                             {
                                 // Puts the php folder first on the child's PATH so httpd can
                                 // resolve PHP's DLLs; if this fails, the child starts with the
                                 // inherited PATH.
                                 LansaTia.Installation.httpdUserProcess.StartInfo.EnvironmentVariables["PATH"] = ipath + "php;" + LansaTia.Installation.httpdUserProcess.StartInfo.EnvironmentVariables["PATH"];
                             }
                             catch (System.Exception) { }

                             LansaTia.Installation.httpdUserProcess.Start();

                             // check if the web server exited (failed to start)
                             LansaTia.Installation.httpdUserProcess.WaitForExit(1000);
                             // httpd still alive after one second counts as a successful start; an
                             // early exit means it failed and the loop retries.
                             if (!LansaTia.Installation.httpdUserProcess.HasExited) break;
                             System.Threading.Thread.Sleep(1000);
                         }
                     }
                     catch (Exception)
                     {
                         LansaTia.Windows.UndoImpersonatePowerUser();
                         throw;
                     }
                     LansaTia.Windows.UndoImpersonatePowerUser();
                 }
                 return;
            }
            {
                // Service Mode

                ServiceController service = getApacheService();
                // Service mode returns quietly when neither service name is registered.
                if (service == null) return;

                // Waits up to 300 × 100 ms, about 30 seconds, for a pending stop to end. The
                // controller is fetched again each time because a ServiceController does not
                // update its Status by itself; if the service disappears, the method returns.
                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StopPending); i++)
                {
                    service = getApacheService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };

                // Apache Windows Service Mode activate ApacheNorvofenLansaTia
                if ((service.Status != ServiceControllerStatus.Running) && (service.Status != ServiceControllerStatus.StartPending))
                {
                    // Only Stopped or Paused services reach Start; any error from Start is ignored
                    // and the wait below decides the outcome.
                    try
                    {
                        //Status is either Stopped or Paused
                        service.Start();
                        service.Refresh();
                    }
                    catch (Exception) { }
                }
                // Same 30 second poll while the service reports StartPending; a timeout returns
                // without an error.
                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StartPending); i++)
                {
                    service = getApacheService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };
            }
        }

        
        public static void stopApache()
        {
            // Single mode first targets the PID recorded in httpd.pid, then sweeps by name and
            // path.
            if (LansaTia.Installation.getInstallationMode() == "single")
            {
                try
                {
                    // try to stop it based on PID
                    String pidFile = Installation.InstallationPath + "httpd\\logs\\httpd.pid";
                    if (File.Exists(pidFile))
                    {
                        int PID;
                        // Unparseable pid content skips the kill and goes straight to deleting the
                        // file.
                        if (int.TryParse(System.IO.File.ReadAllText(pidFile).Trim(), out PID))
                        {
                            try
                            {
                                try
                                {
                                    Process process = Process.GetProcessById(PID);
                                    // The name check keeps a reused PID that now belongs to
                                    // another program from being killed.
                                    if ((process.ProcessName == "httpd") && !process.HasExited)
                                    {
                                        // CloseMainWindow is a polite request; Kill runs after the
                                        // 500 ms wait either way.
                                        process.CloseMainWindow();
                                        process.WaitForExit(500);
                                        process.Kill();
                                    }
                                }
                                catch (ArgumentException) { } // invalid process id (a principle decendant of Exception)
                                catch (InvalidOperationException) { } // no associated process found (a principle decendant of Exception)
                                catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode == 5) LansaTia.Windows.ProcessAccessDenied = true; } // access denied // this is here only for completeness - we don't have any processes that aren't ours
                            }
                            catch (Exception) { }
                        }
                        // The pid file is deleted whether or not a matching process was found, so
                        // isApacheRunning reports false afterwards.
                        File.Delete(pidFile);
                    }

                    // if that doesn't work, look at all processes
                    Windows.KillProcessByNameUnderPathWait("httpd", Installation.InstallationPath, 5000);                }
                catch (Exception) { }

                return;
            }
            {
                ServiceController service = getApacheService();
                if (service == null) return;

                // Apache Windows Service Mode stop ApacheNorvofenLansaTia
                if ((service.Status != ServiceControllerStatus.Stopped) && (service.Status != ServiceControllerStatus.StopPending))
                {
                    // Stop is requested only when the service is neither stopped nor already
                    // stopping; errors are ignored.
                    try
                    {
                        service.Stop();
                        service.Refresh();
                    }
                    catch (Exception) { }
                }
                // Waits up to about 30 seconds for the stop to finish, then returns without
                // reporting a timeout.
                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StopPending); i++)
                {
                    service = getApacheService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };
            }
        }

        // Copies the DLLs that PHP extensions depend on from the PHP folder next to httpd.exe, so httpd can find them
        public static void ensurePHPExtensionDependencies()
        {
            try
            {
                // Paths are built by plain concatenation, so InstallationPath must end with a
                // backslash.
                string phpDir = Installation.InstallationPath + @"php\";
                string httpdBin = Installation.InstallationPath + @"httpd\bin\";
                // Nothing is copied until both folders exist, for example while files are still
                // being downloaded.
                if (!Directory.Exists(phpDir) || !Directory.Exists(httpdBin)) return;

                // libssh2 (refreshed whenever it changes)
                copyPHPDependencyDLL(phpDir, httpdBin, "libssh2.dll", true);

                // Many PHP builds depend on these extra DLLs. If any are missing the extension
                // fails with: "The specified module could not be found", even when the .dll loads.
                copyPHPDependencyDLL(phpDir, httpdBin, "nghttp2.dll", false);

                // OpenSSL compatibility: some PHP extensions were built against OpenSSL 3,
                // while others were built against OpenSSL 1.1. Ensure both DLL names exist.
                copyPHPDependencyDLL(phpDir, httpdBin, "libcrypto-3-x64.dll", false);
                copyPHPDependencyDLL(phpDir, httpdBin, "libssl-3-x64.dll", false);
                copyPHPDependencyDLL(phpDir, httpdBin, "libcrypto-1_1-x64.dll", false);
                copyPHPDependencyDLL(phpDir, httpdBin, "libssl-1_1-x64.dll", false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies one DLL from the PHP folder into httpd\bin. An existing target is left alone
        /// unless overwriteWhenChanged is true; then it is replaced only when the size or the UTC
        /// last-write time differs. Example: a source of 200 KB and a target of 180 KB cause a
        /// copy, while equal sizes and equal times skip it.
        /// </summary>
        private static void copyPHPDependencyDLL(string phpDir, string httpdBin, string dllName, bool overwriteWhenChanged)
        {
            try
            {
                string phpFile = phpDir + dllName;
                string runFile = httpdBin + dllName;
                // A DLL absent from the PHP build is simply skipped.
                if (!File.Exists(phpFile)) return;

                if (File.Exists(runFile))
                {
                    if (!overwriteWhenChanged) return;

                    FileInfo phpInfo = new FileInfo(phpFile);
                    FileInfo runInfo = new FileInfo(runFile);
                    if (phpInfo.Length == runInfo.Length && phpInfo.LastWriteTimeUtc == runInfo.LastWriteTimeUtc) return;
                }

                // Overwrite is allowed because this line is also reached when the target exists
                // but differs; a copy that fails, for example because the file is in use, is
                // ignored.
                File.Copy(phpFile, runFile, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops the server, then deletes the older service name; without administrator rights only
        /// the stop happens.
        /// </summary>
        public static void uninstallOldApache()
        {
            stopApache();
            if (LansaTia.Windows.IsAdministrator)
                LansaTia.Windows.ShellExec("SC", "DELETE \"ApacheNorvofenLansaTia\"" );
        }

        /// <summary>
        /// Same as uninstallOldApache, for the newer "LansaTiaHTTPD" service name.
        /// </summary>
        public static void uninstallApache()
        {
            stopApache();
            if (LansaTia.Windows.IsAdministrator)
                LansaTia.Windows.ShellExec("SC", "DELETE \"LansaTiaHTTPD\"" );
        }

        public static void installApache()
        {
            String ipath = LansaTia.Installation.InstallationPath;
            if (!File.Exists(ipath + @"httpd\bin\httpd.exe")) return; // wait until finishing downloading
            // Registers httpd.exe as the "LansaTiaHTTPD" service; startApache then starts it if
            // the installation is in service mode, though getApacheService still prefers the older
            // service if that one is present.
            LansaTia.Windows.ShellExec(ipath + @"httpd\bin\httpd.exe", "-k install -n \"LansaTiaHTTPD\"" );
            startApache();
        }

        // Be careful, this function might return NULL!
        public static String getVersion()
        {
            String exeFilename = LansaTia.Installation.InstallationPath + @"httpd\bin\httpd.exe";
            // A missing executable gives an empty string, not null, so callers must test for both.
            if (!File.Exists(exeFilename)) // Binaries aren't installed (download in progress)
                return "";
            else
                return FileVersionInfo.GetVersionInfo(exeFilename).FileVersion;
        }

        public static Boolean isApacheRunning()
        {
            // Single mode relies only on the pid file: running means the PID in it belongs to a
            // live process named httpd.
            if (LansaTia.Installation.getInstallationMode() == "single")
            {
                try
                {
                    // check based on PID
                    String pidFile = Installation.InstallationPath + @"httpd\logs\httpd.pid";
                    if (File.Exists(pidFile))
                    {
                        int PID;
                        if (int.TryParse(System.IO.File.ReadAllText(pidFile).Trim(), out PID))
                        {
                            try
                            {
                                try
                                {
                                    Process process = Process.GetProcessById(PID);
                                    if ((process.ProcessName == "httpd") && !process.HasExited)
                                        return true;
                                }
                                catch (ArgumentException) { } // invalid process id (a principle decendant of Exception)
                                catch (InvalidOperationException) { } // no associated process found (a principle decendant of Exception)
                                catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode == 5) LansaTia.Windows.ProcessAccessDenied = true; } // access denied // this is here only for completeness - we don't have any processes that aren't ours
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }

                return false;
            }
            {
                ServiceController service = getApacheService();
                if (service == null) return false;
                // Every other status, including Paused and StartPending, counts as running.
                if ((service.Status == ServiceControllerStatus.Stopped) || (service.Status == ServiceControllerStatus.StopPending)) return false;
                return true;
            }
        }

    }
}
