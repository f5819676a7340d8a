using System;
using System.Linq;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using System.Reflection;

namespace LansaTia
{
    /// <summary>
    /// Every member is static, so the cached path and the mode override are shared by all callers
    /// in the process.
    /// </summary>
    public static class Installation
    {
        public static Process mysqlUserProcess = null;
        public static Process httpdUserProcess = null;

        /// <summary>
        /// Holds the resolved root with its trailing backslash; null means it has not been resolved
        /// yet, and the next InstallationPath read will resolve it again.
        /// </summary>
        public static string _installationPath = null;
        /// <summary>
        /// When non-null, getInstallationMode returns this value as it stands and skips the
        /// path-based check.
        /// </summary>
        public static string _setInstallationModeOverride = null;

        public static string InstallationPath
        {
            get
            {
                if (_installationPath == null)
                {
                    ServiceController[] services;
                    // Listing services can throw where no service manager is reachable; an empty
                    // array then lets the code fall through to the folder candidates.
                    try { services = ServiceController.GetServices(); }
                    catch (Exception) { services = new ServiceController[0]; } // no service manager
                    foreach (var service in services)
                    {
                        if (service.ServiceName == "ApacheNorvofenLansaTia")
                        {
                            ManagementObject wmiService;
                            wmiService = new ManagementObject("Win32_Service.Name='" + service.ServiceName + "'");                         
                            
                            // PathName is the service's full command line as WMI reports it,
                            // possibly quoted and followed by arguments.
                            string filename = wmiService.GetPropertyValue("PathName").ToString();
                            if (filename == "" || filename == null)
                            {
                                throw new Exception ("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E8043938245]");
                            }
                            if (!filename.Contains(@"httpd.exe"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E853290468253]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("httpd.exe")-1);
                            filename = filename.TrimStart(new char[] {'\"'});
                            if (!filename.Contains("\\"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E363306737978]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("\\"));
                            if (!filename.Contains("\\"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E2356087472369]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("\\"));
                            _installationPath = filename + @"\";
                            return _installationPath;
                        }
                    }
                    // Second pass, run only when the first service name was not found; it parses
                    // the path with the same steps.
                    foreach (var service in services)
                    {
                        if (service.ServiceName == "LansaTiaHTTPD")
                        {
                            ManagementObject wmiService;
                            wmiService = new ManagementObject("Win32_Service.Name='" + service.ServiceName + "'");

                            string filename = wmiService.GetPropertyValue("PathName").ToString();
                            if (filename == "" || filename == null)
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E8043938245]");
                            }
                            if (!filename.Contains(@"httpd.exe"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E853290468253]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("httpd.exe") - 1);
                            filename = filename.TrimStart(new char[] { '\"' });
                            if (!filename.Contains("\\"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E363306737978]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("\\"));
                            if (!filename.Contains("\\"))
                            {
                                throw new Exception("Found Service 'ApacheNorvofenLansaTia' but failed to read path! [E2356087472369]");
                            }
                            filename = filename.Substring(0, filename.LastIndexOf("\\"));
                            _installationPath = filename + @"\";
                            return _installationPath;
                        }
                    }
                    // If Apache.getApacheService returns non-null at this point, the method throws
                    // instead of guessing a folder.
                    if (Apache.getApacheService() != null)
                    {
                        throw new Exception("Error resolving installation path.  Failed to find a path by service, but service exists and is active [E658074298563076]");
                    }
                    // Candidate order: the 32-bit Program Files folder, then the plain Program
                    // Files folder, and finally the per-user AppData folder as a fallback. The
                    // AppData folder is created if it is missing.
                    string checkInstallationPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Norvofen\LansaTia";
                    string defaultInstallationPath64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Norvofen\LansaTia";
                    string defaultInstallationPath86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @" (x86)\Norvofen\LansaTia";

                    try
                    {
                        // && binds tighter than ||, so this branch is entered when the x86 folder
                        // exists without a .npinstallmoving marker, or whenever the AppData folder
                        // does not exist. In either case the folder is used only if its
                        // www\index.php exists.
                        if (Directory.Exists(defaultInstallationPath86) && !File.Exists(defaultInstallationPath86 + @"\.npinstallmoving") || !Directory.Exists(checkInstallationPath))
                        {
                            if (File.Exists(defaultInstallationPath86 + @"\www\index.php"))
                            {
                                _installationPath = defaultInstallationPath86 + @"\";
                                return _installationPath;
                            }
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        if (Directory.Exists(defaultInstallationPath64) && !File.Exists(defaultInstallationPath64 + @"\.npinstallmoving") || !Directory.Exists(checkInstallationPath))
                        {
                            if (File.Exists(defaultInstallationPath64 + @"\www\index.php"))
                            {
                                _installationPath = defaultInstallationPath64 + @"\";
                                return _installationPath;
                            }
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        // The AppData path is cached before the directory is created, so the
                        // property returns it even if creation fails.
                        _installationPath = checkInstallationPath + @"\";
                        if (!Directory.Exists(checkInstallationPath))
                        {
                            Windows.CreateDirectory(checkInstallationPath);
                        }
                    }
                    catch (Exception) { }
                }
                return _installationPath;
            }
        }

