/*
 * Downloads and silently installs the two Visual C++ runtimes, fetches the installer's license
 * text, migrates an old MySQL database into a new service, and registers or removes the install
 * with Windows (uninstall entry, Start Menu shortcut, firewall rules). The long jobs run off the
 * UI thread and report progress only through the form's set* helpers and ConsoleWriteLine. They
 * stop when the shared flags killVCInstallThread or killMigrateThread are set. The migration must
 * run in order: dump to a backup file, remove the old service, install the new one, then feed the
 * backup back in. Most of the registration helpers log their failures instead of throwing, so a
 * failed registration does not stop the install.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Works in two passes: it first downloads every runtime into its own temp .exe, and only
        /// when all downloads succeed does it run them one after another. A cancel during the
        /// downloads returns to the main view, and if it comes mid-file the partial file is
        /// deleted. A bad HTTP status throws after the view is reset to the prerequisites screen.
        /// </summary>
        private void InstallVC_Main()
        {
            // The top bar counts downloaded bytes across both files. The bottom bar shows the
            // install phase: its maximum is 0 while the installers run and becomes 1 with value 1
            // once they finish.
            setVCPBTopValue(0);
            setVCPBUpdateBottomValue(0);
            setVCPBUpdateTopMax(0);
            setVCPBUpdateBottomMax(1);

            ConsoleWriteLine("Installing Visual C++");
            setVCDownloadTitle("Downloading Visual C++");
            setVCLblUpdateTop("Connecting...");
            setVCLblUpdateBottom("Waiting for download to finish...");

            // Maps each display name to its downloaded temp path. An entry is added only after
            // that file has been read to the end, and the install loop runs only these entries.
            Dictionary<string, string> downloads = new Dictionary<string, string>();
            Dictionary<string, string> _urls = new Dictionary<string, string>()
            {
                {"Visual C++ x86", LansaTia.Core.VC32_DOWNLOAD_URL},
                {"Visual C++ x64", LansaTia.Core.VC64_DOWNLOAD_URL}
            };

            // i2 counts finished downloads and places the next file's bytes after them on the
            // shared top bar.
            double i2 = 0;
            double total2 = _urls.Count;
            foreach(KeyValuePair<string, string> kvp in _urls)
            {
                LansaTia.Network.EnableModernTls();
                // Checked before each request, so a cancel between two downloads starts no new
                // connection.
                if (killVCInstallThread)
                {
                    setVCLblUpdateBottom("Canceled!");
                    ShowMainView();
                    return;
                }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(kvp.Value);
                req.AllowAutoRedirect = true;
                req.Method = "GET";
                req.Timeout = 30000; // 30 seconds
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                HttpStatusCode stat = resp.StatusCode;
                    
                if (stat == HttpStatusCode.OK)
                {
                    ConsoleWriteLine("Downloading " + kvp.Key + "...");

                    setVCLblUpdateTop("Downloading " + kvp.Key + "...");

                    Stream stream = resp.GetResponseStream();
                    // The bar is scaled by the current file's length. With two files and a
                    // ContentLength of 14,000,000, the maximum becomes 28,000,000 and the second
                    // file starts at an offset of 14,000,000, so the bar begins half full.
                    int i = (int)resp.ContentLength;
                    int old = (int)i2 * i;
                    setVCPBUpdateTopMax((int)(total2 * i));
                    setVCPBTopValue(old);

                    string tmpFile = Path.GetTempFileName() + ".exe";
                    // Only the .exe is used; the empty file GetTempFileName made is removed.
                    File.Delete(tmpFile.Substring(0, tmpFile.Length - ".exe".Length));

                    // Creates the file empty so its attributes can be set before it is opened.
                    // FileMode.Create below truncates it anyway.
                    if (!File.Exists(tmpFile))
                    {
                        File.WriteAllText(tmpFile, "");
                    }

                    FileInfo attrs = new FileInfo(tmpFile);
                    attrs.Attributes = FileAttributes.Temporary;

                    FileStream tmpFs = File.Open(tmpFile, FileMode.Create, FileAccess.ReadWrite);

                    // lastTime and initialpos form a measuring window. initialpos counts only the
                    // bytes since the last label update, not the bytes of the whole file.
                    DateTime lastTime = DateTime.Now;
                    long initialpos = 0;
                    do
                    {
                        // Checked once for every 10 KB chunk. On cancel the file and response are
                        // closed before the partial .exe is deleted, because an open file cannot
                        // be deleted.
                        if (killVCInstallThread)
                        {
                            tmpFs.Close();
                            resp.Close();
                            File.Delete(tmpFile);
                            ShowMainView();
                            return;
                        }
                        byte[] b = new byte[1024 * 10]; //10KB Buffer

                        int size = stream.Read(b, 0, 1024 * 10); //10KB Buffer

                        // Read returns 0 only at the end of the response stream, and that is the
                        // only way this loop ends.
                        if (size == 0) break;

                        tmpFs.Write(b, 0, size);

                        initialpos += size;
                        DateTime currTime = DateTime.Now;
                        TimeSpan timePassed = currTime.Subtract(lastTime);
                        // Bytes in the window divided by its seconds, then by 1024, gives KB/s.
                        // For example, 51,200 bytes over 0.25 s is 204,800 B/s, or 200 KB/s.
                        double speed = (double)initialpos / timePassed.TotalSeconds / 1024;

                        string totalsize = (resp.ContentLength / 1024.0 / 1024).ToString("#0.00");


                        // UI updates are throttled to about five per second. The window then
                        // restarts, so the next speed figure covers only the new bytes.
                        if (timePassed.TotalSeconds >= 0.2)
                        {
                            lastTime = currTime;
                            initialpos = 0;
                            
                            setVCLblUpdateTop(kvp.Key + " " + (tmpFs.Position / 1024.0 / 1024).ToString("#0.00") + "/" + totalsize + "MB" + "  @ " + speed.ToString("#0.00") + " KB/s (" + ((double)tmpFs.Position / (double)resp.ContentLength * 100).ToString("#0.00") + "%)");
                            setVCPBTopValue((int)tmpFs.Position + old);
                        }

                    } while (true);

                    setVCLblUpdateTop("Download Complete");

                    tmpFs.Close();
                    stream.Close();

                    downloads.Add(kvp.Key, tmpFile);
                }
                else
                {
                    // Any modified checksum cache is written out before the exception leaves this
                    // method.
                    if (FileChecksum.CacheWasModified)
                    {
                        FileChecksum.WriteCacheFile();
                    }
                    setVCPBTopValue(0);
                    setVCPBUpdateBottomValue(0);
                    setVCLblUpdateTop("Error!");
                    setVCLblUpdateBottom("Error!");
                    setVCDownloadTitle("Downloading Visual C++");



                    ShowPreReqView();
                    throw new Exception("Check Internet Connection.\n\nError Downloading: Visual C++");
                }

                i2++;
            }

            // A cancel during the last download has already returned from inside the loop, so this
            // check catches only a cancel set after that file finished.
            if (killVCInstallThread)
            {
                setVCLblUpdateBottom("Canceled!");
                ShowMainView();
                return;
            }
            setVCDownloadTitle("Installing Visual C++");
            setVCPBUpdateBottomMax(0);
            foreach(KeyValuePair<string, string> kvp in downloads)
            {
                ConsoleWriteLine("Executing " + kvp.Key + "...");
                setVCLblUpdateBottom("Installing " + kvp.Key + "...");

                // Runs each installer with quiet, no-restart switches, so no dialog or reboot
                // interrupts the sequence.
                LansaTia.Windows.ShellExec(kvp.Value, "/install /quiet /norestart");

                // A temp file that cannot be deleted only logs a warning, so the remaining
                // installers still run.
                try
                {
                    File.Delete(kvp.Value);
                }
                catch (Exception)
                {
                    ConsoleWriteLine("[Warning] Failed to clean up temp file: " + kvp.Value);
                }
            }

            setVCPBUpdateBottomValue(1);
            setVCPBUpdateBottomMax(1);

            ConsoleWriteLine("Visual C++ Installed");
            setVCLblUpdateBottom("Visual C++ Installed");

            // Leaves the final status on screen for two seconds before the view changes.
            Thread.Sleep(2000);
            // A silent run's routed action goes on beside this install and ends the run itself.
            if (!silent) ShowMainView();
            // Invoke runs the button changes on the thread that owns the form, because this method
            // updates the UI only through helpers.
            this.Invoke(new Action(() =>
            {
                this.btnSystemCheck.Enabled = true;
                this.btnUpdate.Enabled = true;
            }));
        }

        /// <summary>
        /// The EULA events pass the HTTP response as sender when one exists, or null after a
        /// network failure. The event arguments are always null.
        /// </summary>
        public event EventHandler onLoadEULASucceed;
        public event EventHandler onLoadEULAFailed;
        /// <summary>
        /// Returns without starting anything if a load is already flagged as running; otherwise the
        /// download runs on its own thread.
        /// </summary>
        private void StartEULADownload()
        {
            if (isLoadEULARunning)
            {
                return;
            }

            thrLoadEULA = new Thread(thrLoadEULA_DoWork);
            thrLoadEULA.Start();
        }

        /// <summary>
        /// Every exit path clears isLoadEULARunning and raises exactly one of the two events,
        /// except when the body read throws. isEULALoaded is set only when the text passes the
        /// length check.
        /// </summary>
        private void thrLoadEULA_DoWork()
        {
            HttpWebResponse resp;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LansaTia.Core.INSTALLER_EULA_URL);
            req.Method = "GET";
            // sometimes we're stuck behind a giant wall of anti-virus software which can cause really
            // long pauses in our code execution. No amount of code screws this up as intended, so our
            // hands are bound. It's best to increase the standard time out to something pretty long
            // for this code (8 minutes);
            req.Timeout = 480000;
            try
            {
                LansaTia.Network.EnableModernTls();
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException err)
            {
                // When the server answered with an error status, its response is kept so the
                // status check below reports it like any other non-OK reply.
                if (err.Response != null && err.Status == WebExceptionStatus.ProtocolError)
                {
                    resp = (HttpWebResponse)err.Response;
                }
                else
                {
                    // A timeout or an unreachable server fails the download as an error status
                    // does.
                    ConsoleWriteLine("Failed to download EULA!");
                    isLoadEULARunning = false;
                    if (onLoadEULAFailed != null)
                    {
                        onLoadEULAFailed(null, null);
                    }
                    return;
                }
            }

            HttpStatusCode stat = resp.StatusCode;
                    
            if(stat != HttpStatusCode.OK)
            {
                ConsoleWriteLine("Failed to download EULA!");
                resp.Close();
                isLoadEULARunning = false;
                if (onLoadEULAFailed != null)
                {
                    onLoadEULAFailed(resp, null);
                }
                return;
            }
            // Reads the whole body as text with StreamReader's default encoding detection.
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                EULAContents = sr.ReadToEnd();
            }

            //EULA.txt must have \r\n like windows files.
            EULAContents = EULAContents.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // A body of 255 characters or fewer is treated as a failed download, even with status
            // OK.
            if (EULAContents.Length > 255)
            {
                isEULALoaded = true;
                isLoadEULARunning = false;
                if(onLoadEULASucceed != null)
                {
                    onLoadEULASucceed(resp, null);
                }
            }
            else
            {
                ConsoleWriteLine("Failed to download EULA! (min-length of response failed)");
                isLoadEULARunning = false;
                if (onLoadEULAFailed != null)
                {
                    onLoadEULAFailed(resp, null);
                }
            }
        }

        /// <summary>
        /// Takes object so it can serve as a parameterized thread start. The argument must be the
        /// backup path as a string, because the cast sits outside the try. Any migration failure
        /// ends in an error dialog, and the view is then marked done.
        /// </summary>
        private void MigrateMySQLInstallation(object _saveas)
        {
            string saveas = (string)_saveas;
            
            try
            {
                MigrateMySQLInstallation_Main(saveas);
            }
            catch(Exception ex)
            {
                showErrorDialog(ex);
                setMigrateViewAsDone();            
            }
        }

        /// <summary>
        /// Exports the old database through a dump process into the saveas file, swaps the MySQL
        /// service, then streams that file into a client process. Unexpected stderr text from
        /// either process is thrown as an exception after its stream has been read. A cancel is
        /// honoured only during the export.
        /// </summary>
        private void MigrateMySQLInstallation_Main(string saveas)
        {
            ConsoleWriteLine("Migrating MySQL Installation...");
            ConsoleWriteLine("Making DB Backup...");

            // FileMode.Create truncates any existing file at the chosen path before the dump is
            // written.
            FileStream fs = File.Open(saveas, FileMode.Create, FileAccess.Write);


            LansaTia.MariaDB.removeUpdateTables();

            Process proc = LansaTia.MariaDB.startMySQLDump();
            // Its error output is read alongside, so that many warnings cannot fill that pipe and
            // block the dump.
            System.Threading.Tasks.Task<string> errors = proc.StandardError.ReadToEndAsync();


            string lastInputStream_prev = "";


            // Both migration bars run from 0 to 1000, so progress is in thousandths.
            setPBMigrateExportValue(0);
            setPBMigrateExportMax(1000);
            while (true)
            {
                // On cancel the partial backup is deleted and both stages are labelled canceled.
                // The dump process handle is closed without waiting for the process to exit.
                if(killMigrateThread)
                {
                    setPBMigrateExportValue(0);
                    setLblMigrateExport("Canceling...");
                    fs.Close();
                    proc.Close();
                    File.Delete(saveas);
                    setLblMigrateExport("Canceled");
                    setLblMigrateImport("Canceled");
                    setMigrateViewAsDone();
                    return;
                }
                byte[] b = new byte[1024];
                // Raw bytes go to the backup unchanged; the ASCII text is used only to find table
                // markers for progress.
                int size = proc.StandardOutput.BaseStream.Read(b, 0, 1024);

                if (size == 0) break;

                fs.Write(b, 0, size);

                string inputStream_curr = Encoding.ASCII.GetString(b);
                // The previous chunk's last 21 characters (too few to hold a whole marker) come
                // first, so a marker cut in two is found and an old one is not found again.
                string inputStream = lastInputStream_prev + inputStream_curr;
                lastInputStream_prev = inputStream_curr.Substring(inputStream_curr.Length - 21);

                // Each table in the dump begins with this statement, so the character after the
                // backtick is the first letter of the table name.
                int idx = inputStream.IndexOf("DROP TABLE IF EXISTS `");
                
                if(idx != -1)
                {
                    int idx2 = idx + "DROP TABLE IF EXISTS `".Length;

                    if(inputStream.Length > idx2)
                    {
                        // Progress is estimated from that first letter, lower-cased, on an a-to-y
                        // scale. A table named "orders" gives ('o' = 111 − 97) / 24 × 1000 ≈ 583.
                        // A 'z' gives about 1041, which is clamped to 1000.
                        double percent = ((int)inputStream.ToLower()[idx2] - 97) / 24.0 * 1000.0;

                        if(percent > 1000)
                        {
                            percent = 1000;
                        }
                        setPBMigrateExportValue((int)percent);

                        // The name is shown only when its closing backtick lies in the same window
                        // and the name is not empty (idx3 > 0).
                        string after_DTITEO = inputStream.Substring(idx2);
                        int idx3 = after_DTITEO.IndexOf('`');
                        if(idx3 > 0)
                        {
                            after_DTITEO = after_DTITEO.Substring(0, idx3);
                            
                            setLblMigrateExport("Exporting: " + after_DTITEO + "...");
                        }
                    }

                }
            }
            
            setPBMigrateExportValue(1000);
            setLblMigrateExport("Export Complete!");
            fs.Close();

            // Result blocks until the dump's stderr reaches its end, so it comes after stdout has
            // been drained.
            string err = errors.Result;

            // The known definer error is stripped, first as a repeated pair and then as single
            // lines. Any other text left over fails the migration.
            const string controlledOutput = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n" + 
                                            "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";

            err = err.Replace(controlledOutput, "");

            const string controlledOutput2 = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";

            err = err.Replace(controlledOutput2, "");

            if (err != "")
            {
                throw new Exception(err);
            }

            proc.WaitForExit();

            ConsoleWriteLine("Uninstalling Old MySQL Service...");
            setLblMigrateImport("Uninstalling Old MySQL Service...");
            // The old service must be uninstalled before the new one is installed. getMySQLService
            // returning null then aborts, before any import is tried.
            LansaTia.MariaDB.uninstallOldMySQL();

            ConsoleWriteLine("Installing New MySQL Service...");
            setLblMigrateImport("Installing New MySQL Service...");
            LansaTia.MariaDB.installMySQL(); // better then startMySQL() because old mysql sevice was removed and we need it installed as a services too
        
            ServiceController ctrl = LansaTia.MariaDB.getMySQLService();
            if(ctrl == null)
            {
                throw new Exception("Migration failed to start new MySQL installation.");
            }


            ConsoleWriteLine("Importing data into new MySQL installation...");
            string installPath = LansaTia.Installation.InstallationPath;


            // Restores dbupdate.sql from its .last copy only when the .last copy exists and
            // dbupdate.sql does not; an existing file is never overwritten.
            if (File.Exists(installPath + "www\\dbupdate.sql.last") && !File.Exists(installPath + "www\\dbupdate.sql"))
            {
                File.Copy(installPath + "www\\dbupdate.sql.last", installPath + "www\\dbupdate.sql");
            }

            proc = LansaTia.MariaDB.startMySQLInput();

            if(proc == null)
            {
                throw new Exception("Failed to start mysql input [E3709366279356]");
            }
            // Stderr is drained in the background for the same reason as during the dump.
            errors = proc.StandardError.ReadToEndAsync();

            // These statements are written before the dump text, so the backup is loaded into that
            // database even if the dump does not select one.
            proc.StandardInput.Write("CREATE DATABASE IF NOT EXISTS `lansatia`;\r\n");
            proc.StandardInput.Write("USE `lansatia`;\r\n");


            FileStream fs2 = File.Open(saveas, FileMode.Open, FileAccess.Read);


            lastInputStream_prev = "";

            setPBMigrateImportValue(0);
            setPBMigrateImportMax(1000);
            // Copies the backup into the client's stdin in 1 KB blocks. Progress uses the same
            // marker and letter scale as the export.
            while (fs2.Position < fs2.Length)
            {
                byte[] b = new byte[1024];
                int size = fs2.Read(b, 0, 1024);

                if (size == 0) break;

                proc.StandardInput.BaseStream.Write(b, 0, size);


                string inputStream_curr = Encoding.ASCII.GetString(b);
                string inputStream = lastInputStream_prev + inputStream_curr;
                lastInputStream_prev = inputStream_curr.Substring(inputStream_curr.Length - 21);




                int idx = inputStream.IndexOf("DROP TABLE IF EXISTS `");

                if (idx != -1)
                {
                    int idx2 = idx + "DROP TABLE IF EXISTS `".Length;

                    if (inputStream.Length > idx2)
                    {
                        double percent = ((int)inputStream.ToLower()[idx2] - 97) / 24.0 * 1000.0;

                        if (percent > 1000)
                        {
                            percent = 1000;
                        }
                        setPBMigrateImportValue((int)percent);

                        string after_DTITEO = inputStream.Substring(idx2);
                        int idx3 = after_DTITEO.IndexOf('`');
                        if (idx3 > 0)
                        {
                            after_DTITEO = after_DTITEO.Substring(0, idx3);

                            
                            setLblMigrateImport("Importing: " + after_DTITEO + "...");
                        }
                    }

                }

                
            }

            // Closing stdin tells the client the input is over. Without this, the client would
            // never exit, its stderr would never end, and errors.Result below would wait forever.
            fs2.Close();
            proc.StandardInput.Close();
            
            setPBMigrateImportValue(1000);
            setLblMigrateImport("Import Complete!");

            err = errors.Result;
            Regex reg = new Regex(@" at line \d+:");

            err = reg.Replace(err, "");

            const string consoleOutErr = "ERROR 1231 (42000) Variable 'time_zone' can't be set to the value of 'NULL'\r\n";

            err = err.Replace(consoleOutErr, "");
            if (err != "")
            {
                throw new Exception(err);
            }


            proc.WaitForExit();


            // The view is marked done here only on success; failures reach the same call through
            // the wrapper's catch.
            setMigrateViewAsDone();

        }

        /// <summary>
        /// Asks the shell for the all-users Start Menu Programs folder into a 260-character buffer,
        /// and accepts the result only when the call returns 0. Callers treat the empty string
        /// returned on any failure as "unavailable".
        /// </summary>
        private static string GetCommonProgramsPath()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(260);
                if (SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_PROGRAMS, IntPtr.Zero, 0, sb) == 0)
                {
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// The name doubles as the uninstall key's subkey and its DisplayName. It differs by
        /// installer mode, so each mode gets its own entry.
        /// </summary>
        private string GetUninstallRegistryKeyName()
        {
            if (subinstaller == frmMain.SubInstallerMode.Client)
            {
                return "LansaTia Client";
            }
            if (subinstaller == frmMain.SubInstallerMode.ClientService)
            {
                return "LansaTia Client Service";
            }
            return "LansaTia";
        }

        /// <summary>
        /// Treats a path as per-user when it starts with the roaming AppData folder, compared
        /// case-insensitively. If the lookup throws, it answers true so the caller picks the
        /// current-user hive.
        /// </summary>
        private static bool IsPerUserInstallPath(string installPath)
        {
            try
            {
                string userAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return userAppData.Length > 0 && installPath.StartsWith(userAppData, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Per-user installs write to the current-user hive; a failure there is rethrown to the
        /// outer catch. Every failure ends as a logged message, so registration never stops the
        /// install.
        /// </summary>
        private void RegisterInstallationWithWindows(string installPath)
        {
            try
            {
                ConsoleWriteLine("Registering LansaTia in the Windows installed apps list...");
                string keyName = GetUninstallRegistryKeyName();
                bool perUser = IsPerUserInstallPath(installPath);
                RegistryKey hive = perUser ? Registry.CurrentUser : Registry.LocalMachine;
                try
                {
                    WriteUninstallRegistryEntry(hive, keyName, installPath);
                }
                catch (Exception)
                {
                    if (hive != Registry.LocalMachine)
                    {
                        throw;
                    }
                    // Fall back to per-user registration when we do not have admin rights.
                    WriteUninstallRegistryEntry(Registry.CurrentUser, keyName, installPath);
                }
            }
            catch (Exception ex)
            {
                ConsoleWriteLine("Failed to register LansaTia in the Windows installed apps list: " + ex.Message);
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists, so running this again overwrites the values in
        /// place.
        /// </summary>
        private void WriteUninstallRegistryEntry(RegistryKey hive, string keyName, string installPath)
        {
            using (RegistryKey key = hive.CreateSubKey(UNINSTALL_REGISTRY_BASE_PATH + "\\" + keyName))
            {
                if (key == null)
                {
                    throw new Exception("Failed to create registry key '" + keyName + "' [E5093458202]");
                }
                // installPath is joined without a separator, so it must already end with a
                // backslash.
                string installerPath = installPath + LansaTia.Core.SERVER_INSTALLER_EXE_NAME;
                key.SetValue("DisplayName", keyName);
                key.SetValue("DisplayVersion", frmMain.VersionNumber);
                key.SetValue("Publisher", "Norvofen LLC");
                key.SetValue("InstallLocation", installPath);
                key.SetValue("DisplayIcon", GetInstalledAppIconPath(installPath, installerPath));
                // The installer path is quoted so spaces in the path stay one argument ahead of
                // --uninstall.
                key.SetValue("UninstallString", "\"" + installerPath + "\" --uninstall");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                // Sizes are reported in KB and clamped to fit a DWORD. 3,500,000 bytes gives 3417.
                // A size of 0 omits EstimatedSize entirely.
                long sizeKb = GetDirectorySizeBytes(installPath) / 1024;
                if (sizeKb > int.MaxValue)
                {
                    sizeKb = int.MaxValue;
                }
                if (sizeKb > 0)
                {
                    key.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Prefers the mode's main executable as the icon and falls back to the installer when that
        /// file is absent.
        /// </summary>
        private string GetInstalledAppIconPath(string installPath, string fallbackExe)
        {
            string iconExe;
            if (subinstaller == frmMain.SubInstallerMode.Client)
            {
                iconExe = installPath + "client\\LansaTia Client.exe";
            }
            else if (subinstaller == frmMain.SubInstallerMode.ClientService)
            {
                iconExe = installPath + "clientservice\\LansaTia Client Service.exe";
            }
            else
            {
                iconExe = installPath + "LansaTia Launcher.exe";
            }

            try
            {
                if (File.Exists(iconExe))
                {
                    return iconExe;
                }
            }
            catch (Exception)
            {
            }

            return fallbackExe;
        }

        /// <summary>
        /// Sums file lengths recursively. A directory that cannot be read adds nothing to the
        /// total, and the size already summed is still returned.
        /// </summary>
        private static long GetDirectorySizeBytes(string path)
        {
            long size = 0;
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                foreach (FileInfo file in dir.GetFiles())
                {
                    size += file.Length;
                }
                foreach (DirectoryInfo sub in dir.GetDirectories())
                {
                    size += GetDirectorySizeBytes(sub.FullName);
                }
            }
            catch (Exception)
            {
            }
            return size;
        }

        /// <summary>
        /// The client-service mode gets no shortcut, and nothing is created when the target
        /// executable is missing. Every failure is logged rather than thrown.
        /// </summary>
        private void CreateStartMenuShortcut(string installPath)
        {
            if (subinstaller == frmMain.SubInstallerMode.ClientService)
            {
                return;
            }

            try
            {
                string targetExe;
                if (subinstaller == frmMain.SubInstallerMode.Client)
                {
                    targetExe = installPath + "client\\LansaTia Client.exe";
                }
                else
                {
                    targetExe = installPath + "LansaTia Launcher.exe";
                }

                if (!File.Exists(targetExe))
                {
                    return;
                }

                ConsoleWriteLine("Creating Start Menu Shortcut...");

                // Builds the link through the shell's COM ShellLink object; the same object is
                // saved through its IPersistFile interface.
                IShellLink link = (IShellLink)new ShellLink();
                link.SetDescription("LansaTia");
                link.SetPath(targetExe);

                IPersistFile file = (IPersistFile)link;
                // A machine-wide install uses the common Programs folder when the shell reports
                // one, and falls back to the user's Programs folder otherwise.
                bool perUser = IsPerUserInstallPath(installPath);
                string programsPath;
                if (perUser)
                {
                    programsPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                }
                else
                {
                    programsPath = GetCommonProgramsPath();
                    if (programsPath.Length == 0)
                    {
                        programsPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    }
                }

                try
                {
                    file.Save(Path.Combine(programsPath, "LansaTia.lnk"), false);
                }
                catch (Exception)
                {
                    // Fall back to the per-user Start Menu shortcut when the machine-wide
                    // Start Menu folder is not writable.
                    file.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LansaTia.lnk"), false);
                }
            }
            catch (Exception ex)
            {
                ConsoleWriteLine("Failed to create the Start Menu shortcut: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only for server installs with administrator rights; otherwise it returns without
        /// touching the firewall.
        /// </summary>
        private void RegisterFirewallRules(string installPath)
        {
            try
            {
                if (LansaTia.Installation.getInstallationMode() != "server" || !LansaTia.Windows.IsAdministrator)
                {
                    return;
                }

                AddFirewallRule(FIREWALL_RULE_APACHE, installPath + "httpd\\bin\\httpd.exe");
                AddFirewallRule(FIREWALL_RULE_MARIADB, installPath + "mariadb-10.4.12-win32\\bin\\mysqld.exe");
            }
            catch (Exception ex)
            {
                ConsoleWriteLine("Failed to register firewall rules: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips executables that are not on disk, so no rule points at a missing program.
        /// </summary>
        private void AddFirewallRule(string ruleName, string exePath)
        {
            if (!File.Exists(exePath))
            {
                return;
            }

            ConsoleWriteLine("Registering firewall rule: " + ruleName);
            // Deleting by name first keeps repeated installs from piling up duplicate rules with
            // the same name.
            RunNetsh("advfirewall firewall delete rule name=\"" + ruleName + "\"");
            // The inbound allow rule covers the domain and private profiles but not the public
            // one.
            RunNetsh("advfirewall firewall add rule name=\"" + ruleName + "\" dir=in action=allow program=\"" + exePath + "\" enable=yes profile=domain,private");
        }

        /// <summary>
        /// Deletes by the same names AddFirewallRule uses. Removing a rule that does not exist
        /// fails only inside netsh.
        /// </summary>
        private void RemoveFirewallRules()
        {
            ConsoleWriteLine("Removing firewall rules...");
            RunNetsh("advfirewall firewall delete rule name=\"" + FIREWALL_RULE_APACHE + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + FIREWALL_RULE_MARIADB + "\"");
        }

        /// <summary>
        /// Waits at most 30 seconds. The exit code is not read, and start failures are swallowed,
        /// so callers never learn whether netsh succeeded.
        /// </summary>
        private static void RunNetsh(string args)
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = "netsh";
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                proc.WaitForExit(30000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both hives are cleared because registration may have fallen back from the local-machine
        /// hive to the current-user one. Each step ignores its own failure.
        /// </summary>
        private void UnregisterInstallationFromWindows()
        {
            ConsoleWriteLine("Removing Windows installed apps registration...");
            string keyPath = UNINSTALL_REGISTRY_BASE_PATH + "\\" + GetUninstallRegistryKeyName();
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath);
            }
            catch (Exception)
            {
            }
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
            catch (Exception)
            {
            }

            // The client-service mode never creates a shortcut, so there is nothing to remove.
            if (subinstaller == frmMain.SubInstallerMode.ClientService)
            {
                return;
            }

            // The shortcut is looked for in both the user and all-users Programs folders, matching
            // where CreateStartMenuShortcut may have saved it.
            ConsoleWriteLine("Removing Start Menu Shortcut...");
            try
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string shortcutFile = Path.Combine(programs, "LansaTia.lnk");
                if (File.Exists(shortcutFile))
                {
                    File.Delete(shortcutFile);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                string commonPrograms = GetCommonProgramsPath();
                if (commonPrograms.Length > 0)
                {
                    string shortcutFile = Path.Combine(commonPrograms, "LansaTia.lnk");
                    if (File.Exists(shortcutFile))
                    {
                        File.Delete(shortcutFile);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any exception from the check is shown in the error dialog instead of being thrown to the
        /// caller.
        /// </summary>
        public void SystemCheck()
        {
            try
            {
                SystemCheck_Main();

            }
            catch (Exception ex)
            {
                showErrorDialog(ex);
            }
        }
    }
}
