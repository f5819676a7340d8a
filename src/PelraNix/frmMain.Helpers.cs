/*
 * Helper members of the installer's main form. They restart the process with administrator rights
 * while carrying its command-line state along, and delete directories with recovery from
 * executables held by the client service, MariaDB or Apache. They also copy directory trees either
 * strictly or with Abort/Retry/Ignore dialogs, and choose an installation path from the selected
 * mode. They read and write form fields declared elsewhere in frmMain, such as silent, which turns
 * dialogs into rethrown exceptions or console output. The MariaDB helpers drive the mysql client
 * through the redirected standard streams of the process MariaDB.startMySQLInput returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LansaTia;

namespace PelraNix
{
    public partial class frmMain
    {
        /// <summary>
        /// AppendPreservedArgs maps Client and ClientService to their own --subinstaller values and
        /// any other value to server.
        /// </summary>
        public enum SubInstallerMode
        {
            Server,
            Client,
            ClientService
        }

        public static string VersionNumber
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Deletes a directory, and on an access error naming a known executable, stops what holds
        /// it and tries once more. The branches compare the full exception message, so they match
        /// only messages worded exactly as these English texts.
        /// </summary>
        public void DirectoryDeleteRetry(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
            }
            catch (UnauthorizedAccessException exception)
            {
                bool runStandardErrorHandling = false;
                // A denied installer executable is skipped without retry or dialog, so the method
                // returns with the directory possibly only partly deleted.
                if (exception.Message == "Access to the path 'LansaTia Windows Installer.exe' is denied.")
                {
                    // Ignore
                }
                else if (exception.Message == "Access to the path 'LansaTia Client Service.exe' is denied.")
                {
                    // The service is stopped both before and after uninstalling, and processes of
                    // that name get a 1000 ms wait before the single retry; a failed retry falls
                    // through to the dialog with the original exception.
                    ClientService.stopNPClientService();
                    ClientService.uninstallNPClientService();
                    ClientService.stopNPClientService();
                    Windows.KillProcessByNameWait("LansaTia Client Service", 1000);

                    try
                    {
                        Directory.Delete(path, recursive);
                    }
                    catch
                    {
                        // Fall into normal error handling below.
                        runStandardErrorHandling = true;
                    }
                }
                else if (exception.Message == "Access to the path 'mysqld.exe' is denied.")
                {
                    // Only stop and uninstall precede the retry; unlike the other two recovery
                    // branches no process call is made.
                    MariaDB.stopMySQL();
                    MariaDB.uninstallMySQL();
                    try
                    {
                        Directory.Delete(path, recursive);
                    }
                    catch
                    {
                        // Fall into normal error handling below.
                        runStandardErrorHandling = true;
                    }
                }
                else if (exception.Message == "Access to the path 'httpd.exe' is denied.")
                {
                    Apache.stopApache();
                    Apache.uninstallApache();
                    // The process call is limited to httpd under the installation path with a 2000
                    // ms wait. This branch never reaches the dialog: success returns, and failure
                    // rethrows the original exception even when not silent.
                    Windows.KillProcessByNameUnderPathWait("httpd", Installation.InstallationPath, 2000);

                    try
                    {
                        Directory.Delete(path, recursive);
                        return;
                    }
                    catch
                    {
                        // Rethrow the original error below.
                    }
                    throw;
                }
                else
                {
                    runStandardErrorHandling = true;
                }

                if (runStandardErrorHandling)
                {
                    if (silent) throw;
                    string processLockingFileString = Windows.GetProcessLockingFileString(path.Trim(new char[] { '\\' }));
                    // When no process is reported for the directory itself, the file name is taken
                    // from the quoted part of the message: "Access to the path 'x.dll' is denied."
                    // splits on apostrophes into three parts, and x.dll is appended directly to
                    // path. A name containing an apostrophe gives more parts and is skipped.
                    if (processLockingFileString == "" && exception.Message.StartsWith("Access to the path '"))
                    {
                        string[] splitMessage = exception.Message.Split(new char[] { '\'' });
                        if (splitMessage.Length == 3)
                        {
                            processLockingFileString = Windows.GetProcessLockingFileString(path + splitMessage[1]);
                        }
                    }
                    DialogResult result = MessageBox.Show(exception.Message + (processLockingFileString == "" ? "" : "\n\n" + processLockingFileString), "Error Deleting File", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                    // Retry repeats the whole delete, special-case branches included, with no
                    // limit on repeats; Ignore returns normally and leaves the directory in place;
                    // Abort rethrows.
                    if (result == DialogResult.Retry)
                    {
                        DirectoryDeleteRetry(path, recursive);
                    }
                    else if (result == DialogResult.Abort)
                    {
                        throw;
                    }
                }
            }
            catch (IOException exception)
                {
                    // A missing path is treated as already deleted, since
                    // DirectoryNotFoundException derives from IOException and carries this English
                    // message; other I/O errors follow the same silent and dialog rules as above,
                    // without the locking-process lookup.
                    if (!exception.Message.StartsWith("Could not find a part of the path "))
                    {
                        if (silent) throw;
                        DialogResult result = MessageBox.Show(exception.Message, "Error Deleting Directory", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                        if (result == DialogResult.Retry)
                        {
                            DirectoryDeleteRetry(path, recursive);
                        }
                        else if (result == DialogResult.Abort)
                        {
                            throw;
                        }
                    }
                }
        }

        public void setInstallationMode(string mode)
        {
            // The selection is stored even when nothing else happens, so
            // getUserSelectedInstallationPath reflects it at once.
            userSelectedInstallationMode = mode;

            string currentMode = Installation.getInstallationMode();
            if (currentMode != mode && Installation.isNpInstalled)
            {
                // Without elevation RequireAdminRights shows a prompt and stores
                // "--set-install-mode=" plus the mode for the elevated restart, and nothing
                // changes here; with elevation the change runs on a new thread that receives mode
                // as its start parameter, leaving the UI thread free.
                if (RequireAdminRights("--set-install-mode=" + mode))
                {
                    ShowChangingInstallationMode();

                    Thread changingInstallationMode = new Thread(ChangeInstallationMode);
                    changingInstallationMode.Start(mode);
                }
            }
        }

        private string getNPLic()
        {
            // Precedence: a non-empty installAsLicense, then the stored license with null turned
            // into an empty string; an empty result becomes the "[MigratingOld]" marker while
            // migration is active.
            if (installAsLicense != "" && installAsLicense != null) return installAsLicense;

            string npLic = Installation.getNPLic();
            if (npLic == null) npLic = "";

            if (npLic == "" && migrationIsActive)
            {
                npLic = "[MigratingOld]";
            }

            return npLic;
        }

        public string getUserSelectedInstallationPath()
        {
            string installPath;
            // A null mode means nothing was chosen, so the current installation path is returned;
            // "server" probes Program Files, and every other value installs under the roaming
            // application data folder.
            if (userSelectedInstallationMode == null)
            {
                installPath = Installation.InstallationPath;
            }
            else if (userSelectedInstallationMode == "server")
            {
                // checking if LansaTia/ already exists in either of these paths
                // if it does not exist then it defaults to ProgramFiles (x64 or sometimes (x86) depending on Windows 7/8/8.1)
                string ProgramFilesFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // An existing install is preferred, first under Program Files, then under the same
                // folder name with " (x86)" appended, e.g. C:\Program Files becomes C:\Program
                // Files (x86); a new install goes under Program Files if that folder exists. Both
                // this and the per-user result end with a backslash.
                if (System.IO.Directory.Exists(ProgramFilesFolder + "\\Norvofen\\LansaTia"))
                {
                    installPath = ProgramFilesFolder + "\\Norvofen\\LansaTia\\";
                }
                else if (System.IO.Directory.Exists(ProgramFilesFolder + " (x86)\\Norvofen\\LansaTia"))
                {
                    installPath = ProgramFilesFolder + " (x86)\\Norvofen\\LansaTia\\";
                }
                else if (System.IO.Directory.Exists(ProgramFilesFolder))
                {
                    installPath = ProgramFilesFolder + "\\Norvofen\\LansaTia\\";
                }
                else
                {
                    installPath = ProgramFilesFolder + " (x86)\\Norvofen\\LansaTia\\";
                }
            }
            else
            {
                // Installs under current user profile.
                string appData = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                installPath = appData + "\\Norvofen\\LansaTia\\";
            }
            return installPath;
        }

        public void KillAll()
        {
            // Only sets each worker's kill flag and marks the run as a launcher task before
            // stopping the progress listener; no thread is joined here.
            killVCInstallThread = true;
            killUpdateThread = true;
            killSystemCheckThread = true;
            killExportThread = true;
            killImportThread = true;
            killMigrateThread = true;
            isLauncherTask = true;
            StopInstallerProgressListener();
        }

        /// <summary>
        /// Strict recursive copy: any error except an IOException on filechecksumcache.bin, the
        /// launcher executable or the server installer executable propagates to the caller,
        /// including UnauthorizedAccessException, which is not an IOException.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subdirectories are listed before the destination is created, so a destination that
            // is a direct child of the source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                LansaTia.Windows.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                try
                {
                    // With overwrite false an existing target raises IOException, which is
                    // tolerated only for the three names below.
                    file.CopyTo(temppath, overwrite);
                }
                catch (IOException)
                {
                    if (file.Name == "filechecksumcache.bin") { }
                    else if (file.Name == "LansaTia Launcher.exe") { }
                    else if (file.Name == Core.SERVER_INSTALLER_EXE_NAME) { }
                    else throw;
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite);
                }
            }
        }

        /// <summary>
        /// Starts the interactive copy with a fresh abort flag that every recursive call shares by
        /// reference, so an Abort at any depth stops all remaining work.
        /// </summary>
        private bool TryDirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            bool isAbort = false;
            return _TryDirectoryCopy(sourceDirName, destDirName, copySubDirs, overwrite, ref isAbort);
        }
        /// <summary>
        /// Returns true when every file was copied or skipped with Ignore, and false once the user
        /// aborted or a subdirectory returned false.
        /// </summary>
        private bool _TryDirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite, ref bool isAbort)
        {
            if (isAbort) return false;
                bool ret = true;
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
                }

                DirectoryInfo[] dirs = dir.GetDirectories();
                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    LansaTia.Windows.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    if (isAbort) return false;
                    // The loop repeats the same file for each Retry; Ignore and the three
                    // tolerated names move on to the next file, and any other answer sets the
                    // shared abort flag and unwinds.
                    while (true)
                    {
                        string temppath = Path.Combine(destDirName, file.Name);
                        try
                        {
                            file.CopyTo(temppath, overwrite);
                            break;
                        }
                        catch (IOException ex)
                        {
                            if (file.Name == "filechecksumcache.bin") break;
                            if (file.Name == "LansaTia Launcher.exe") break;
                            if (file.Name == Core.SERVER_INSTALLER_EXE_NAME) break;

                            // The locking-process lookup is made on the source file, and its text
                            // is added to the message only when one is found.
                            string processLockingFileString = Windows.GetProcessLockingFileString(file.FullName);
                            if (processLockingFileString != "") processLockingFileString = "\n\n" + processLockingFileString;
                            DialogResult copyFileError = MessageBox.Show("Error copying file '" + sourceDirName + "\\" + file.Name + "' to '" + destDirName + "'" + processLockingFileString + "\n\nDetails: " + ex.Message, "Error Copying File", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                            if(copyFileError == System.Windows.Forms.DialogResult.Retry)
                            {
                                continue;
                            }
                            else if(copyFileError != System.Windows.Forms.DialogResult.Ignore)
                            {
                                isAbort = true;
                                return false;
                            }
                            break;
                        }
                    }
                }

                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        if (isAbort) return false;
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        // check sucess status recursively. if it aborts at depper level, don't return true:
                        if (!_TryDirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite, ref isAbort))
                        {
                            ret = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-file IOException handler land here, including a CopyTo
                // error that is not an IOException. Retry restarts this whole directory from the
                // top, copying its files again; Ignore skips the rest of the directory and keeps
                // the current result, which stays true unless a subdirectory already failed.
                DialogResult directoryCopyResult = MessageBox.Show("Error copying path '" + sourceDirName + "' to '" + destDirName + "'\n\nDetails: " + ex.Message, "Error Copying Directory", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                if (directoryCopyResult == DialogResult.Retry)
                {
                    return _TryDirectoryCopy(sourceDirName, destDirName, copySubDirs, overwrite, ref isAbort);
                }
                else if(directoryCopyResult != System.Windows.Forms.DialogResult.Ignore)
                {
                    isAbort = true;
                    return false;
                }
            }
            if (isAbort) return false;
            return ret;
        }

        public bool RequireAdminRights(string args)
        {
            // Returns true only when already elevated; otherwise the arguments are stored in
            // promptAdminRightsArgs for the prompt, and false tells the caller to stop.
            if (Windows.IsAdministrator) return true;
            promptAdminRightsArgs = args;
            ShowAdminRightsPrompt();
            return false;
        }
        /* Normalise the installer's CLI state (EULA acceptance, sub-installer mode,
         * release channel, license) into an argument string for a process restart so
         * the new instance starts the same way the user launched this one, instead of
         * losing it and re-prompting (EULA) or showing the wrong UI variant
         * (--subinstaller=client). */
        private string AppendPreservedArgs(string baseArgs)
        {
            string args = baseArgs ?? "";
            // Each flag is added only when its option name appears nowhere in the string, so a
            // base argument such as "--license=x" is kept as given. Example: base
            // "--set-install-mode=server" with the EULA accepted and Server mode yields
            // "--set-install-mode=server --accept-eula --subinstaller=server", plus a channel when
            // one is known.
            if (userAgreedToEULA && args.IndexOf("--accept-eula") < 0)
            {
                args = args + " --accept-eula"; // hardcoded cli arg
            }
            if (args.IndexOf("--subinstaller") < 0)
            {
                if (subinstaller == SubInstallerMode.Client) args = args + " --subinstaller=client";
                else if (subinstaller == SubInstallerMode.ClientService) args = args + " --subinstaller=clientservice";
                else args = args + " --subinstaller=server";
            }
            // A channel set for this run wins over the installed one; an empty result adds
            // nothing.
            string channel = String.IsNullOrEmpty(setReleaseChannelOnCreate) ? Installation.getReleasechannel() : setReleaseChannelOnCreate;
            if (!String.IsNullOrEmpty(channel) && args.IndexOf("--release-channel") < 0)
            {
                args = args + " --release-channel=" + channel;
            }
            if (!String.IsNullOrEmpty(installAsLicense) && args.IndexOf("--license") < 0)
            {
                // Inner quotes are backslash-escaped, so the license ab"c becomes
                // --license="ab\"c".
                args = args + " --license=\"" + installAsLicense.Replace("\"", "\\\"") + "\"";
            }
            if (nodepcheck && args.IndexOf("--no-dep-check") < 0)
            {
                args = args + " --no-dep-check";
            }
            return args.Trim();
        }

        public void RestartAsAdmin(string args)
        {
            if (Windows.IsAdministrator) return;
            Process process = new Process();
            // The new process is this executable with the preserved arguments; the runas verb
            // needs UseShellExecute to raise the elevation prompt.
            ProcessStartInfo startInfo = new ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, AppendPreservedArgs(args));
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            process.StartInfo = startInfo;
            try
            {
                process.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // ERROR_CANCELLED = User Declined the elevation prompt
                if (ex.NativeErrorCode == 1223)
                {
                    if (silent)
                    {
                        System.Console.WriteLine("Administrator access is required and was declined.");
                        // Silent runs report through the console and exit code 8 instead of a
                        // dialog.
                        System.Environment.ExitCode = 8;
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Administrator access is required to install or remove the LansaTia server components.\r\n\r\nThe action was cancelled.", "Administrator Access Required", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        ShowMainView();
                    }
                }
                else throw;
                // After a handled cancel the method returns, so this instance keeps running.
                return;
            }
            // Reached only after the elevated process started, so this instance exits and leaves
            // the work to it.
            Application.Exit();
        }

        /// <summary>
        /// Pipes SHOW DATABASES into the mysql client and reports whether the schema is listed; a
        /// client that fails to start counts as no schema.
        /// </summary>
        private bool mysqlLansaTiaDBSchemeExists()
        {
            Process pro = MariaDB.startMySQLInput();
            if (pro == null)
            {
                return false;
            }
            pro.StandardInput.Write("SHOW DATABASES;\r\n");
            // Closing standard input ends the client's input so it can exit, and reading all
            // output before WaitForExit avoids a deadlock when the output buffer fills.
            pro.StandardInput.Close();
            string read = pro.StandardOutput.ReadToEnd();
            //wait a while to ensure terminates
            pro.WaitForExit();

            //if we are elevated before we launch mysql, make sure file permissions are accurate before we return
            if (Windows.IsAdministrator)
            {
                Windows.ResetFilePermissions(System.Security.Principal.WindowsIdentity.GetCurrent(), new DirectoryInfo(Installation.InstallationPath + "mariadb-10.4.12-win32"));
            }
            // Matches "lansatia" as a whole line of output, either in the middle or as the last
            // line, so that names which only contain the word do not match.
            if (read.IndexOf("\r\nlansatia\r\n") == -1 && !read.EndsWith("\r\nlansatia")) return false;
            return true;
        }

        private void installLansaTiaDBSchemeIfMissing()
        {
            string dir = Installation.InstallationPath;
            // The schema is created only when the query does not list it, its arcompany.frm table
            // file is absent from the data directory, and the executable at
            // MariaDB.getMySQLEXEPath exists.
            if (!mysqlLansaTiaDBSchemeExists() && !File.Exists(dir + "mariadb-10.4.12-win32\\data\\lansatia\\arcompany.frm") && File.Exists(MariaDB.getMySQLEXEPath()))
            {
                MariaDB.startMySQL();
                //only create schema if its missing from mysql and not installed in the FS
                Process pro = MariaDB.startMySQLInput();
                if (pro == null) throw new Exception("Failed to start mysql input [E546054623660482]");
                //Create Database
                pro.StandardInput.Write("CREATE DATABASE IF NOT EXISTS `lansatia`;");
                pro.StandardInput.Close();
                // Only standard error is read, and any text there at all is raised as an exception
                // before WaitForExit is reached.
                string mysqlResponse = pro.StandardError.ReadToEnd();
                if (mysqlResponse != "")
                {
                    throw new Exception(mysqlResponse);
                }
                pro.WaitForExit();
            }
        }
    }
}