        public static bool isNpInstalled
        {
            get
            {
                // The concatenation depends on InstallationPath ending with a backslash.
                return System.IO.File.Exists(Installation.InstallationPath + @"www\index.php");
            }
        }

        public static void launchLansaTia()
        {
            // Prefers the client when Client.isInstalled reports true; otherwise it opens the
            // local URL in the default browser.
            if (Client.isInstalled())
            {
                Client.Start();
                return;
            }
            launchLansaTiaInBrowser();
        }
        
        public static void launchLansaTiaInBrowser()
        {
            // Impersonation is undone on both the success and failure paths, and the bare throw
            // rethrows the original exception unchanged.
            Windows.ImpersonatePowerUser();
            try
            {
                System.Diagnostics.Process.Start(Core.LOCAL_NP_URL);
            }
            catch (Exception)
            {
                Windows.UndoImpersonatePowerUser();
                throw;
            }
            Windows.UndoImpersonatePowerUser();
        }

        public static string getNPLic()
        {
            try
            {
                // Removes the selected column's name and the CRLF after it from the query output,
                // then trims leftover CR/LF characters. Any exception gives an empty string.
                return MariaDB.mysqlExecSQL("SELECT definevalue FROM lansatia.serversetup WHERE definename = 'np_license'").Replace("definevalue\r\n", "").Trim(new char[] { '\n', '\r' }); ;
            }
            catch { }
            return "";
        }

        public static string getNPBuild()
        {
            try
            {
                // Uses two sentinels: "-2" when the query returns nothing and "-3" when it throws,
                // so callers can tell the two cases apart.
                string b = MariaDB.mysqlExecSQL("SELECT definevalue FROM lansatia.serversetup WHERE definename = 'np_build'").Replace("definevalue\r\n", "").Trim(new char[] { '\n', '\r' });
                if (b == "")
                {
                    b = "-2";
                }
                return b;
            }
            catch { }
            return "-3";
        }

        /// <summary>
        /// Clears the cache so the next InstallationPath read looks at services and folders again.
        /// </summary>
        public static void ResetInstallationPath()
        {
            Installation._installationPath = null;
        }


