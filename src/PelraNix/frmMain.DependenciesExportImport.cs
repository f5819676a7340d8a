/*
 * Pulls a sectioned key=value requirements list from the configured API and uses it to override
 * download and service URLs on Core. It then gates the update and system-check buttons on the
 * installer version and the Visual C++ runtimes. It also checks an install license over HTTP,
 * streams the database out through a dump process, and streams it back in through a client
 * process. SaveExport, ImportFromSQL, thrInstallLicenseCheck_DoWork and UpdateFileSystem take an
 * object so they fit thread start delegates; the export, import and update entries wrap a _Main
 * method and turn any exception into an error dialog plus a view-done call. Button changes go
 * through Invoke and other UI updates through the set* helpers, while an export is stopped by
 * setting killExportThread, which is polled per chunk.
 */
using LansaTia;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Ionic.Zip;

namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Runs the whole dependency check: downloads requirements, applies URL and file-name
        /// overrides to Core, checks the installer version and the Visual C++ runtimes, then sets
        /// btnUpdate and btnSystemCheck and hands the verdict to afterSoftwareDepsCheckComplete.
        /// Exceptions from the download are not caught here and reach the caller.
        /// </summary>
        private void CheckDependencies_Main()
        {
            this.ConsoleWriteLine("Downloading Software Requirements");
            Dictionary<string, string> requirements_parsed = CheckDependencies_DownloadRequirements();
            // An empty map (a non-OK status, a short body, or no entries) ends the check here, so
            // neither button is touched and afterSoftwareDepsCheckComplete is not called.
            if (requirements_parsed.Count == 0)
                return;

            if (requirements_parsed.ContainsKey("VC64.URL"))
            {
                if (requirements_parsed["VC64.URL"].StartsWith("ftp://") ||
                    requirements_parsed["VC64.URL"].StartsWith("https://") ||
                    requirements_parsed["VC64.URL"].StartsWith("http://"))
                {
                    Core.VC64_DOWNLOAD_URL = requirements_parsed["VC64.URL"];
                }
            }
            if (requirements_parsed.ContainsKey("VC32.URL"))
            {
                if (requirements_parsed["VC32.URL"].StartsWith("ftp://") ||
                    requirements_parsed["VC32.URL"].StartsWith("https://") ||
                    requirements_parsed["VC32.URL"].StartsWith("http://"))
                {
                    Core.VC32_DOWNLOAD_URL = requirements_parsed["VC32.URL"];
                }
            }
            // Replacing API_URL does not affect the request already made; the next
            // CheckDependencies_DownloadRequirements call builds its request from the new value.
            if (requirements_parsed.ContainsKey("CORE.API_URL"))
            {
                if (requirements_parsed["CORE.API_URL"].StartsWith("ftp://") ||
                    requirements_parsed["CORE.API_URL"].StartsWith("https://") ||
                    requirements_parsed["CORE.API_URL"].StartsWith("http://"))
                {
                    Core.API_URL = requirements_parsed["CORE.API_URL"];
                }
            }
            // This key and the next three accept only http and https, not ftp.
            if (requirements_parsed.ContainsKey("CORE.NORVOFEN_URL"))
            {
                if (requirements_parsed["CORE.NORVOFEN_URL"].StartsWith("https://") ||
                    requirements_parsed["CORE.NORVOFEN_URL"].StartsWith("http://"))
                {
                    Core.NORVOFEN_URL = requirements_parsed["CORE.NORVOFEN_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("CORE.CLOUD_REGISTRATION_URL"))
            {
                if (requirements_parsed["CORE.CLOUD_REGISTRATION_URL"].StartsWith("https://") ||
                    requirements_parsed["CORE.CLOUD_REGISTRATION_URL"].StartsWith("http://"))
                {
                    Core.CLOUD_REGISTRATION_URL = requirements_parsed["CORE.CLOUD_REGISTRATION_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("CORE.LOCAL_NP_URL"))
            {
                if (requirements_parsed["CORE.LOCAL_NP_URL"].StartsWith("https://") ||
                    requirements_parsed["CORE.LOCAL_NP_URL"].StartsWith("http://"))
                {
                    Core.LOCAL_NP_URL = requirements_parsed["CORE.LOCAL_NP_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("CORE.UPDATE_MESSAGE_URL"))
            {
                if (requirements_parsed["CORE.UPDATE_MESSAGE_URL"].StartsWith("https://") ||
                    requirements_parsed["CORE.UPDATE_MESSAGE_URL"].StartsWith("http://"))
                {
                    Core.INSTALLER_UPDATE_MESSAGE_URL = requirements_parsed["CORE.UPDATE_MESSAGE_URL"];
                }
            }
            // Executable names are taken as they are whenever non-empty; no scheme or path check
            // applies to them.
            if (requirements_parsed.ContainsKey("SERVER.INSTALLER_EXE_NAME") && requirements_parsed["SERVER.INSTALLER_EXE_NAME"].Length > 0)
            {
                Core.SERVER_INSTALLER_EXE_NAME = requirements_parsed["SERVER.INSTALLER_EXE_NAME"];
            }
            if (requirements_parsed.ContainsKey("SERVER.INSTALLER_URL"))
            {
                if (requirements_parsed["SERVER.INSTALLER_URL"].StartsWith("ftp://") ||
                    requirements_parsed["SERVER.INSTALLER_URL"].StartsWith("https://") ||
                    requirements_parsed["SERVER.INSTALLER_URL"].StartsWith("http://"))
                {
                    Core.SERVER_INSTALLER_URL = requirements_parsed["SERVER.INSTALLER_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("SERVER.INSTALLER_VERSION_URL"))
            {
                if (requirements_parsed["SERVER.INSTALLER_VERSION_URL"].StartsWith("ftp://") ||
                    requirements_parsed["SERVER.INSTALLER_VERSION_URL"].StartsWith("https://") ||
                    requirements_parsed["SERVER.INSTALLER_VERSION_URL"].StartsWith("http://"))
                {
                    Core.SERVER_INSTALLER_VERSION_URL = requirements_parsed["SERVER.INSTALLER_VERSION_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("SERVICE.INSTALLER_EXE_NAME") && requirements_parsed["SERVICE.INSTALLER_EXE_NAME"].Length > 0)
            {
                Core.CLIENT_SERVICE_INSTALLER_EXE_NAME = requirements_parsed["SERVICE.INSTALLER_EXE_NAME"];
            }
            if (requirements_parsed.ContainsKey("SERVICE.INSTALLER_URL"))
            {
                if (requirements_parsed["SERVICE.INSTALLER_URL"].StartsWith("ftp://") ||
                    requirements_parsed["SERVICE.INSTALLER_URL"].StartsWith("https://") ||
                    requirements_parsed["SERVICE.INSTALLER_URL"].StartsWith("http://"))
                {
                    Core.CLIENT_SERVICE_INSTALLER_URL = requirements_parsed["SERVICE.INSTALLER_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("SERVICE.INSTALLER_VERSION_URL"))
            {
                if (requirements_parsed["SERVICE.INSTALLER_VERSION_URL"].StartsWith("ftp://") ||
                    requirements_parsed["SERVICE.INSTALLER_VERSION_URL"].StartsWith("https://") ||
                    requirements_parsed["SERVICE.INSTALLER_VERSION_URL"].StartsWith("http://"))
                {
                    Core.CLIENT_SERVICE_INSTALLER_VERSION_URL = requirements_parsed["SERVICE.INSTALLER_VERSION_URL"];
                }
            }

            if (requirements_parsed.ContainsKey("CLIENT.INSTALLER_EXE_NAME") && requirements_parsed["CLIENT.INSTALLER_EXE_NAME"].Length > 0)
            {
                Core.CLIENT_INSTALLER_EXE_NAME = requirements_parsed["CLIENT.INSTALLER_EXE_NAME"];
            }

            if (requirements_parsed.ContainsKey("CLIENT.INSTALLER_URL"))
            {
                if (requirements_parsed["CLIENT.INSTALLER_URL"].StartsWith("ftp://") ||
                    requirements_parsed["CLIENT.INSTALLER_URL"].StartsWith("https://") ||
                    requirements_parsed["CLIENT.INSTALLER_URL"].StartsWith("http://"))
                {
                    Core.CLIENT_INSTALLER_URL = requirements_parsed["CLIENT.INSTALLER_URL"];
                }
            }
            if (requirements_parsed.ContainsKey("CLIENT.INSTALLER_VERSION_URL"))
            {
                if (requirements_parsed["CLIENT.INSTALLER_VERSION_URL"].StartsWith("ftp://") ||
                    requirements_parsed["CLIENT.INSTALLER_VERSION_URL"].StartsWith("https://") ||
                    requirements_parsed["CLIENT.INSTALLER_VERSION_URL"].StartsWith("http://"))
                {
                    Core.CLIENT_INSTALLER_VERSION_URL = requirements_parsed["CLIENT.INSTALLER_VERSION_URL"];
                }
            }

            // A runtime counts as required only when its VERSION_MATCH key exists and is not
            // blank; the value is a pattern handed to Windows.IsVCInstalled.
            bool needs_vc32 = requirements_parsed.ContainsKey("VC32.VERSION_MATCH") && requirements_parsed["VC32.VERSION_MATCH"].Trim().Length != 0;
            bool needs_vc64 = requirements_parsed.ContainsKey("VC64.VERSION_MATCH") && requirements_parsed["VC64.VERSION_MATCH"].Trim().Length != 0;
            // With no runtime required, the method returns before the installer-version check and
            // before the buttons or afterSoftwareDepsCheckComplete are touched.
            if (!needs_vc32 && !needs_vc64)
            {
                this.ConsoleWriteLine("No Visual C++ Requirements");
                return;
            }

            // subinstallermissing disables btnUpdate, vcfailed disables btnSystemCheck, and
            // userCanProceed is the verdict passed on; each only ever moves from its start value
            // toward failure.
            bool subinstallermissing = false;
            bool vcfailed = false;
            bool userCanProceed = true;

            string version_match_key;
            // Picks the version pattern key for the running sub-installer; any unlisted mode falls
            // back to the server key.
            switch (subinstaller)
            {
                case SubInstallerMode.Server:
                    version_match_key = "SERVER.VERSION_MATCH";
                    break;
                case SubInstallerMode.Client:
                    version_match_key = "CLIENT.VERSION_MATCH";
                    break;
                case SubInstallerMode.ClientService:
                    version_match_key = "SERVICE.VERSION_MATCH";
                    break;
                default:
                    version_match_key = "SERVER.VERSION_MATCH";
                    break;
            }
            if (requirements_parsed.ContainsKey(version_match_key))
            {
                string match = requirements_parsed[version_match_key].Trim();
                if (match.Length > 0)
                {
                    // The server value is a regular expression tested against VersionNumber,
                    // unanchored unless the pattern anchors itself: "^2\." matches "2.5.1" but not
                    // "12.0". A mismatch asks for an installer update.
                    if (!Regex.IsMatch(VersionNumber, match))
                    {
                        userCanProceed = false;
                        subinstallermissing = true;
                        this.showUpdateInstallerRequired();
                    }
                }
            }

            this.ConsoleWriteLine("Checking Visual C++ Installation");
            // Both required runtimes must match for the success path, and a runtime that is not
            // required counts as present. On success the goto skips the failure block but keeps
            // any version-mismatch flags already set.
            if (!needs_vc64 || Windows.IsVCInstalled(requirements_parsed["VC64.VERSION_MATCH"]))
            {
                if (!needs_vc32 || Windows.IsVCInstalled(requirements_parsed["VC32.VERSION_MATCH"]))
                {
                    this.ConsoleWriteLine("Visual C++ Verified");
                    goto safeout;
                }
            }

            subinstallermissing = true;
            vcfailed = true;
            userCanProceed = false;
            this.ConsoleWriteLine("Visual C++ Validation Failed");
            // On failure the VC install view is shown, and any exception from it falls back to the
            // general prerequisites view.
            try
            {
                ShowVCInstallView();
            }
            catch (Exception)
            {
                ShowPreReqView();
            }

            // Invoke runs each change on the control's UI thread and waits for it. btnUpdate needs
            // both a matching installer version and the runtimes, while btnSystemCheck depends on
            // the runtimes alone.
            safeout:
            if (!subinstallermissing)
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    btnUpdate.Enabled = true;
                }));
            }
            else
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    btnUpdate.Enabled = false;
                }));
            }
            if (!vcfailed)
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    btnSystemCheck.Enabled = true;
                }));
            }
            else
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    btnSystemCheck.Enabled = false;
                }));
            }

            // userCanProceed is false after either a version mismatch or a runtime failure.
            afterSoftwareDepsCheckComplete(userCanProceed);
        }

        /// <summary>
        /// Fetches the requirements list and flattens it into SECTION.KEY entries. The request is a
        /// GET with a 10 second timeout; a 2xx status other than OK gives an empty map, and error
        /// statuses surface as a WebException from GetResponse, which is not caught here.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> CheckDependencies_DownloadRequirements()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // The license key from getNPLic and client details go out as query parameters, each
            // passed through Uri.EscapeUriString; isLauncherTask adds checkonly=1.
            string nplic = getNPLic();

            string get = Core.API_URL + "?cmd=GetDepRequirements&nplic=" + Uri.EscapeUriString(nplic) + "&os=" + Uri.EscapeUriString(Environment.OSVersion.Version.ToString()) + (isLauncherTask ? "&checkonly=1" : "");
            get += "&npbuild=" + Uri.EscapeUriString(Installation.getNPBuild());
            get += "&channel=" + Uri.EscapeUriString(Installation.getReleasechannel());
            get += "&phpversion=" + Uri.EscapeUriString(Installation.getPHPVersion());
            string userSelectedPHPVersion = Installation.getUserSelectedPHPVersion();
            if (userSelectedPHPVersion != "")
                get += "&phpversion=" + Uri.EscapeUriString(userSelectedPHPVersion);
            else
                get += "&phpversion=" + Uri.EscapeUriString(Installation.getPHPVersion());

            // caller carries the installer version, and subinstaller carries the lowercased mode
            // name, e.g. subinstaller=clientservice.
            get += "&caller=windowsinstaller-" + VersionNumber.ToString();
            get += "&subinstaller=" + subinstaller.ToString().ToLower();

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(get);
            request.Method = "GET";
            request.Timeout = 10000;
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                System.IO.Stream resStream = response.GetResponseStream();
                // The body is read in 10 KB pieces and decoded as ASCII, so bytes above 127 become
                // '?'.
                string responseString = "";
                while (true)
                {
                    byte[] buffer = new byte[10240];
                    int r = resStream.Read(buffer, 0, 10240);
                    if (r == 0) break;
                    responseString += System.Text.Encoding.ASCII.GetString(buffer, 0, r);
                }
                resStream.Close();
                // A body under four characters counts as no requirements at all.
                if (responseString.Length < 4) return result;

                // Entries before any [section] header fall under VC. Lines are split on any
                // newline style, trimmed, and skipped when blank or when they start with # or //.
                string section = "VC";
                foreach (string lineRaw in responseString.Replace("\r\n", "\n").Replace("\r", "\n").Split(new char[] { '\n' }))
                {
                    string line = lineRaw.Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                    if (line.StartsWith("["))
                    {
                        // The header text minus its brackets becomes the section name: "[server]"
                        // gives "server", which is uppercased together with the key below.
                        section = line.Trim(new char[] { '[', ']' });
                    }
                    else if (line.Contains("="))
                    {
                        // Splits at the first '=' only, so values may contain '='. Keys are
                        // uppercased while values keep their case: "version_match = ^2\." under
                        // [server] stores SERVER.VERSION_MATCH as "^2\.". A repeated key keeps its
                        // last value.
                        string[] keyval = line.Split(new char[] { '=' }, 2);
                        result[(section + "." + keyval[0]).ToUpper().Trim()] = keyval[1].Trim();
                    }
                    else
                    {
                        // A bare line becomes a key with an empty value, which the URL, EXE_NAME
                        // and VERSION_MATCH checks all treat as not set.
                        result[(section + "." + line).ToUpper().Trim()] = "";
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Raised on whichever thread runs thrInstallLicenseCheck_DoWork, with the HttpWebResponse
        /// as sender and null event args.
        /// </summary>
        public event System.EventHandler onInstallLicenseCheckSucceed;
        public event System.EventHandler onInstallLicenseCheckFailed;

        /// <summary>
        /// Checks a license key with the server. An OK status stores the key in installAsLicense
        /// and raises the success event; any other status clears installAsLicense and raises the
        /// failure event. The object parameter must hold a string.
        /// </summary>
        private void thrInstallLicenseCheck_DoWork(object strLicense)
        {
            string licKey = (string)strLicense;
            // Parameters are joined with '&' directly after INSTALLER_CHECK_LICENSE_URL, so that
            // URL must already carry a query string.
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Core.INSTALLER_CHECK_LICENSE_URL + "&nplic=" + Uri.EscapeUriString(licKey) + "&os=" + Uri.EscapeUriString(Environment.OSVersion.Version.ToString()) + "&caller=windowsinstaller-" + VersionNumber.ToString() + "&subinstaller=" + subinstaller.ToString().ToLower());
            request.Method = "GET";
            // 480000 ms gives the server up to eight minutes to answer.
            request.Timeout = 480000;
            System.Net.HttpWebResponse response;
            ConsoleWriteLine("Waiting on server response...");
            try
            {
                Network.EnableModernTls();
                response = (System.Net.HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException ex)
            {
                // An HTTP error status arrives as a WebException holding the response. That
                // response is kept so it is reported as a failed check, while timeouts and
                // connection errors carry no protocol-error response and are rethrown to the
                // caller.
                if (ex.Response != null && ex.Status == System.Net.WebExceptionStatus.ProtocolError)
                    response = (System.Net.HttpWebResponse)ex.Response;
                else
                    throw;
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                ConsoleWriteLine("License check failed!");
                installAsLicense = "";
                if (this.onInstallLicenseCheckFailed != null)
                    this.onInstallLicenseCheckFailed(response, null);
                return;
            }
            ConsoleWriteLine("License confirmed.");
            installAsLicense = licKey;
            if (this.onInstallLicenseCheckSucceed != null)
                this.onInstallLicenseCheckSucceed(response, null);
        }

        /// <summary>
        /// Thread entry for an export; the object must be the destination path. Any failure shows
        /// an error dialog and returns the export view to its done state.
        /// </summary>
        private void SaveExport(object _saveas)
        {
            string saveas = (string)_saveas;
            try
            {
                SaveExport_Main(saveas);
            }
            catch (Exception ex)
            {
                showErrorDialog(ex);
                setExportViewAsDone();
            }
        }

        /// <summary>
        /// Streams a dump of the database into the chosen file while moving the progress bar by
        /// table name. The update tables are removed before the dump starts and the bytes are
        /// written unchanged. Anything left on the dump's error output, once the known definer
        /// warnings are dropped, ends the export with an exception.
        /// </summary>
        private void SaveExport_Main(string saveas)
        {

            this.ConsoleWriteLine("Exporting...");
            MariaDB.startMySQL();

            // FileMode.Create truncates any existing file at that path.
            FileStream fs = File.Open(saveas, FileMode.Create, FileAccess.Write);

            MariaDB.removeUpdateTables();
            Process mysql = MariaDB.startMySQLDump();
            // Its error output is read alongside, so that many warnings cannot fill that pipe and
            // block the dump.
            System.Threading.Tasks.Task<string> errors = mysql.StandardError.ReadToEndAsync();

            string str_buffer = "";
            this.setPBExportingValue(0);
            this.setPBExportingMax(1000);
            string cur_table = "";
            while (true)
            {
                // killExportThread is polled once per 1 KB chunk. Canceling closes the output,
                // closes the dump process handle and deletes the partial file.
                if (this.killExportThread)
                {
                    this.setPBExportingValue(0);
                    this.setLblExporting("Canceling...");
                    fs.Close();
                    mysql.Close();
                    File.Delete(saveas);
                    this.setLblExporting("Canceled");
                    this.setExportViewAsDone();
                    return;
                }
                byte[] buffer = new byte[1024];
                int r = mysql.StandardOutput.BaseStream.Read(buffer, 0, 1024);
                // A read of zero means the dump has closed its output.
                if (r == 0) break;

                fs.Write(buffer, 0, r);

                // The whole 1024-byte buffer is decoded, so passthru is always 1024 characters
                // long and its 21-character tail below always exists.
                string passthru = System.Text.Encoding.ASCII.GetString(buffer);
                // The previous chunk's last 21 characters (too few to hold a whole marker) come
                // first, so a marker cut in two is found and an old one is not found again.
                string combined = str_buffer + passthru;
                str_buffer = passthru.Substring(passthru.Length - 21);

                // Only the first DROP TABLE marker in a window is used, and the table's first
                // letter positions the bar alphabetically.
                int pos = combined.IndexOf("DROP TABLE IF EXISTS `");
                if (pos != -1)
                {
                    pos += "DROP TABLE IF EXISTS `".Length;
                    if (combined.Length > pos)
                    {
                        // Maps the first letter to 0..25 counting from 'a'. For example, 'm' gives
                        // 12, and 12 / 24 * 1000 = 500. 'z' gives about 1042 and is capped at
                        // 1000, while a digit or underscore lands below zero and is raised to 0.
                        int lowerchar = (((int)combined[pos].ToString().ToLower()[0]) - 97);
                        double passthru_pos = lowerchar / 24D * 1000D;
                        if (passthru_pos > 1000)
                            passthru_pos = 1000;
                        else if (passthru_pos < 0)
                            passthru_pos = 0;
                        this.setPBExportingValue((int)passthru_pos);
                        string tmp = combined.Substring(pos);
                        int next = tmp.IndexOf('`');
                        // A name whose closing backtick falls past the window is not shown, and
                        // neither is an empty name. The label changes only when the table differs
                        // from the last one shown.
                        if (next > 0)
                        {
                            tmp = tmp.Substring(0, next).Trim();
                            if (cur_table != tmp)
                            {
                                cur_table = tmp;
                                this.ConsoleWriteLine("Exporting: " + tmp + "...");
                                this.setLblExporting("Exporting: " + tmp + "...");
                            }
                        }
                    }
                }
            }
            fs.Close();

            this.setPBExportingValue(1000);
            this.setLblExporting("Export Complete!");
            // Result blocks until the dump closes its error output.
            string err = errors.Result;

            // Definer 1449 warnings for these accounts are removed, first as doubled pairs and
            // then as any single lines still left. The \r\n endings must match exactly for a line
            // to be dropped.
            string 
                errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");

            errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");

            errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\nmysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");

            errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('ccf'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");
            errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'localhost') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");
            errstr = "mysqldump.exe: Got error: 1449: \"The user specified as a definer ('lansatia_clean'@'127.0.0.1') does not exist\" when using LOCK TABLES\r\n";
            err = err.Replace(errstr, "");

            // Waits for the dump to exit first. Any error text that remains is thrown, and
            // SaveExport's catch then shows it and resets the view; setExportViewAsDone below runs
            // only on success.
            mysql.WaitForExit();

            if (err != "")
            {
                throw new Exception(err);
            }
            this.setExportViewAsDone();
        }

        /// <summary>
        /// Thread entry for an import; the object must be the path to a .sql, .zip or .npb file.
        /// Errors are logged with their stack, shown in a dialog, and the import view is reset.
        /// </summary>
        private void ImportFromSQL(object _importPath)
        {
            string backup = (string)_importPath;
            try
            {
                ImportFromSQL_Main(backup);
            }
            catch (Exception ex)
            {
                this.ConsoleWriteLine("Import Error! " + ex.Message + "\n\n--- CALL STACK ---\n" + ex.StackTrace);
                showErrorDialog(ex);
                this.setImportViewAsDone();
            }
        }

        /// <summary>
        /// Runs an import: unpacks an archive if needed, starts the database, restores a pending
        /// dbupdate.sql, opens a client process and selects the target database. It then streams
        /// the dump in line-aligned chunks with database names and definers rewritten. Client
        /// errors outside a known set raise an exception, and SystemCheck_DeleteNPInstallPHPFile
        /// runs only after a successful import.
        /// </summary>
        private void ImportFromSQL_Main(string importPath)
        {
            // If importing a .zip or .npb backup archive, extract it to a temp .sql first.
            string backup = importPath;
            bool backupFromArchive = false;
            try
            {
                // A missing file resets the view and returns without raising, so ImportFromSQL
                // shows no dialog.
                if (!File.Exists(importPath))
                {
                    this.ConsoleWriteLine("ERROR: File '" + importPath + "' does not exist, or cannot be read!");
                    this.setLblImport("FILE READ ERROR");
                    this.setImportViewAsDone();
                    return;
                }

                string ext = Path.GetExtension(importPath).ToLower();
                if (ext == ".zip" || ext == ".npb")
                {
                    this.ConsoleWriteLine("Reading backup archive: " + importPath);
                    this.setLblImport("Reading Backup Archive...");
                    backup = PrepareImportArchive(importPath);
                    backupFromArchive = true;
                }

                this.ConsoleWriteLine("Starting Services...");
                this.setLblImport("Starting Services...");
                MariaDB.startMySQL();
                // Fixed waits, 5 s here and 0.5 s after each setup step, give the database and
                // client time to start; nothing polls for readiness.
                Thread.Sleep(5000);
                string insPath = Installation.InstallationPath;
                // When only dbupdate.sql.last exists, it is copied back to dbupdate.sql. File.Copy
                // does not overwrite, and the second test ensures the target is absent.
                if (File.Exists(insPath + "www\\dbupdate.sql.last") && !File.Exists(insPath + "www\\dbupdate.sql"))
                {
                    this.ConsoleWriteLine("Preparing DB Update...");
                    this.setLblImport("Preparing DB Update...");
                    while (true)
                    {
                        try
                        {
                            File.Copy(insPath + "www\\dbupdate.sql.last", insPath + "www\\dbupdate.sql");
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Silent runs rethrow at once. Otherwise Retry tries again, Abort
                            // rethrows and Ignore carries on without the file.
                            if (silent) throw;
                            DialogResult result = MessageBox.Show("Failed to copy www\\dbupdate.sql to www\\dbupdate.sql.last!\n\nException: " + ex.Message, "Error!", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                            if (result == DialogResult.Retry)
                                continue;
                            if (result == DialogResult.Abort)
                                throw;
                            break;
                        }
                    }
                }

                this.ConsoleWrite("Opening MySQL Pipe...");
                this.setLblImport("Opening MySQL Pipe...");
                Process mysql_import = MariaDB.startMySQLInput();
                Thread.Sleep(500);
                if (mysql_import == null) throw new Exception("Failed to start mysql input [E69214587345]");
                this.ConsoleWriteLine(" Opened.");

                try
                {
                    this.ConsoleWriteLine("Creating Schema...");
                    this.setLblImport("Creating Schema...");
                    this.ConsoleWrite("CREATE DATABASE IF NOT EXISTS `lansatia`");
                    // The target database is created and selected before the dump is streamed,
                    // because the dump's own CREATE DATABASE and USE statements are stripped
                    // below.
                    mysql_import.StandardInput.Write("CREATE DATABASE IF NOT EXISTS `lansatia`;\r\n");
                    this.ConsoleWriteLine(";");
                    Thread.Sleep(500);

                    this.ConsoleWrite("USE `lansatia`");
                    mysql_import.StandardInput.Write("USE `lansatia`;\r\n");
                    this.ConsoleWriteLine(";");
                    Thread.Sleep(500);

                    this.ConsoleWrite("Opening Import File... ");
                    this.setLblImport("Opening Import File...");
                    FileStream fs = File.Open(backup, FileMode.Open, FileAccess.Read);
                    this.ConsoleWriteLine(" " + fs.Length.ToString() + " bytes");
                    Thread.Sleep(500);
                    string str_buffer = "";
                    // Latin-1 maps each byte to one character and back, so UTF-8 text passes
                    // through unchanged.
                    System.Text.Encoding latin1 = System.Text.Encoding.GetEncoding(28591);
                    string carry = "";
                    this.setPBImportValue(0);
                    this.setPBImportMax(1000);
                    // MariaDB 10.x writes "/*!50013 DEFINER=`user`@`host` SQL SECURITY..."
                    // with NO space around "=" or "@" - all three formats must be covered.
                    Regex invalidDefinerRecord = new Regex(@"/\*!50013 DEFINER=(`[^`]+?`|[^\s`@#\*]+?)@(`[^`]+`|%|[^\s`\#\*]+?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    string definerrecord = "/*!50013 DEFINER=`lansatia`@`127.0.0.1`";
                    // Removes CREATE DATABASE, CREATE DATABASE IF NOT EXISTS and USE statements.
                    // It is case-sensitive and accepts unquoted names only in lowercase letters,
                    // digits and underscores.
                    Regex createUseDatabase = new Regex(@"\b(CREATE DATABASE (IF NOT EXISTS )?|USE )\s*(`[^`]+`|[a-z0-9_]+)\s*;");
                    // Source-database name(s) that dumps may be tagged against.
                    // `lansatia_clean` is a known case for the canned cleansetup.sql
                    // dump; the dynamic detection below handles any other name.
                    HashSet<string> sourceDbNames = new HashSet<string>();
                    // USE `name` statements and three-part `db`.`table`.`column` references reveal
                    // source database names; `lansatia` itself is never added.
                    Regex useDbRegex = new Regex(@"\bUSE\s+`([^`]+)`", RegexOptions.IgnoreCase);
                    Regex fqNameRegex = new Regex(@"`([^`]+)`\.`[^`]+`\.`[^`]+`", RegexOptions.IgnoreCase);
                    // Stays null until a source name is seen, so no prefix rewriting happens
                    // before then.
                    Regex sourceDbPrefixRegex = null;
                    // Removed only when the line matches exactly, including the space before the
                    // bare \n.
                    string sandboxModeRemovedRecord = "/*!999999\\- enable the sandbox mode */ \n";
                    string cur_table = "";
                    // True only during the first chunk, so the step messages below print once.
                    bool wroteFirstRecord = true;
                    // Bytes go to the client's input in slices of at most 4096; for example, a
                    // 10000-byte chunk is written as 4096, 4096 and 1808.
                    int maxSizeEachWrite = 4096;
                    bool doneLine = false;
                    int lastPercent = -1;
                    // Reads 4 MB at a time until the whole file is consumed, and carry holds the
                    // unfinished last line between chunks.
                    while (fs.Position < fs.Length)
                    {
                        try
                        {
                            byte[] buffer = new byte[4194304]; // 4 MB
                            if (wroteFirstRecord) this.ConsoleWrite("Reading Import File... ");
                            int len = fs.Read(buffer, 0, buffer.Length);
                            if (len == 0) break;
                            string readstr = carry + latin1.GetString(buffer, 0, len);
                            // An unfinished last line waits for the next chunk, so that no definer
                            // clause or qualified name is cut in two.
                            int lineEnd = fs.Position < fs.Length ? readstr.LastIndexOf('\n') + 1 : readstr.Length;
                            carry = readstr.Substring(lineEnd);
                            readstr = readstr.Substring(0, lineEnd);

                            // Detect source-DB names referenced by this chunk and
                            // rewrite them to `lansatia` so that references to the
                            // original database name in the dump resolve against
                            // the local database.
                            int beforeDetect = sourceDbNames.Count;
                            foreach (Match m in useDbRegex.Matches(readstr))
                                if (m.Groups[1].Value != "" && m.Groups[1].Value != "lansatia")
                                    sourceDbNames.Add(m.Groups[1].Value);
                            foreach (Match m in fqNameRegex.Matches(readstr))
                                if (m.Groups[1].Value != "" && m.Groups[1].Value != "lansatia")
                                    sourceDbNames.Add(m.Groups[1].Value);
                            // The prefix regex is rebuilt only when a new name appears. With
                            // {shop_old} it becomes `(?:shop_old)`\. and turns `shop_old`.`orders`
                            // into `orders`. Rewriting starts with the chunk where a name first
                            // appears.
                            if (sourceDbNames.Count != beforeDetect)
                            {
                                string alt = string.Join("|", sourceDbNames.Select(n => Regex.Escape(n)).ToArray());
                                sourceDbPrefixRegex = new Regex("`(?:" + alt + ")`\\.", RegexOptions.Compiled);
                                this.ConsoleWriteLine("Rewriting source DB name(s) to `lansatia`: " + string.Join(", ", sourceDbNames.ToArray()));
                            }

                            // Detection above ran on the text before USE lines are stripped. Here
                            // stripping comes first, then definer rewriting, then sandbox-line
                            // removal, and finally removal of source prefixes.
                            readstr = invalidDefinerRecord.Replace(createUseDatabase.Replace(readstr, ""), definerrecord);
                            readstr = readstr.Replace(sandboxModeRemovedRecord, "");
                            if (sourceDbPrefixRegex != null)
                                readstr = sourceDbPrefixRegex.Replace(readstr, "");
                            byte[] writebuffer = latin1.GetBytes(readstr);


                            if (wroteFirstRecord) this.ConsoleWriteLine("Passthru to write stream... ");
                            for (int i = 0; i < writebuffer.Length; i += maxSizeEachWrite)
                            {
                                mysql_import.StandardInput.BaseStream.Write(
                                    writebuffer,
                                    i,
                                    writebuffer.Length - i > maxSizeEachWrite ? maxSizeEachWrite : writebuffer.Length - i
                                );
                            }
                            if (wroteFirstRecord)
                            {
                                this.ConsoleWrite("Reading response stream... ");
                                doneLine = true;
                            }

                            // Table names for the label come from the raw 4 MB buffer, not the
                            // rewritten text, using the same 21-character overlap as the export.
                            // Only the first DROP TABLE in each chunk is shown.
                            string passthru = System.Text.Encoding.ASCII.GetString(buffer);
                            string combined = str_buffer + passthru;
                            str_buffer = passthru.Substring(passthru.Length - 21);

                            int pos = combined.IndexOf("DROP TABLE IF EXISTS `");
                            if (pos != -1)
                            {
                                pos += "DROP TABLE IF EXISTS `".Length;
                                if (combined.Length > pos)
                                {
                                    string tmp = combined.Substring(pos);
                                    int next = tmp.IndexOf('`');
                                    if (next > 0)
                                    {
                                        tmp = tmp.Substring(0, next).Trim();
                                        if (cur_table != tmp)
                                        {
                                            cur_table = tmp;
                                            if (doneLine)
                                            {
                                                this.ConsoleWriteLine("");
                                                doneLine = true;
                                            }
                                            this.ConsoleWrite("Importing: " + tmp + "...");
                                            this.setLblImport("Importing: " + tmp + "...");
                                        }
                                    }
                                }
                            }
                            // Progress moves in 5% steps of file position: 3 MB read of 10 MB
                            // gives floor(30 / 5) = 6, which prints as 30% and sets 300 on the
                            // 0..1000 bar.
                            int nextPercent = (int)Math.Floor(((Double)fs.Position / (Double)fs.Length) * 100D / 5D);
                            if (nextPercent != lastPercent)
                            {
                                lastPercent = nextPercent;
                                int printPercent = nextPercent * 5;
                                this.ConsoleWrite(" " + printPercent.ToString() + "%");
                                doneLine = true;

                                // Progress Bar F (File Pos)
                                this.setPBImportValue(printPercent * 10);
                            }
                            wroteFirstRecord = false;
                        }
                        catch (Exception ex)
                        {
                            // Closing the client's input lets it finish, so its error output can
                            // be read to the end. That text, if any, leads the rethrown message,
                            // and the enclosing catch then kills the client.
                            fs.Close();
                            mysql_import.StandardInput.Close();
                            string err = mysql_import.StandardError.ReadToEnd();
                            if (doneLine)
                            {
                                this.ConsoleWriteLine("");
                            }
                            if (err != "")
                            {
                                throw new Exception(err + "\n\n---ORG--\n\n" + ex.Message + "\n\n--- CALL STACK ---\n" + ex.StackTrace);
                            }
                            throw ex;
                        }
                    }
                    if (doneLine) this.ConsoleWriteLine("");
                    fs.Close();
                    // Closing input signals the end of data, and ReadToEnd then waits for the
                    // client to close its error output.
                    mysql_import.StandardInput.Close();
                    string err2 = mysql_import.StandardError.ReadToEnd();

                    Regex lineSuffixRegex = new Regex(@" at line \d+:");
                    err2 = lineSuffixRegex.Replace(err2, "");

                    // These time zone and NUL-byte errors are dropped; any other text left fails
                    // the import.
                    string errstr2 = "ERROR 1231 (42000) Variable 'time_zone' can't be set to the value of 'NULL'\r\n";
                    err2 = err2.Replace(errstr2, "");

                    string errstr3 = "ERROR 1298 (HY000) Unknown or incorrect time zone: 'NULL'\r\n";
                    err2 = err2.Replace(errstr3, "");

                    string errstr4 = "ERROR ASCII '\\0' appeared in the statement, but this is not allowed unless option --binary-mode is enabled and mysql is run in non-interactive mode. Set --binary-mode to 1 if ASCII '\\0' is expected. Query: ''.\r\n";
                    err2 = err2.Replace(errstr4, "");

                    if (err2 != "")
                    {
                        throw new Exception(err2);
                    }

                }
                catch
                {
                    // Any failure after the client started kills it before the exception moves on;
                    // errors from Kill itself are ignored.
                    try { mysql_import.Kill(); } catch { }
                    throw;
                }

                this.setPBImportValue(1000);
                this.ConsoleWriteLine("Import Complete!");
                this.setLblImport("Import Complete!");

                mysql_import.WaitForExit();
            }
            catch (Exception ex)
            {
                // The outer handler resets the bar, logs and labels the error and resets the view.
                // It then rethrows, so ImportFromSQL also logs the error and shows the dialog.
                this.setPBImportValue(0);
                this.setPBImportMax(1000);
                this.ConsoleWriteLine("Import Error! " + ex.Message + "\n\n--- CALL STACK ---\n" + ex.StackTrace);
                this.setLblImport("Import Error! " + ex.Message + "");
                this.setImportViewAsDone();
                throw;
            }
            finally
            {
                // A temp .sql extracted from an archive is deleted whether or not the import
                // worked, and a failed delete is ignored.
                if (backupFromArchive)
                {
                    try
                    {
                        if (File.Exists(backup))
                            File.Delete(backup);
                    }
                    catch { }
                }
            }

            // Reached only after a successful import; a failure here is reported the same way as
            // an import error and rethrown.
            try
            {
                SystemCheck_DeleteNPInstallPHPFile();
            }
            catch (Exception ex)
            {
                this.ConsoleWriteLine("Import Error! " + ex.Message + "\n\n--- CALL STACK ---\n" + ex.StackTrace);
                this.setLblImport("Import Error! " + ex.Message + "");
                this.setImportViewAsDone();
                throw;
            }

            this.setImportViewAsDone();

        }

        // Extracts a .zip/.npb backup archive: the .sql database dump is extracted to a
        // temp file (the path for the regular import pipeline), and any files under the
        // "uploads/" folder are extracted into the store's www\uploads directory (merging
        // over the existing uploads folder). Returns the path of the extracted .sql file.
        private string PrepareImportArchive(string archivePath)
        {
            string uploadsDir = Installation.InstallationPath + "www\\";

            List<ZipEntry> sqlEntries = new List<ZipEntry>();
            List<ZipEntry> uploadsEntries = new List<ZipEntry>();
            // Names are compared in lowercase, so UPLOADS/ and .SQL also match. Directories are
            // skipped, other files are ignored, and a .sql under uploads/ counts as an upload.
            using (ZipFile zip = ZipFile.Read(archivePath))
            {
                foreach (ZipEntry e in zip)
                {
                    if (e.IsDirectory) continue;
                    string name = e.FileName;
                    if (name.ToLower().StartsWith("uploads/"))
                        uploadsEntries.Add(e);
                    else if (name.ToLower().EndsWith(".sql"))
                        sqlEntries.Add(e);
                }

                // Exactly one .sql file is required, and this is checked before anything is
                // extracted.
                if (sqlEntries.Count == 0)
                    throw new Exception("The backup archive does not contain a .sql file. A .zip or .npb backup must contain exactly one .sql database file (outside of the uploads folder).");
                if (sqlEntries.Count > 1)
                    throw new Exception("The backup archive contains " + sqlEntries.Count + " .sql files. A .zip or .npb backup must contain exactly one .sql database file (outside of the uploads folder).");

                // The temp name holds a GUID in N format (32 hex digits), so each import gets its
                // own file; ImportFromSQL_Main deletes it afterwards.
                string tempSql = Path.Combine(Path.GetTempPath(), "npimport_" + Guid.NewGuid().ToString("N") + ".sql");
                this.ConsoleWriteLine("Extracting database: " + sqlEntries[0].FileName);
                using (FileStream fs = File.Create(tempSql))
                    sqlEntries[0].Extract(fs);

                if (uploadsEntries.Count > 0)
                {
                    this.ConsoleWriteLine("Merging " + uploadsEntries.Count + " uploads file(s) into " + uploadsDir + "uploads...");
                    this.setLblImport("Restoring Uploads...");
                    // The root ends with a separator, so the prefix test passes paths inside the
                    // folder but not a sibling folder whose name begins with uploads.
                    string uploadsRoot = Path.GetFullPath(Path.Combine(uploadsDir, "uploads")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipEntry e in uploadsEntries)
                    {
                        // Each entry's path is fully resolved first, so uploads/../web.config
                        // resolves to the www folder itself and is skipped with a log line.
                        string target = Path.GetFullPath(Path.Combine(uploadsDir, e.FileName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!target.StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            this.ConsoleWriteLine("Skipping uploads entry outside of the uploads folder: " + e.FileName);
                            continue;
                        }
                        e.Extract(uploadsDir, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                return tempSql;
            }
        }

        #region File System Update

        /// <summary>
        /// Parameterless form that runs without the message check.
        /// </summary>
        public void UpdateFileSystem() { UpdateFileSystem(false); }
        /// <summary>
        /// Thread entry taking a boxed bool; a non-bool value fails the cast inside the try and is
        /// handled like any other error. A Win32Exception is swallowed with no dialog and no view
        /// reset. Any other exception is kept in lastUpdateFileSystemException and shown, and the
        /// update view is set to done.
        /// </summary>
        public void UpdateFileSystem(object checkForMessages)
        {
            try
            {
                UpdateFileSystem_Main((bool)checkForMessages);
            }
            catch (Win32Exception)
            {
            }
            catch (Exception ex)
            {
                lastUpdateFileSystemException = ex;
                showErrorDialog(ex);
                this.setUpdateViewAsDone();
            }
        }
        #endregion

    }

}
