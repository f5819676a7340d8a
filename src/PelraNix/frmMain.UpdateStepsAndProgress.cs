/*
 * Runs parts of the installer's update flow from the main form. It walks the installation tree to
 * build file checksums, converts config-file paths between placeholder and local form, and fetches
 * update messages and configuration instructions from the server. It waits for PHP extensions to
 * load, restarting Apache and, if that fails, asking for a reboot with a RunOnce resume entry. It
 * also serves a loopback HTTP endpoint that reports progress as JSON. Much of the state is shared
 * form fields: killUpdateThread and killUpdateThreadRequested stop long loops, the
 * installProgressStep_* and progress-bar fields feed the endpoint, and a counter keeps a worker
 * thread waiting while a dialog is open on the UI thread. StartInstallerProgressListener creates
 * the listener and the thread that serves it, and StopInstallerProgressListener ends that thread's
 * loop by closing the listener and nulling the field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using LansaTia.JSON;
using System.Security.Principal;
namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Translate the current LansaTia installPath into local (client-side) path conventions.
        /// Replaces the remote ${SRVROOT} / ${DOCUMENTROOT} / ${INSTALLPATH} placeholders in
        /// a config file and resolves doubled backslashes back to single ones.
        /// </summary>
        /// <param name="str">Config-file body with remote shape</param>
        /// <param name="installPath">Local install path (e.g. "G:\LansaTia\"), ending with a trailing slash</param>
        /// <returns>Config-file body with local-shape paths</returns>
        private string UpdateFileSystem_RewriteConfigFileSetAsLocal(string str, string installPath)
        {
            // SRVROOT and DOCUMENTROOT append "httpd" and "www" straight onto installPath, so it
            // needs its trailing backslash: "G:\LansaTia\" gives "G:\LansaTia\httpd". INSTALLPATH
            // gets the path with trailing backslashes trimmed, "G:\LansaTia". Each Replace
            // collapses a doubled backslash into a single one.
            str = str.Replace("${SRVROOT}", installPath.Replace("\\\\", "\\") + "httpd");
            str = str.Replace("${DOCUMENTROOT}", installPath.Replace("\\\\", "\\") + "www");
            str = str.Replace("${INSTALLPATH}", installPath.TrimEnd('\\').Replace("\\\\", "\\"));
            return str;
        }

        /// <summary>
        /// Inverse of UpdateFileSystem_RewriteConfigFileSetAsLocal. Translates filesystem-local
        /// path strings in a config file back to remote placeholders.
        /// </summary>
        /// <param name="str">Config-file body with filesystem-local paths</param>
        /// <param name="installPath">Local install path being reverted (e.g. "G:\LansaTia\"), ending with a trailing slash</param>
        /// <returns>Config-file body with remote-shape placeholders</returns>
        public static string UpdateFileSystem_RewriteConfigFileSetAsRemote(string str, string installPath)
        {
            // The longer httpd and www paths are replaced before the bare install path. The other
            // way round, "G:\LansaTia\httpd" would first become "${INSTALLPATH}\httpd" and would
            // then never match the SRVROOT pattern.
            str = str.Replace(installPath.Replace("\\\\", "\\") + "httpd", "${SRVROOT}");
            str = str.Replace(installPath.Replace("\\\\", "\\") + "www", "${DOCUMENTROOT}");
            str = str.Replace(installPath.TrimEnd('\\').Replace("\\\\", "\\"), "${INSTALLPATH}");
            return str;
        }

        /// <summary>
        /// Recursively adds one FileChecksum per file under path to the shared list, counting
        /// through the ref filesAddedCounter across all levels and updating the top label and
        /// progress bar as it goes. When killUpdateThread is set it calls setUpdateViewAsDone and
        /// returns early, so the caller is left with a partial list.
        /// </summary>
        private void UpdateFileSystem_BuildFileCheckSums(ref List<FileChecksum> files, string path, string installPath, ref int filesAddedCounter)
        {

            // Contains catches anything below the Apache folder, and EndsWith catches the folder
            // itself when it has no trailing separator.
            if (path.Contains("\\LansaTia\\Apache\\") || path.EndsWith("\\LansaTia\\Apache"))
            {
                return;
            }
            if (path.EndsWith(".lock"))
            {
                return;
            }
            // A path that no longer exists yields an empty array instead of an exception, so the
            // walk simply skips it.
            string[] files2 = Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
            foreach (string file in files2)
            {
                // The SQL update file and the checksum cache file are left out. The test is exact
                // string equality, so it only matches when installPath has the same form (case,
                // trailing backslash) as the paths GetFiles returns.
                if (file != (installPath + "www\\dbupdate.sql") && file != (installPath + "filechecksumcache.bin"))
                {
                    if (killUpdateThread)
                    {
                        setUpdateViewAsDone();
                        return;
                    }
                    string fileName = file;
                    // Only the tail of long paths is shown. A 50-character path becomes "..." plus
                    // its last 32 characters, 35 characters in all.
                    if (fileName.Length > 32)
                    {
                        fileName = "..." + fileName.Substring(fileName.Length - 32);
                    }
                    setLblUpdateTop("Reading: " + fileName);
                    files.Add(new FileChecksum(file, installPath));
                    filesAddedCounter++;
                    // The bar moves only while the count is below the estimate. Once more files
                    // are found than estimated, it stays at its last value.
                    if (filesAddedCounter < UpdateFileSystem_EstNumberOfFiles)
                    {
                        setPBUpdateTopValue(filesAddedCounter);
                    }
                }
            }
            string[] directories = Directory.Exists(path) ? Directory.GetDirectories(path) : new string[0];
            foreach (string directory in directories)
            {
                // These EndsWith tests match a folder's last segment at any depth, so both
                // "www\logs" and "httpd\logs" are skipped.
                if (!directory.EndsWith("\\logs"))
                {
                    if (directory.EndsWith("\\uploads"))
                    {
                        // Inside an uploads folder only db_updates is checksummed; nothing else
                        // under uploads is read.
                        if (Directory.Exists(directory + "\\db_updates"))
                        {
                            UpdateFileSystem_BuildFileCheckSums(ref files, directory + "\\db_updates", installPath, ref filesAddedCounter);
                        }
                    }
                    else if (!directory.EndsWith("\\cache") && !directory.EndsWith("\\data"))
                    {
                        // The stop flag is checked again before each descent, so a stop is noticed
                        // between directories even when a folder holds no files.
                        if (killUpdateThread)
                        {
                            setUpdateViewAsDone();
                            return;
                        }
                        UpdateFileSystem_BuildFileCheckSums(ref files, directory, installPath, ref filesAddedCounter);
                    }
                }
            }
        }


        /// <summary>
        /// Asks the server for update messages for this license, build and subinstaller mode, and
        /// passes any that should be shown, joined into one text, to showUpdateMessage. Returns
        /// true only when something was passed on. A non-200 status, an empty body, a parse or cast
        /// failure, or nothing to show all give false. Network failures other than HTTP protocol
        /// errors propagate to the caller.
        /// </summary>
        private bool UpdateFileSystem_CheckForMessages()
        {
            this.ConsoleWriteLine("Checking for update messages...");
            this.setLblUpdateTop("Connecting...");
            this.setLblUpdateBottom("Requesting Update Messages...");
            LansaTia.Network.EnableModernTls();
            this.setPBUpdateTopValue(0);
            this.setPBUpdateBottomValue(1);
            string nplic = this.getNPLic();
            // The subinstaller value is the lowercased enum name, so SubInstallerMode.Client is
            // sent as "client".
            Uri url = new Uri(LansaTia.Core.INSTALLER_UPDATE_MESSAGE_URL + "&nplicense=" + nplic + "&npbuild=" + Uri.EscapeUriString(LansaTia.Installation.getNPBuild()) + "&subinstaller=" + subinstaller.ToString().ToLower());
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            // 480000 ms is an eight-minute timeout.
            webRequest.Timeout = 480000;
            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // A protocol error (an HTTP error status) still carries a response, which is kept
                // so its status code is tested below. Timeouts, name-resolution and connection
                // failures are rethrown.
                if (ex.Response == null || ex.Status != WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
                webResponse = (HttpWebResponse)ex.Response;
            }
            // Any other status falls through to Close and returns false.
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                string text = "";
                using (StreamReader webStream = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    text = webStream.ReadToEnd();
                }
                if (text != "")
                {
                    try
                    {
                        StringBuilder fullOutput = new StringBuilder();
                        JsonArray jsonResponse = (JsonArray)JSON.Parse(text);
                        List<int> showIds = new List<int>();
                        // Reset on each successful parse so a block reported by an earlier call
                        // does not carry over once the server stops sending it.
                        isUpdateBlockedByLicense = false;
                        for (int i = 0; i < jsonResponse.Length; i++)
                        {
                            JsonObject item = (JsonObject)jsonResponse[i];
                            // The id is unboxed as decimal before the int conversion. Casting the
                            // object straight to int would throw, because a boxed decimal cannot
                            // be unboxed as int.
                            int id = (int)(decimal)item["id"];
                            #region data
                            // The data field is itself a JSON string, so it is parsed a second
                            // time.
                            JsonObject dataJSON = (JsonObject)JSON.Parse((string)item["data"]);
                            #endregion
                            bool forceShow = false;
                            // A message with blockUpdate "1" is shown even if it is marked as
                            // read, and it marks the update as blocked.
                            if (dataJSON.ContainsKey("blockUpdate") && dataJSON["blockUpdate"].ToString() == "1")
                            {
                                forceShow = true;
                                isUpdateBlockedByLicense = true;
                            }
                            if (forceShow || !LansaTia.Installation.isUpdateMessageMarkedAsRead(id))
                            {
                                showIds.Add(id);
                                string text2 = (string)dataJSON["text"];
                                // Messages are separated by a dashed line, so two messages "A" and
                                // "B" become "A", the separator, then "B".
                                if (fullOutput.Length > 0)
                                {
                                    fullOutput.Append("\n--------------------------------------\n");
                                }
                                fullOutput.Append(text2);
                            }
                        }
                        if (showIds.Count == 0)
                        {
                            return false;
                        }
                        this.showUpdateMessage(fullOutput.ToString(), showIds.ToArray());
                        return true;
                    }
                    catch (Exception)
                    {
                        // Malformed JSON or a missing or wrongly typed field anywhere in the list
                        // makes the whole call return false, and none of the messages are shown.
                        return false;
                    }
                }
            }
            // Reached only when the status is not OK or the body is empty.
            webResponse.Close();
            return false;
        }

        private void UpdateFileSystem_ResetFilePermissions()
        {
            // Permissions are reset only when running elevated; otherwise the step is silently
            // skipped. When it runs, it covers the whole installation directory for the current
            // Windows identity.
            if (!LansaTia.Windows.IsAdministrator)
            {
                return;
            }
            LansaTia.Windows.ResetFilePermissions(WindowsIdentity.GetCurrent(), new DirectoryInfo(LansaTia.Installation.InstallationPath));
        }

        /// <summary>
        /// Ask the server for configuration instructions targeted at the given step.
        /// Only done when antivirus software is installed. Each returned message is
        /// shown once in a configuration-instructions dialog; the install thread waits
        /// until the user has closed it.
        /// </summary>
        private void UpdateFileSystem_CheckForSystemConfigurationInstructions(string step)
        {
            if (!LansaTia.Windows.isAnyAVInstalled())
            {
                return;
            }
            this.ConsoleWriteLine("Checking for configuration instructions...");
            this.setLblUpdateTop("Connecting...");
            this.setLblUpdateBottom("Requesting Configuration Instructions...");
            string nplic = this.getNPLic();
            string url = LansaTia.Core.INSTALLER_CONFIGURATION_INSTRUCTIONS_URL
                + "&step=" + step
                + "&nplicense=" + nplic
                + "&npbuild=" + Uri.EscapeUriString(LansaTia.Installation.getNPBuild());
            // Pass the PHP runtime version this install is about to use.
            string phpVersion = LansaTia.Installation.getUserSelectedPHPVersion();
            // An empty user-selected PHP version falls back to the version from getPHPVersion.
            if (phpVersion == "")
            {
                phpVersion = LansaTia.Installation.getPHPVersion();
            }
            url += "&subinstaller=" + subinstaller.ToString().ToLower()
                + "&phpversion=" + phpVersion;

            // Payload: machine info is sent as the POST body. A failed probe must never
            // make the installer fail.
            string infoPath = getUserSelectedInstallationPath();
            string machineInfoJson = "";
            try
            {
                // If the hardware probe throws, the POST still goes out with an empty body and a
                // ContentLength of 0.
                machineInfoJson = LansaTia.Windows.getHardwareInfo(infoPath);
            }
            catch (Exception) { /* never block the install flow */ }
            byte[] requestBytes = Encoding.UTF8.GetBytes(machineInfoJson);
            LansaTia.Network.EnableModernTls();
            this.setPBUpdateTopValue(0);
            this.setPBUpdateBottomValue(1);
            Uri url2 = new Uri(url);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url2);
            webRequest.Timeout = 480000;
            webRequest.Method = "POST";
            webRequest.ContentType = "text/plain";
            webRequest.ContentLength = requestBytes.Length;
            using (Stream requestWrite = webRequest.GetRequestStream())
            {
                // The body is written in chunks of at most 1024 bytes. For 2500 bytes the writes
                // are 1024, 1024 and 452. The counter then reads 1024, 2048 and 3072, and the last
                // value ends the loop.
                int chunkSize = 1024;
                int bytesTransferred = 0;
                while (bytesTransferred < requestBytes.Length)
                {
                    int curSize = requestBytes.Length - bytesTransferred;
                    if(curSize > chunkSize)
                    {
                        curSize = chunkSize;
                    }
                    requestWrite.Write(requestBytes, bytesTransferred, curSize);
                    bytesTransferred += chunkSize;
                }
            }
            HttpWebResponse webResponse;
            try
            {
                // The in-flight request is kept in a shared field while GetResponse blocks. The
                // finally clears it whether the call succeeds or throws.
                activeUpdateWebRequest = webRequest;
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // Don't run the response handling below once the update thread is being stopped.
                if (killUpdateThread) { return; }
                if (ex.Response == null || ex.Status != WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
                webResponse = (HttpWebResponse)ex.Response;
            }
            finally
            {
                activeUpdateWebRequest = null;
            }
            // Any status other than OK closes the response and shows nothing.
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                webResponse.Close();
                return;
            }
            string text = "";
            using (StreamReader webStream = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
            {
                text = webStream.ReadToEnd();
            }
            if (text == "")
            {
                return;
            }
            try
            {
                JsonObject response = (JsonObject)JSON.Parse(text);
                // Instructions are shown only when "success" is exactly 1 and "messages" is
                // present. A non-numeric success value throws on the cast and is swallowed by the
                // outer catch.
                if (!response.ContainsKey("success") || ((decimal)response["success"]) != 1 || !response.ContainsKey("messages"))
                {
                    return;
                }
                foreach (JsonObject msg in ((JsonArray)response["messages"]))
                {
                    // The key is the url with its query string removed, so "guide?step=2" gives
                    // "guide". A message without a url has an empty key, so it is shown on every
                    // run and never recorded.
                    string instructionKey = msg.ContainsKey("url")
                        ? ((string)msg["url"]).Split('?')[0]
                        : "";
                    if (instructionKey != "" && wasConfigInstructionShown(instructionKey))
                    {
                        ConsoleWriteLine("Skipping already-shown configuration instructions: " + instructionKey);
                        continue;
                    }
                    // The counter is raised before the dialog is shown and lowered by the dialog
                    // method once ShowDialog returns. The loop below holds this thread, showing
                    // "Paused.", until the counter is back to zero.
                    isWaitingForUserToCloseConfigurationInstructionsDialog++;
                    UpdateFileSystem_ShowConfigurationInstructionsDialog(msg);
                    while (isWaitingForUserToCloseConfigurationInstructionsDialog > 0)
                    {
                        this.setLblUpdateTop("Paused.");
                        this.setLblUpdateBottom("Waiting for user...");
                        Thread.Sleep(100);
                    }

                    // The key is recorded only after the dialog has been closed, so an instruction
                    // counts as shown only once the user has seen it through.
                    if (instructionKey != "")
                    {
                        setConfigInstructionShown(instructionKey);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One-time configuration instructions are remembered by a file created inside
        /// the LansaTia installation. The manifest lives at
        /// &lt;installPath&gt;www\uploads\installerShownConfigInstructions.bin, which
        /// doubles as the run-once gate: delete the file and a new install will re-show
        /// every configuration instruction.
        /// It is one line of "{key}{key}..." tokens (no newlines) so brace-matching
        /// keeps unique keys from being confused with longer keys that share a prefix.
        /// </summary>
        private String getConfigInstructionsShownFilename()
        {
            // The path is built by plain concatenation, so it relies on the installation path
            // ending with a backslash.
            return getUserSelectedInstallationPath() + "www\\uploads\\installerShownConfigInstructions.bin";
        }

        /// <summary>
        /// Reads the whole manifest and searches for the braced key. Any read failure counts as not
        /// shown, so the instruction is displayed again rather than skipped.
        /// </summary>
        private bool wasConfigInstructionShown(String instructionKey)
        {
            try
            {
                String filename = getConfigInstructionsShownFilename();
                if (!File.Exists(filename)) { return false; }
                String existing = File.ReadAllText(filename);
                // For example, key "a" is found in "{b}{a}" but not in "{ab}".
                return existing.Contains("{" + instructionKey + "}");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Appends the braced key only if it is not already present, and creates the uploads
        /// directory first if it is missing. Failures are ignored, so at worst the instruction is
        /// shown again on a later run.
        /// </summary>
        private void setConfigInstructionShown(String instructionKey)
        {
            try
            {
                if (wasConfigInstructionShown(instructionKey)) { return; }
                String filename = getConfigInstructionsShownFilename();
                String dirPath = Path.GetDirectoryName(filename);
                if (!Directory.Exists(dirPath)) { LansaTia.Windows.CreateDirectory(dirPath); }
                File.AppendAllText(filename, "{" + instructionKey + "}");
            }
            catch (Exception) { /* non-fatal */ }
        }

        /// <summary>
        /// Run a phase-1 probe against the given script and return the parsed JSON object
        /// if it contains "ready". Returns null if the script can't be reached - callers
        /// can then fall through to the other script.
        /// </summary>
        private JsonObject ProbeDependencies(WebSessionConnection conn, string script)
        {
            try
            {
                // The query includes installerClientRequestID, the same value the progress
                // endpoint reports.
                string responseTxt = conn.Get(script + "?phase=1&ajax=1&tmpl=json&isNPInstaller=1&hcuid=916273548&reqid=" + installerClientRequestID.ToString());
                object parsed = JSON.Parse(responseTxt);
                // "as" yields null for an array or any other non-object result, so only an object
                // with a "ready" key is returned; anything else falls through to null.
                JsonObject obj = parsed as JsonObject;
                if (obj != null && obj.ContainsKey("ready"))
                {
                    return obj;
                }
            }
            catch (Exception e3)
            {
                // Unreachable scripts and parse errors are only logged, and the method returns
                // null.
                ConsoleWriteLine("PHP component probe (" + script + ") failed: " + e3.Message);
            }
            return null;
        }

        /// <summary>
        /// Wait for PHP's extensions to be usable. Probes install.php (falling back to
        /// np_install.php) with phase=1 and, while not ready, restarts Apache so PHP
        /// re-loads its extensions. Returns true once ready, false when the update is
        /// stopped or after about two minutes; missingList names the extensions still missing.
        /// </summary>
        private bool WaitForPHPDependenciesReady(WebSessionConnection conn, out string missingList)
        {
            // waitedMs counts only the 5-second sleeps, not the Apache restarts. The limit test
            // comes before each sleep, so the 25th failed probe returns false, after 24 sleeps and
            // 24 restarts.
            int waitedMs = 0;
            string lastMissing = "";
            setPBUpdateTopMax(0);
            while (true)
            {
                if (killUpdateThread)
                {
                    missingList = lastMissing;
                    return false;
                }
                bool ready = false;
                string missing = "";
                JsonObject probe = ProbeDependencies(conn, "install.php");
                if (probe == null)
                {
                    probe = ProbeDependencies(conn, "np_install.php");
                }
                if (probe != null)
                {
                    // Only a boolean true counts as ready. A number 1 or the string "true" is
                    // treated as not ready.
                    ready = probe["ready"] is bool && (bool)probe["ready"];
                    if (!ready && probe.ContainsKey("extensions") && probe["extensions"] is JsonObject)
                    {
                        JsonObject extensions = (JsonObject)probe["extensions"];
                        foreach (string extensionName in extensions.Keys)
                        {
                            // An extension counts as missing unless its value is boolean true.
                            // {"curl":true,"gd":false,"zip":0} gives "gd, zip".
                            if (!(extensions[extensionName] is bool) || !(bool)extensions[extensionName])
                            {
                                missing += (missing.Length > 0 ? ", " : "") + extensionName;
                            }
                        }
                    }
                }
                else
                {
                    // When neither script answers, the previous list is kept so the status text
                    // and the final missingList do not go blank.
                    missing = lastMissing;
                }
                if (ready)
                {
                    missingList = "";
                    return true;
                }
                lastMissing = missing;
                if (waitedMs >= 120000)
                {
                    missingList = missing;
                    return false;
                }
                string missingText = missing.Length > 0 ? " (" + missing + ")" : "";
                ConsoleWriteLine("Waiting for PHP components to load" + missingText + "...");
                setLblUpdateTop("Waiting for PHP components" + missingText + "...");
                Thread.Sleep(5000);
                waitedMs += 5000;
                try
                {
                    ConsoleWriteLine("Restarting Apache so PHP can re-load its extensions...");
                    LansaTia.Apache.stopApache();
                    LansaTia.Apache.startApache();
                    // Waits up to 30 × 100 ms = 3 seconds for Apache to report running. The loop
                    // ends early once it does, and the outer loop carries on either way.
                    for (int attempt = 0; attempt < 30 && !LansaTia.Apache.isApacheRunning(); attempt++)
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception e2)
                {
                    // A failed restart is only logged. The loop goes on probing until ready,
                    // stopped, or out of time.
                    ConsoleWriteLine("Apache restart during dependency wait failed: " + e2.Message);
                }
            }
        }

        /// <summary>
        /// Any cliAction other than install_server or install gives --update, and any subinstaller
        /// mode other than Client or ClientService gives server. The release channel comes from
        /// setReleaseChannelOnCreate, or else from the installed channel, and is left out when both
        /// are empty. For example, install, Client and "beta" give "--install --resume
        /// --accept-eula --subinstaller=client --release-channel=beta".
        /// </summary>
        private string BuildResumeArgs()
        {
            // Rebuild the exact mode that was requested so the resumed run does the same work.
            string mainModeArg = "--update";
            if (cliAction == "install_server") { mainModeArg = "--install-server"; }
            else if (cliAction == "install") { mainModeArg = "--install"; }
            string args = mainModeArg + " --resume --accept-eula";
            if (subinstaller == SubInstallerMode.Client) { args += " --subinstaller=client"; }
            else if (subinstaller == SubInstallerMode.ClientService) { args += " --subinstaller=clientservice"; }
            else { args += " --subinstaller=server"; }
            string rc = string.IsNullOrEmpty(setReleaseChannelOnCreate) ? LansaTia.Installation.getReleasechannel() : setReleaseChannelOnCreate;
            if (!string.IsNullOrEmpty(rc)) { args += " --release-channel=" + rc; }
            return args;
        }

        /// <summary>
        /// Register the installer to resume itself the next time this user signs in,
        /// via the HKCU RunOnce registry key, so the user does not have to re-run the
        /// installer by hand after a reboot. RunOnce entries are one-shot:
        /// Windows removes them after they run, so it never reboot-loops.
        /// </summary>
        private void RegisterResumeAfterReboot()
        {
            try
            {
                // The executable path is quoted so that spaces in it survive on the command line.
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                {
                    if (key != null)
                    {
                        // The value name is fixed, so registering again overwrites the earlier
                        // entry instead of adding a second one.
                        key.SetValue("LansaTiaInstallerResume", "\"" + exePath + "\" " + BuildResumeArgs());
                    }
                }
                ConsoleWriteLine("Registered installer to resume after the next sign-in.");
            }
            catch (Exception e2)
            {
                ConsoleWriteLine("Failed to register resume-after-reboot: " + e2.Message);
            }
        }

        /// <summary>
        /// Marshals onto the UI thread, then registers the resume entry before anything else, even
        /// in silent mode. Silent mode only logs the text. Otherwise the user is asked, and Yes
        /// schedules a restart five seconds later with shutdown /r /t 5. Answering No leaves the
        /// RunOnce entry in place, so the installer still resumes at the next sign-in.
        /// </summary>
        private void PromptRestartToFinishInstall(string missing)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the worker thread until the prompt has been answered on the UI
                // thread.
                this.Invoke(new Action<string>(PromptRestartToFinishInstall), new object[] { missing });
                return;
            }
            RegisterResumeAfterReboot();
            string detail = "Windows could not finish loading required components" + (string.IsNullOrEmpty(missing) ? "" : " (" + missing + ")") + ".\r\n\r\nThis is usually caused by Windows Defender scanning newly-installed files. Please restart your computer to finish installing LansaTia.  The installer will resume automatically after you sign back in.\r\n\r\nIf it does not resume on its own, run the LansaTia installer again and click Update LansaTia to finish the installation.";
            if (silent)
            {
                ConsoleWriteLine(detail);
                return;
            }
            if (MessageBox.Show(detail + "\r\n\r\nRestart now?", "Restart Required", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                try
                {
                    LansaTia.Windows.ShellExec("shutdown", "/r /t 5 /c \"Restarting to finish installing LansaTia\"");
                }
                catch (Exception e2)
                {
                    ConsoleWriteLine("Failed to initiate restart: " + e2.Message);
                }
            }
        }

        /// <summary>
        /// Unlike PromptRestartToFinishInstall, this registers no resume entry and offers no
        /// restart. It only reports the failure, as a log line in silent mode or as an error box
        /// otherwise.
        /// </summary>
        private void PromptDependenciesFailed(string missing)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(PromptDependenciesFailed), new object[] { missing });
                return;
            }
            string detail = "Windows could not load required components" +
                (string.IsNullOrEmpty(missing) ? "" : " (" + missing + ")") +
                " even after restarting, so the installation could not finish.\r\n\r\n" +
                "Please try the following and then run the installer again:\r\n" +
                "  1. In Windows Security > Virus & threat protection, add an exclusion for the LansaTia folder.\r\n" +
                "  2. Or right-click the installer and choose Run as administrator.\r\n\r\n" +
                "If the problem continues please contact LansaTia support.";
            if (silent)
            {
                ConsoleWriteLine(detail);
                return;
            }
            MessageBox.Show(detail, "Installation Could Not Finish", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void UpdateFileSystem_ShowConfigurationInstructionsDialog(JsonObject msg)
        {
            if(this.InvokeRequired)
            {
                // Invoke (not BeginInvoke) so the caller blocks until the dialog has been dismissed.
                this.Invoke(new Action<JsonObject>(UpdateFileSystem_ShowConfigurationInstructionsDialog), new object[] { msg });
                return;
            }
            frmConfigurationInstructionsMessage config = new frmConfigurationInstructionsMessage();
            config.LoadMessage(msg);
            config.ShowDialog();
            // Lowering the counter releases the wait loop in
            // UpdateFileSystem_CheckForSystemConfigurationInstructions.
            isWaitingForUserToCloseConfigurationInstructionsDialog--;
        }

        private void StartInstallerProgressListener()
        {
            // A second call does nothing while a listener exists, so the endpoint is never bound
            // twice.
            if (installerProgressListener != null)
            {
                return;
            }
            installerProgressListener = new HttpListener();
            installerProgressListener.Prefixes.Add("http://127.0.0.1:" + frmMain.installerProgressServerPort.ToString() + "/");
            installerProgressListener.Start();
            // A separate named thread runs the accept loop so the caller is not blocked.
            thrProgListen = new Thread(ListenForProgressUpdateRequest);
            thrProgListen.Name = "InstallerProgressListenerThread";
            thrProgListen.Start();
        }

        private void ListenForProgressUpdateRequest()
        {
            if (installerProgressListener == null)
            {
                return;
            }
            // The listener is read once a pass, since a stop request sets the field to null, and a
            // new request is awaited only once the previous one has come in.
            IAsyncResult pending = null;
            HttpListener listener;
            // The loop ends when the form is closed, when the field has been nulled, or when the
            // listener has stopped listening.
            while (!isClosed && (listener = installerProgressListener) != null && listener.IsListening)
            {
                try
                {
                    // At most one BeginGetContext is outstanding, and a new one is issued only
                    // after the previous one has completed. The 100 ms wait below keeps the loop
                    // checking its exit conditions even when no request arrives.
                    if (pending == null || pending.IsCompleted)
                        pending = listener.BeginGetContext(ListenForInstallProgressRequestCallback, listener);
                }
                catch (ObjectDisposedException) { return; } // closed by a stop request meanwhile
                pending.AsyncWaitHandle.WaitOne(100);
            }
        }

        /// <summary>
        /// Called for each incoming request. It reads and discards the request body, then either
        /// runs the stop sequence for "/stop" or answers with a JSON snapshot of installer state.
        /// </summary>
        private void ListenForInstallProgressRequestCallback(IAsyncResult ar)
        {
            // AsyncState is the listener passed to BeginGetContext. Once that listener has
            // stopped, the callback returns without calling EndGetContext.
            if (!(ar.AsyncState is HttpListener httpListener) || !httpListener.IsListening)
            {
                return;
            }
            HttpListenerContext context;
            try
            {
                context = httpListener.EndGetContext(ar);
            }
            catch (Exception)
            {
                // EndGetContext fails after the listener is closed. During a stop this is expected
                // and ignored; otherwise it is rethrown.
                if (killUpdateThread)
                {
                    return;
                }
                throw;
            }
            try
            {
                // The "*" header lets browser pages from any origin read the response.
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                try
                {
                    // A failure while reading the body closes the response without sending
                    // anything.
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    {
                        reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    context.Response.Close();
                    return;
                }

                // RawUrl is compared exactly, so "/stop/" or "/stop?x" get the normal status
                // response instead.
                if (context.Request.RawUrl == "/stop")
                {
                    // Stop sequence: the requested flag is set first so that isStopping reads "1",
                    // then the caller gets its answer. After 0.5 s killUpdateThread is set so the
                    // worker loops exit, and they get 2.5 s to do so. The listener is then
                    // stopped, and after another 0.5 s the form is closed on the UI thread.
                    killUpdateThreadRequested = true;
                    context.Response.StatusCode = 200;
                    context.Response.StatusDescription = "ok";
                    context.Response.ContentType = "text/json";
                    byte[] responseBytes = Encoding.UTF8.GetBytes("{\"success\": 1}");
                    context.Response.ContentLength64 = responseBytes.Length;
                    if (responseBytes.Length != 0)
                    {
                        try
                        {
                            context.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
                        }
                        catch (ProtocolViolationException)
                        {
                            context.Response.StatusCode = 500;
                            context.Response.StatusDescription = "Internal Server Error";
                            context.Response.ContentType = "";
                            context.Response.ContentLength64 = 0L;
                            context.Response.OutputStream.Close();
                        }
                    }
                    context.Response.Close();
                    Thread.Sleep(500);
                    killUpdateThread = true;
                    Thread.Sleep(2500);
                    StopInstallerProgressListener();
                    Thread.Sleep(500);
                    this.Invoke(new Action(Close));
                    return;
                }
                // These flags only ever move from 0 to 1 here. Each service is probed only while
                // its flag is still 0.
                if (wasApacheFoundRunning == 0 && LansaTia.Apache.isApacheRunning())
                {
                    wasApacheFoundRunning = 1;
                }
                if (wasClientServiceFoundRunning == 0 && LansaTia.ClientService.isNPClientServiceActive())
                {
                    wasClientServiceFoundRunning = 1;
                }
                if (wasMySQLFoundRunning == 0 && LansaTia.MariaDB.isMySQLRunning())
                {
                    wasMySQLFoundRunning = 1;
                }
                if (wasAppSchemaFoundInstalled == 0 && LansaTia.MariaDB.isNPDataBaseInstalled(false))
                {
                    wasAppSchemaFoundInstalled = 1;
                }

                Dictionary<string, string> rtnSessionSettings = new Dictionary<string, string>();
                string queuedOutput;
                // The queue is read and cleared under one lock. Text added by a writer holding the
                // same lock lands in either this response or a later one, never both.
                lock (installerProgressMessageQueueLock)
                {
                    queuedOutput = installerProgressMessageQueue;
                    installerProgressMessageQueue = "";
                }
                rtnSessionSettings.Add("success", "1");
                rtnSessionSettings.Add("installURL", LansaTia.Core.LOCAL_NP_URL);
                rtnSessionSettings.Add("output", queuedOutput);
                // isComplete is "1" only when the ExecAfterUpdateCompleteWithChanges step value is
                // exactly 2.
                rtnSessionSettings.Add("isComplete", installProgressStep_ExecAfterUpdateCompleteWithChanges == 2 ? "1" : "0");
                rtnSessionSettings.Add("isActive", isInstallUpdateMethodActive ? "1" : "0");
                rtnSessionSettings.Add("isStopping", killUpdateThreadRequested ? "1" : "0");
                rtnSessionSettings.Add("exception", (lastUpdateFileSystemException == null) ? "" : lastUpdateFileSystemException.ToString());
                rtnSessionSettings.Add("title", pbUpdateBottom_Text);
                rtnSessionSettings.Add("subTitle", pbUpdateTop_Text);
                rtnSessionSettings.Add("estNumberOfFiles", UpdateFileSystem_EstNumberOfFiles.ToString());
                rtnSessionSettings.Add("progress", (pbUpdateBottom_Value / pbUpdateBottom_Maximum).ToString());
                rtnSessionSettings.Add("subProgress", (pbUpdateTop_Value / pbUpdateTop_Maximum).ToString());
                rtnSessionSettings.Add("stepInit", installProgressStep_Init.ToString());
                rtnSessionSettings.Add("stepCloneInstaller", installProgressStep_CloneInstaller.ToString());
                rtnSessionSettings.Add("stepFixDBLastFileName", installProgressStep_FixDBLastFileName.ToString());
                rtnSessionSettings.Add("stepCheckForUpdateMessages", installProgressStep_CheckForUpdateMessages.ToString());
                rtnSessionSettings.Add("stepFilesystemChecksum", installProgressStep_FilesystemChecksum.ToString());
                rtnSessionSettings.Add("stepProcessChecksumFilenames", installProgressStep_ProcessChecksumFilenames.ToString());
                rtnSessionSettings.Add("stepFilesystemChecksumWriteCache", installProgressStep_FilesystemChecksumWriteCache.ToString());
                rtnSessionSettings.Add("stepBuildTempFileForUpdateRequest", installProgressStep_BuildTempFileForUpdateRequest.ToString());
                rtnSessionSettings.Add("stepUploadUpdateRequest", installProgressStep_UploadUpdateRequest.ToString());
                rtnSessionSettings.Add("stepWaitingForUpdateRequestResponse", installProgressStep_WaitingForUpdateRequestResponse.ToString());
                rtnSessionSettings.Add("stepDownloadUpdateRequestResponse", installProgressStep_DownloadUpdateRequestResponse.ToString());
                rtnSessionSettings.Add("stepExtractUpdateFiles", installProgressStep_ExtractUpdateFiles.ToString());
                rtnSessionSettings.Add("stepProcessFileDeleteList", installProgressStep_ProcessFileDeleteList.ToString());
                rtnSessionSettings.Add("stepRemoveInstallPHPFile", installProgressStep_RemoveInstallPHPFile.ToString());
                rtnSessionSettings.Add("stepResetInstallFilePerms", installProgressStep_ResetInstallFilePerms.ToString());
                rtnSessionSettings.Add("stepRestartApacheStop", installProgressStep_RestartApacheStop.ToString());
                rtnSessionSettings.Add("stepRestartApacheStart", installProgressStep_RestartApacheStart.ToString());
                rtnSessionSettings.Add("stepRestartMariaDBStop", installProgressStep_RestartMariaDBStop.ToString());
                rtnSessionSettings.Add("stepRestartMariaDBStart", installProgressStep_RestartMariaDBStart.ToString());
                rtnSessionSettings.Add("stepRestartClientServiceStop", installProgressStep_RestartClientServiceStop.ToString());
                rtnSessionSettings.Add("stepRestartClientServiceStart", installProgressStep_RestartClientServiceStart.ToString());
                rtnSessionSettings.Add("stepCreateDesktopShortcut", installProgressStep_CreateDesktopShortcut.ToString());
                rtnSessionSettings.Add("stepRegisterInstalledApp", installProgressStep_RegisterInstalledApp.ToString());
                rtnSessionSettings.Add("stepFinalChecksumCacheFlush", installProgressStep_FinalChecksumCacheFlush.ToString());
                rtnSessionSettings.Add("stepExecAfterUpdateCompleteWithChanges", installProgressStep_ExecAfterUpdateCompleteWithChanges.ToString());
                rtnSessionSettings.Add("stepWriteClientInstallationFlagFile", installProgressStep_WriteClientInstallationFlagFile.ToString());
                rtnSessionSettings.Add("stepRemoveUpdateTempDownloadFile", installProgressStep_RemoveUpdateTempDownloadFile.ToString());
                rtnSessionSettings.Add("stepDBInstall", installProgressStep_DBInstall.ToString());
                rtnSessionSettings.Add("stepDBUpdate", installProgressStep_DBUpdate.ToString());
                rtnSessionSettings.Add("installerClientRequestID", installerClientRequestID.ToString());
                rtnSessionSettings.Add("apacheVersion", LansaTia.Apache.getVersion());
                rtnSessionSettings.Add("mysqlVersion", LansaTia.MariaDB.getVersion());
                rtnSessionSettings.Add("clientServiceVersion", LansaTia.ClientService.getVersion());
                rtnSessionSettings.Add("installerVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                rtnSessionSettings.Add("mysqlRunning", wasMySQLFoundRunning.ToString());
                rtnSessionSettings.Add("apacheRunning", wasApacheFoundRunning.ToString());
                rtnSessionSettings.Add("isNPDataBaseInstalled", wasAppSchemaFoundInstalled.ToString());
                rtnSessionSettings.Add("clientServiceRunning", wasClientServiceFoundRunning.ToString());
                // The JSON is built by hand and every value is sent as a string. Backslash is
                // escaped first; otherwise the backslashes added by the later replacements would
                // be doubled. For example, C:\a"b becomes C:\\a\"b.
                string output = "{";
                foreach (string key in rtnSessionSettings.Keys)
                {
                    string k = key
                        .Replace("\\", "\\\\")
                        .Replace("\r", "\\r")
                        .Replace("\n", "\\n")
                        .Replace("\t", "\\t")
                        .Replace("\"", "\\\"");
                    string v = rtnSessionSettings[key]
                        .Replace("\\", "\\\\")
                        .Replace("\r", "\\r")
                        .Replace("\n", "\\n")
                        .Replace("\t", "\\t")
                        .Replace("\"", "\\\"");
                    output = output + "\"" + k + "\":\"" + v + "\",";
                }
                // Removes the comma left after the last pair.
                output = output.TrimEnd(',');
                output += "}";
                context.Response.StatusCode = 200;
                context.Response.StatusDescription = "ok";
                context.Response.ContentType = "text/json";
                byte[] responseBuffer = Encoding.UTF8.GetBytes(output);
                // The content length is set before writing. If the write raises
                // ProtocolViolationException, the client gets an empty 500 response instead.
                context.Response.ContentLength64 = responseBuffer.Length;
                if (responseBuffer.Length != 0)
                {
                    try
                    {
                        context.Response.OutputStream.Write(responseBuffer, 0, responseBuffer.Length);
                    }
                    catch (ProtocolViolationException)
                    {
                        context.Response.StatusCode = 500;
                        context.Response.StatusDescription = "Internal Server Error";
                        context.Response.ContentType = "";
                        context.Response.ContentLength64 = 0L;
                        context.Response.OutputStream.Close();
                    }
                }
                context.Response.Close();
            }
            catch (InvalidOperationException ie2)
            {
                ConsoleWriteLine("\n======= ERROR SENDING HTTP RESPONSE =======");
                ConsoleWriteLine(ie2.Message + "\n");
                // An InvalidOperationException while building or sending the answer is logged and
                // turned into an empty 500 response.
                context.Response.StatusCode = 500;
                context.Response.StatusDescription = "Internal Server Error";
                context.Response.ContentType = "";
                context.Response.ContentLength64 = 0L;
                context.Response.OutputStream.Close();
                context.Response.Close();
                return;
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // The client went away while the answer was written: there is no one to answer.
                context.Response.Abort();
            }
        }

        private void StopInstallerProgressListener()
        {
            if (installerProgressListener == null)
            {
                return;
            }
            // Closing makes IsListening false, so callbacks still pending return at their first
            // check. Nulling the field ends the accept loop on its next pass and lets a later
            // StartInstallerProgressListener create a fresh listener.
            installerProgressListener.Prefixes.Clear();
            installerProgressListener.Close();
            installerProgressListener = null;
        }

        #region "PHP Installer"

        private void InstallVC()
        {
            try
            {
                // Any exception from InstallVC_Main is shown in an error dialog and the main view
                // is restored, so the error does not propagate to the caller.
                InstallVC_Main();
            }
            catch (Exception ie)
            {
                showErrorDialog(ie);
                ShowMainView();
            }
        }

        #endregion "PHP Installer"
    }
}