        /// <summary>
        /// Writes a PHP file such as &lt;?php return "Beta"; that getReleasechannel parses back.
        /// The uploads folder is created first, and write errors are ignored.
        /// </summary>
        public static void setReleasechannel(string channelname)
        {
            string targetDirectory = Installation.InstallationPath + @"www\uploads";
            if (!Directory.Exists(targetDirectory))
            {
                Windows.CreateDirectory(targetDirectory);
            }
            string targetFile = targetDirectory + @"\releasechannel.php";
            try
            {
                System.IO.File.WriteAllText(targetFile, "<?php return \"" + channelname + "\";");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Same storage pattern as setReleasechannel; getUserSelectedPHPVersion reads the value
        /// back.
        /// </summary>
        public static void setPHPVersionSetting(string phpversionstring)
        {
            string targetDirectory = Installation.InstallationPath + @"www\uploads";
            if (!Directory.Exists(targetDirectory))
            {
                Windows.CreateDirectory(targetDirectory);
            }
            string targetFile = targetDirectory + @"\userselectedphpversion.php";
            try
            {
                System.IO.File.WriteAllText(targetFile, "<?php return \"" + phpversionstring + "\";");
            }
            catch (Exception) { }
        }

        public static void setUpdateMessageAsRead(int id)
        {
            // Checks first so that an id is never appended twice.
            if (isUpdateMessageMarkedAsRead(id))
            {
                return;
            }
            string targetDirectory = Installation.InstallationPath + @"www\uploads";
            if (!Directory.Exists(targetDirectory))
            {
                Windows.CreateDirectory(targetDirectory);
            }
            string targetFile = targetDirectory + @"\installerReadUpdateMessages.bin";
            try
            {
                // The braces delimit each id, so checking id 1 looks for "{1}" and does not match
                // the stored "{12}".
                System.IO.File.AppendAllText(targetFile, "{" + id.ToString() + "}");
            }
            catch (Exception) { }
        }

        public static bool isUpdateMessageMarkedAsRead(int id)
        {
            string targetDirectory = Installation.InstallationPath + @"www\uploads";
            if (!Directory.Exists(targetDirectory))
            {
                // Creates the uploads folder as a side effect, even though this is only a check.
                Windows.CreateDirectory(targetDirectory);
            }
            string targetFile = targetDirectory + @"\installerReadUpdateMessages.bin";
            if (!System.IO.File.Exists(targetFile))
            {
                return false;
            }
            string content = "";
            try
            {
                content = System.IO.File.ReadAllText(targetFile);
            }
            catch (Exception) 
            {
                // If the file exists but cannot be read, the id is reported as read, so
                // setUpdateMessageAsRead will not append to it.
                return true;
            }

            if (content.Contains("{" + id.ToString() + "}"))
            {
                return true;
            }
            return false;
        }

        public static string getReleasechannel()
        {
            string targetFile = Installation.InstallationPath + @"www\uploads\releasechannel.php";
            string content;
            try
            {
                if (!System.IO.File.Exists(targetFile))
                {
                    return "Stable";
                }
                content = System.IO.File.ReadAllText(targetFile);
            }
            catch (Exception)
            {
                return "Stable";
            }
            // Captures the text between the quotes after return. For <?php return "Beta"; group 1
            // is "Beta". An empty value "" cannot match [^"]+, so it falls back to "Stable".
            Regex r = new Regex(@"\breturn\s*""([^""]+)"";");
            Match m = r.Match(content);
            if (!m.Success)
            {
                return "Stable";
            }
            return m.Groups[1].Value;
        }
        public static string getUserSelectedPHPVersion()
        {
            string targetFile = Installation.InstallationPath + @"www\uploads\userselectedphpversion.php";
            string content;
            try
            {
                if (!System.IO.File.Exists(targetFile))
                {
                    return "";
                }
                content = System.IO.File.ReadAllText(targetFile);
            }
            catch (Exception)
            {
                return "";
            }
            // Same parsing as getReleasechannel, but a missing file, read error or failed match
            // gives an empty string.
            Regex r = new Regex(@"\breturn\s*""([^""]+)"";");
            Match m = r.Match(content);
            if (!m.Success)
            {
                return "";
            }
            return m.Groups[1].Value;
        }
        public static string getInstallationMode()
        {
            if (_setInstallationModeOverride != null)
            {
                return _setInstallationModeOverride;
            }
            try
            {
                // The check is a case-sensitive substring test. A root under the user's AppData
                // folder means "single", and any failure while resolving the path also gives
                // "single"; everything else is "server".
                if (Installation.InstallationPath.Contains(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
                {
                    return "single";
                }
            }
            catch (Exception) { return "single"; }
            return "server";
        }

        public static string getPHPVersion()
        {
            string targetFile = Installation.InstallationPath + @"php\php.exe";
            try
            {
                if (!System.IO.File.Exists(targetFile))
                {
                    return "";
                }
                // Reads the Windows version resource of php.exe, not the output of running it. A
                // missing file or any error gives an empty string.
                var versionInfo = FileVersionInfo.GetVersionInfo(targetFile);
                return versionInfo.FileVersion;
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string getInstallerEXEPath()
        {
            // Candidates are tried in this order, and the first existing file wins: the
            // installation root, its parent, the 32-bit Program Files product folder, the running
            // assembly's folder, and that folder's parent. If none exists, the method returns
            // null.
            string installerExe = @"\" + Core.SERVER_INSTALLER_EXE_NAME;
            string tryTargetFile = Installation.InstallationPath + installerExe;
            try
            {
                if (System.IO.File.Exists(tryTargetFile))
                {
                    return tryTargetFile;
                }
            }
            catch (Exception) { }
            try
            {
                tryTargetFile = Installation.InstallationPath + @"\..\" + installerExe;
                if (System.IO.File.Exists(tryTargetFile))
                {
                    return tryTargetFile;
                }
            }
            catch (Exception) { }
            string LansaTiaInstallationPath = "";
            try
            {
                LansaTiaInstallationPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @" (x86)\Norvofen\LansaTia";
                tryTargetFile = LansaTiaInstallationPath + installerExe;
                if (System.IO.File.Exists(tryTargetFile))
                {
                    return tryTargetFile;
                }
            }
            catch (Exception) { }

            string startPath = "";
            try
            {
                startPath = Assembly.GetExecutingAssembly().Location;
                if (System.IO.File.Exists(startPath) && !System.IO.Directory.Exists(startPath))
                {
                    // Rebuilds the path without its last segment. For example, "C:\A\B\app.exe"
                    // splits into four parts and becomes "C:\A\B\"; the next line trims the
                    // trailing backslash before adding the file name.
                    string[] splitPath = startPath.Replace("/", @"\").Split(new char[] { '\\' });
                    startPath = "";
                    for (int i = 0; i < splitPath.Length - 1; i++)
                    {
                        if (splitPath.Length - 1 != i)
                        {
                            startPath += splitPath[i] + @"\";
                        }
                    }
                }
                tryTargetFile = startPath.TrimEnd(new char[] { '\\' }) + @"\" + installerExe.TrimStart(new char[] { '\\' });
                if (System.IO.File.Exists(tryTargetFile))
                {
                    return tryTargetFile;
                }
            }
            catch (Exception) { }
            try
            {
                // startPath is still empty if Location could not be read, and then this candidate
                // is skipped.
                if (startPath.Length > 0)
                {
                    tryTargetFile = startPath.TrimEnd(new char[] { '\\' }) + @"\.." + installerExe;
                    if (System.IO.File.Exists(tryTargetFile))
                    {
                        return tryTargetFile;
                    }
                }
            }
            catch (Exception) { }

            return null;
        }
    }
}
