/*
 * Runs the installer's post-install system check and its uninstall. SystemCheck_Main works in
 * three stages: filesystem and PHP, then Apache, then MySQL. Each stage sets its status picture
 * and records a failure in SystemCheckLastErrorFoundMessage and, when silent, in
 * Environment.ExitCode. It then starts the client service, marks the command-line action complete,
 * may launch the app, and raises onSystemCheckPassed or onSystemCheckFailed. Uninstall wraps
 * Uninstall_Main, which stops and removes services and then deletes folders and files. It stops at
 * the first failure and relaunches elevated when access was denied. Both flows branch on
 * subinstaller and on whether the installation mode reads "server".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
//MariaDB 10.4.12
namespace PelraNix
{
    public partial class frmMain : Form
    {
        #region Members...
            private String installerProgressMessageQueue = "";
            private readonly object installerProgressMessageQueueLock = new object();
            public string appendUpdateRequestURL = "";

            /// <summary>
            /// Both events are raised at the end of SystemCheck_Main with null EventArgs; the
            /// null-conditional invoke means no subscriber is required.
            /// </summary>
            public event EventHandler onSystemCheckFailed;
            public event EventHandler onSystemCheckPassed;
            public event EventHandler onUpdateFound;
            public event EventHandler onUpdateNotFound;
            
            public string EULAContents = "";
            /// <summary>
            /// Cleared at the start of each check and overwritten by each later failure, so after a
            /// run it holds the last failing stage's text; any filesystem-stage failure leaves
            /// "Filesystem Error" here rather than its specific reason.
            /// </summary>
            public string SystemCheckLastErrorFoundMessage = "";
            public string clientStartArguments = "";
            public int UpdateFileSystem_EstNumberOfFiles = 9000;
            public string UpdateInstallerURL = "";
            /// <summary>
            /// Compared with five command names at the end of SystemCheck_Main; a match sets
            /// cliActionComplete whether the check passed or failed.
            /// </summary>
            public string cliAction = "";
            public String installAsLicense = "";

            private string pbUpdateTop_Text = "";
            private string pbUpdateBottom_Text = "";
            private double pbUpdateTop_Maximum = -1d;
            private double pbUpdateBottom_Maximum = -1d;

        #endregion

        public frmMain()
        {
            InitializeComponent();
            lblUpdateInstallBadInternet.Visible = false;
            lblUpdateInstallerLink.Visible = false;
            lblUpdateInstaller.Text = "       Installation Manger v" + VersionNumber;
            // Uses the current year, but never less than the placeholder year already in the
            // label, so the Replace below swaps the placeholder for it; with a clock set to an
            // earlier year the text stays unchanged.
            int CopyRightYear = DateTime.Now.Year > 2023 ? DateTime.Now.Year : 2023;
            lblNorvofen.Text = lblNorvofen.Text.Replace("2023", CopyRightYear.ToString());
            onInstallLicenseCheckSucceed += FrmMain_onInstallLicenseCheckSucceed;
            onInstallLicenseCheckFailed += FrmMain_onInstallLicenseCheckFailed;
            onLoadEULASucceed += FrmMain_onLoadEULASucceed;
            onLoadEULAFailed += FrmMain_onLoadEULAFailed;

            CreateMainLoadingOverlay();
            ShowMainView();

            // Any failure while reading hardware info or writing either file is swallowed, so the
            // form opens even without these files.
            try {
                string installfolder = getUserSelectedInstallationPath();
                if (Directory.Exists(installfolder + "www\\uploads")) {
                    string hd = LansaTia.Windows.getHardwareInfo();
                    File.WriteAllText(installfolder + "www\\uploads\\hw.info", LansaTia.Core.Encrypt(hd));
                    File.WriteAllText(installfolder + "www\\uploads\\hw.info2", hd);
                }
            }
            catch (Exception) { }
        }

        #region System Check...
            /// <summary>
            /// Only the Server sub-installer runs the filesystem, Apache and MySQL stages. Other
            /// kinds go straight to starting the client service and, with nothing marked as failed,
            /// raise onSystemCheckPassed. Stages keep going after a failure; SystemCheckFailed only
            /// collects the outcome, so every stage still reports its picture. The single early
            /// exit is the MySQL migration hand-off, which returns before the client service is
            /// started or any event is raised.
            /// </summary>
            private void SystemCheck_Main()
            {
                // Cleared first so that a run with no failures leaves the message empty.
                SystemCheckLastErrorFoundMessage = "";
                LansaTia.Installation.ResetInstallationPath();
                // ServerMode comes from the stored installation mode and chooses between Windows
                // services and directly started processes; it is independent of subinstaller,
                // which gates all three stages.
                bool ServerMode = LansaTia.Installation.getInstallationMode() == "server";
                bool SystemCheckFailed = false;
                ConsoleWriteLine("Running System Checks...");
                // Picture states used by every stage: 1 while it runs, 2 on success, 3 on failure.
                setPicFileSystemAccess(1);
                string InstallationPath = LansaTia.Installation.InstallationPath;
                // Collects every filesystem-stage failure, so one missing folder or PATH problem
                // marks the whole stage as failed.
                bool php_had_error = false;
                if (subinstaller == SubInstallerMode.Server)
                {
                    ConsoleWriteLine("Checking PHP...");
                    string php_dir = InstallationPath + "php";
                    if (Directory.Exists(php_dir))
                    {
                        ConsoleWriteLine("Checking PHP Environment...");
                        // Installed
                        string path_env_value = Environment.GetEnvironmentVariable("PATH", 
                            EnvironmentVariableTarget.Machine) ?? "";
                        // PHP counts as present only when php_dir appears between semicolons or as
                        // the final entry. Example: with PATH "C:\\a;C:\\x\\php" and php_dir
                        // "C:\\x\\php", the EndsWith test matches and nothing is changed. An empty
                        // PATH is handled by the first operand alone, since && binds tighter than
                        // ||.
                        if (path_env_value == "" || path_env_value.IndexOf($";{php_dir};") == -1 && !path_env_value.EndsWith($";{php_dir}"))
                        {
                            // php directory is not integrated from environment
                            if (LansaTia.Windows.IsAdministrator)
                            {
                                ConsoleWriteLine("Configuring PHP Environment...");
                                // Writing the machine-level variable needs administrator rights,
                                // hence the IsAdministrator branch; the value is read back
                                // afterwards, so a write that did not persist is still reported as
                                // a failure.
                                Environment.SetEnvironmentVariable(
                                    "PATH",
                                    path_env_value + ";" + php_dir,
                                    EnvironmentVariableTarget.Machine
                                );
                                path_env_value = Environment.GetEnvironmentVariable("PATH",
                                    EnvironmentVariableTarget.Machine) ?? "";
                                if (path_env_value == "" || path_env_value.IndexOf($";{php_dir};") == -1 && !path_env_value.EndsWith($";{php_dir}"))
                                {
                                    // php directory is still not integrated
                                    ConsoleWriteLine("Checking PHP Environment Failed!");
                                    // In silent mode each failure sets its own exit code; a later
                                    // failure overwrites an earlier one, and any failed check
                                    // finally ends with 26.
                                    if (silent)
                                        Environment.ExitCode = 10;
                                    php_had_error = true;
                                }
                                else
                                {
                                    // The machine-level change does not alter this running
                                    // process's PATH, so the process-level variable is extended
                                    // too, but only when php_dir is absent (compared
                                    // case-insensitively); errors here are ignored because the
                                    // machine-level check already passed.
                                    try {
                                        string user_path = Environment.GetEnvironmentVariable("PATH");
                                        if (user_path == null || user_path.IndexOf(php_dir, StringComparison.OrdinalIgnoreCase) == -1) {
                                            Environment.SetEnvironmentVariable("PATH", user_path + ";" + php_dir);
                                        }
                                    }
                                    catch (System.Exception) { }
                                    // php directory is now integrated
                                    // restart apache to take effect
                                    LansaTia.Apache.stopApache();
                                    LansaTia.Apache.startApache();
                                }
                            }
                            else if (ServerMode)
                            {
                                // php directory is not integrated and no administrator rights to do so
                                // flag as failure answer now
                                ConsoleWriteLine("Administrator rights are required to add PHP to the system PATH.");
                                // Without admin rights a missing PATH entry fails only in server
                                // mode; other modes leave PATH alone and go on. This text is
                                // replaced by "Filesystem Error" after the stage because
                                // php_had_error is also set, so only the console line keeps the
                                // specific reason.
                                SystemCheckLastErrorFoundMessage = "Administrator rights are required to configure the PHP environment (PATH).";
                                if (silent)
                                    Environment.ExitCode = 10;
                                php_had_error = true;
                            }
                        }
                    }
                    else
                    {
                        // Not Installed
                        ConsoleWriteLine("PHP Not Found!");
                        // A missing php folder fails the stage, but the index, uploads and logs
                        // checks below still run.
                        if (silent)
                            Environment.ExitCode = 11;
                        php_had_error = true;
                    }
                        if (!File.Exists(InstallationPath + "www\\index.php"))
                        {
                            ConsoleWriteLine("LansaTia index not found! (www/index.php)");
                            if (silent)
                                Environment.ExitCode = 11;
                            php_had_error = true;
                            // Besides failing the stage, a missing index.php shows the
                            // not-installed label.
                            setLblCheckChecksNotInstalledVisible(true);
                        }
                        string www_uploads_path = InstallationPath + "www\\uploads";
                        if (!Directory.Exists(www_uploads_path))
                        {
                            ConsoleWriteLine("Creating uploads path...");
                            // The folder is tested again after creation, so a creation call that
                            // returned without making the folder still counts as a failure.
                            LansaTia.Windows.CreateDirectory(www_uploads_path);
                            if (!Directory.Exists(www_uploads_path))
                            {
                                ConsoleWriteLine("LansaTia uploads path could not be created! (www/uploads)");
                                if (silent)
                                    Environment.ExitCode =12;
                                php_had_error = true;
                            }
                            else {
                                // check for old www install path
                                string old_www_path = InstallationPath + "Apache\\htdocs\\uploads";
                                if(Directory.Exists(old_www_path)) {
                                    ConsoleWriteLine("Migrating uploads...");
                                    DirectoryCopy(old_www_path, www_uploads_path, true, true);
                                }
                            }
                        }
                    // The logs folder also holds httpd.pid, which the non-server Apache
                    // confirmation below reads.
                    string httpd_logs_path = InstallationPath + "httpd\\logs";
                    if (!Directory.Exists(httpd_logs_path))
                    {
                        ConsoleWriteLine("Creating Apache Logs Path...");
                        LansaTia.Windows.CreateDirectory(httpd_logs_path);
                        if(!Directory.Exists(httpd_logs_path))
                        {
                            ConsoleWriteLine("LansaTia apache logs path could not be created! (httpd/logs)");
                            if (silent)
                                Environment.ExitCode = 13;
                            php_had_error = true;
                        }
                    }
                // With no failures the filesystem picture becomes 2 even when some steps were
                // skipped, for example a missing PATH entry without admin rights outside server
                // mode.
                setPicFileSystemAccess(php_had_error ? 3 : 2);
                if (php_had_error)
                {
                    SystemCheckFailed = true;
                    SystemCheckLastErrorFoundMessage = "Filesystem Error";
                }

                //=[Check Apache]==================================================================
                    setPicHTTPInstalled(1);
                    // Outside launcher mode each step pauses 500 ms first. Launcher tasks skip
                    // every pause and every install, migration and scheme step, so they only
                    // inspect what exists; they can still start Apache or MySQL.
                    ConsoleWriteLine("Checking Apache Installation...");
                    // Check for misleading not-immediately-active responses
                    if(!isLauncherTask)
                        Thread.Sleep(500);
                    if (ServerMode)
                    {
                        ServiceController apache_svc = LansaTia.Apache.getApacheService();
                        // A service still carrying the old display name is replaced only when
                        // httpd.exe exists: the old service is removed, a new one is installed,
                        // and the handle is fetched again.
                        if (apache_svc != null && apache_svc.DisplayName == "ApacheNorvofenLansaTia" && !isLauncherTask)
                        {
                            ConsoleWriteLine("Migrating old apache service...");
                            if (File.Exists(InstallationPath + "httpd\\bin\\httpd.exe"))
                            {
                                LansaTia.Apache.uninstallOldApache();
                                LansaTia.Apache.installApache();
                                apache_svc = LansaTia.Apache.getApacheService();
                            }
                        }
                        // Reached when no service existed, or when a migration did not produce
                        // one.
                        if (apache_svc == null && !isLauncherTask)
                        {
                            ConsoleWriteLine("Installing Apache Service...");
                            LansaTia.Apache.installApache();
                            apache_svc = LansaTia.Apache.getApacheService();
                        }
                        // Only a service whose display name differs from the old one counts as
                        // installed; an old-named service that remains is treated like a missing
                        // one.
                        if (apache_svc != null && apache_svc.DisplayName != "ApacheNorvofenLansaTia")
                        {
                            setPicHTTPInstalled(2);
                        }
                        else
                        {
                            ConsoleWriteLine("Apache service failed to install and start!");
                            if (silent)
                                Environment.ExitCode = 14;
                            SystemCheckFailed = true;
                            SystemCheckLastErrorFoundMessage = "Apache service failed to install and start!";
                            setPicHTTPInstalled(3);
                        }
                    }
                    else
                    {
                        // Without services, non-server mode starts httpd itself and only needs the
                        // executable to exist.
                        if (File.Exists(InstallationPath + "httpd\\bin\\httpd.exe"))
                        {
                            LansaTia.Apache.startApache();
                            setPicHTTPInstalled(2);
                        }
                        else
                        {
                            ConsoleWriteLine("Apache installation was not found!");
                            if (silent)
                                Environment.ExitCode = 15;
                            SystemCheckFailed = true;
                            SystemCheckLastErrorFoundMessage = "Apache installation was not found!";
                            setPicHTTPInstalled(3);
                        }
                    }

                    // A failure is recorded only on the pass where i + 1 equals apache_retries,
                    // the third; earlier passes either retry or attempt another start.
                    int apache_retries = 3;
                    setPicHTTPActive(1);
                    ConsoleWriteLine("Confirming Apache is running...");
                    // There are three passes with a 500 ms wait each outside launcher mode, so a
                    // service gets about 1.5 s to show up as Running, and httpd to write its pid
                    // file.
                    for (int i = 0; i < apache_retries; ++i)
                    {
                        // Give apache some time to start before we check
                        if(!isLauncherTask)
                            Thread.Sleep(500);
                        if (ServerMode)
                        {
                            ServiceController apache_svc = LansaTia.Apache.getApacheService();
                            // A missing or old-named service is retried without any start attempt;
                            // if it persists to the last pass, the stage fails with exit code 31.
                            if (apache_svc == null || apache_svc.DisplayName == "ApacheNorvofenLansaTia") {
                                if (apache_retries == (i + 1)) {
                                    ConsoleWriteLine("Apache is not running!");
                                    if (silent)
                                        Environment.ExitCode = 31;
                                    SystemCheckFailed = true;
                                    SystemCheckLastErrorFoundMessage = "Apache is not running!";
                                    setPicHTTPActive(3);
                                    break;
                                }
                                ConsoleWriteLine("Retrying...");
                                continue;
                            }
                            if (apache_svc.Status == ServiceControllerStatus.Running)
                            {
                                setPicHTTPActive(2);
                                break;
                            }
                            else
                            {
                                // A stopped service gets a new start attempt on each pass until it
                                // runs or the passes run out.
                                ConsoleWriteLine("Attempting to start Apache service...");
                                LansaTia.Apache.startApache();
                                // ServiceController caches Status until Refresh, so without this
                                // call the old stopped state would be read.
                                apache_svc.Refresh();
                                if (apache_svc.Status == ServiceControllerStatus.Running)
                                {
                                    setPicHTTPActive(2);
                                    break;
                                }
                                else if (apache_retries == (i + 1))
                                {
                                    ConsoleWriteLine("Apache failed to start!");
                                    if (silent)
                                        Environment.ExitCode = 16;
                                    SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "Apache failed to start!";
                                    setPicHTTPActive(3);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            bool pidAndProcFound = false;
                            if (File.Exists(InstallationPath + "httpd\\bin\\httpd.exe"))
                            {
                                LansaTia.Apache.startApache();
                                try
                                {
                                    string pidfile = LansaTia.Installation.InstallationPath + "httpd\\logs\\httpd.pid";
                                    int pid;
                                    // The pid file has to parse as an integer and name a live
                                    // process called httpd; a stale pid now used by another
                                    // process fails the name check.
                                    if(File.Exists(pidfile) && int.TryParse(File.ReadAllText(pidfile).Trim(), out pid))
                                    {
                                        try
                                        {
                                            // GetProcessById throws ArgumentException when no
                                            // process has the id, which just leaves the flag
                                            // false.
                                            Process p = Process.GetProcessById(pid);
                                            if(p.ProcessName == "httpd")
                                                pidAndProcFound = true;
                                        }
                                        catch (Win32Exception)
                                        {
                                            // The rethrown Win32Exception is caught by the
                                            // enclosing catch-all, so the pass ends with the flag
                                            // still false.
                                            if (RequireAdminRights("--systemcheck"))
                                                throw;
                                        }
                                        catch (ArgumentException) { }
                                    }
                                }
                                catch (Exception) { }
                            }
                            if (pidAndProcFound)
                            {
                                setPicHTTPActive(2);
                                break;
                            }
                            // httpd may write its pid file a moment after the start, so only the
                            // last pass records the failure.
                            else if (apache_retries == (i + 1))
                            {
                                ConsoleWriteLine("Apache (non-server mode) process was not found!");
                                if (silent)
                                    Environment.ExitCode = 17;
                                SystemCheckFailed = true;
                                SystemCheckLastErrorFoundMessage = "Apache (non-server mode) process was not found!";
                                setPicHTTPActive(3);
                                break;
                            }
                        }
                    }
                    
                    
                //=[Check MySQL]==================================================================
                    setPicMySQLInstalled(1);
                    // The MySQL stage first checks the installation and database scheme, then
                    // separately confirms that the server is running.
                    ConsoleWriteLine("Checking MySQL Installation...");
                    // Delay a bit (for debugging possibly on not-immediately-active responses)
                    if(!isLauncherTask)
                        Thread.Sleep(500);
                    if (ServerMode)
                    {
                        ServiceController mysql_svc = LansaTia.MariaDB.getMySQLService();
                        // A missing service is installed, its scheme created when absent, and the
                        // handle read again before the null test.
                        if (mysql_svc == null && !isLauncherTask)
                        {
                            ConsoleWriteLine("Installing MySQL Service...");
                            LansaTia.MariaDB.installMySQL();
                            if(!isLauncherTask)
                                installLansaTiaDBSchemeIfMissing();
                            mysql_svc = LansaTia.MariaDB.getMySQLService();
                        }
                        if (mysql_svc == null)
                        {
                            ConsoleWriteLine("MySQL service was not found and failed to start!");
                            if (silent)
                                Environment.ExitCode = 18;
                            setPicMySQLInstalled(3);
                            SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "MySQL service was not found and failed to start!";
                        }
                        else if(mysql_svc.DisplayName == "MySQLNorvofenLansaTia")
                        {
                            setPicMySQLInstalled(3);
                            if(!isLauncherTask && File.Exists(InstallationPath + "mariadb-10.4.12-win32\\bin\\mysqld.exe")) {
                                ConsoleWriteLine("Aborting system check. A migration is required first.");
                                startMYSQLMigrate();
                                return;
                            }
                        }
                        else {
                            // The scheme is installed before the existence test, so a missing
                            // scheme is created first; launcher tasks only test for it.
                            if(!isLauncherTask)
                                installLansaTiaDBSchemeIfMissing();
                            if(mysqlLansaTiaDBSchemeExists()) {
                                setPicMySQLInstalled(2);
                            }
                            else {
                                ConsoleWriteLine("MySql is running, but DB Scheme installation has failed!");
                                if (silent)
                                    Environment.ExitCode = 32;
                                setPicMySQLInstalled(3);
                                SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "MySql is running, but DB Scheme installation has failed!";
                            }
                        }
                    }
                    else
                    {
                        // Non-server mode starts the database process directly before checking the
                        // scheme.
                        LansaTia.MariaDB.startMySQL();
                        if(!isLauncherTask)
                            installLansaTiaDBSchemeIfMissing();
                        if(mysqlLansaTiaDBSchemeExists()) {
                            setPicMySQLInstalled(2);
                        }
                        else {
                            ConsoleWriteLine("MySql (single-user) is running, but DB Scheme installation has failed!");
                            if (silent)
                                Environment.ExitCode = 19;
                            setPicMySQLInstalled(3);
                            SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "MySql (single-user) is running, but DB Scheme installation has failed!";
                        }
                    }

                    ConsoleWriteLine("Confirming MySQL is running...");
                    setPicMySQLActive(1);
                    // Delay a bit (for debugging possibly on not-immediately-active responses)
                    if(!isLauncherTask)
                        Thread.Sleep(500);
                    if (ServerMode)
                    {
                        ServiceController mysql_svc = LansaTia.MariaDB.getMySQLService();
                        // The service is looked up again; a missing or old-named one fails this
                        // confirmation.
                        if (mysql_svc == null || mysql_svc.DisplayName == "MySQLNorvofenLansaTia") {
                            ConsoleWriteLine("MySQL service was not found!");
                            if (silent)
                                Environment.ExitCode = 23;
                            SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "MySQL service was not found!";
                            setPicMySQLActive(3);
                        }
                        else if (mysql_svc.Status == ServiceControllerStatus.Running)
                        {
                            // check if a install file is present
                            if(!SystemCheck_DeleteNPInstallPHPFile()) {
                                ConsoleWriteLine("Delete LansaTia Installation File Failed! (www/install.php)");
                                if (silent)
                                    Environment.ExitCode = 22;
                                SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "Delete LansaTia Installation File Failed! (www/install.php)";
                                setPicMySQLActive(3);
                            }
                            else {
                                setPicMySQLActive(2);
                            }
                        }
                        else
                        {
                            // Start errors are ignored; Refresh then reads the status actually
                            // reached.
                            ConsoleWriteLine("String MySQL Service...");
                            try {
                                LansaTia.MariaDB.startMySQL();
                            }
                            catch { }
                            mysql_svc.Refresh();
                            if (mysql_svc.Status == ServiceControllerStatus.Running)
                            {
                                // check if a install file is present
                                if(!SystemCheck_DeleteNPInstallPHPFile()) {
                                    ConsoleWriteLine("Delete LansaTia Installation File Failed! (www/install.php)");
                                    if (silent)
                                        Environment.ExitCode = 21;
                                    SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "Delete LansaTia Installation File Failed! (www/install.php)";
                                    setPicMySQLActive(3);
                                }
                                else {
                                    setPicMySQLActive(2);
                                }
                            }
                            else
                            {
                                ConsoleWriteLine("MySql service failed to start!");
                                if (silent)
                                    Environment.ExitCode = 20;
                                SystemCheckFailed = true; SystemCheckLastErrorFoundMessage = "MySql service failed to start!";
                                setPicMySQLActive(3);
                            }
                        }
                    }
                    else
                    {
                        // Single user mode doesn't run in the background.
                        // It runs only when started by the application directly,
                        // so here we're manually starting the database ourselves,
                        // then checking its pid files below.
                        try {
                            LansaTia.MariaDB.startMySQL();
                        }
                        catch { }

                        // Running
                        bool mysql_sm_running = false;
                        // Up to four rounds check every *.pid file in the data folder for a pid
                        // belonging to a running mysqld. The break leaves only the file loop; the
                        // loop condition then ends the rounds. The 500 ms sleep follows every
                        // round, including a successful one, so a hit on the third round costs 1.5
                        // s and four misses cost 2 s. A missing data folder means not running.
                        if(Directory.Exists(InstallationPath + "mariadb-10.4.12-win32\\data"))
                        {
                            for(int i = 0; !mysql_sm_running && i < 4; ++i)
                            {
                                foreach(string s in Directory.GetFiles(InstallationPath + "mariadb-10.4.12-win32\\data", "*.pid"))
                                {
                                    int pid;
                                    if(int.TryParse(File.ReadAllText(s).Trim(), out pid)) {
                                        try
                                        {
                                            try
                                            {
                                                Process p = Process.GetProcessById(pid);
                                                if(p.ProcessName == "mysqld") {
                                                    mysql_sm_running = true;
                                                    break;
                                                }
                                            }
                                            catch (Win32Exception)
                                            {
                                                // As with httpd, the rethrown exception is absorbed
                                                // by the catch-all around it, so that pid is just
                                                // skipped.
                                                if (RequireAdminRights("--systemcheck"))
                                                    throw;
                                            }
                                            catch (ArgumentException) { }
                                        }
                                        catch (Exception) { }
                                    }
                                }
                                Thread.Sleep(500);
                            }
                        }
                        if (mysql_sm_running)
                        {
                            if (SystemCheck_DeleteNPInstallPHPFile() == false)
                            {
                                ConsoleWriteLine("Failed to delete LansaTia Installation File! (www/install.php)");
                                if (silent)
                                    Environment.ExitCode = 24;
                                SystemCheckFailed = true;
                                SystemCheckLastErrorFoundMessage = "Failed to delete LansaTia Installation File! (www/install.php)";
                                setPicMySQLActive(3);
                            }
                            else
                            {
                                setPicMySQLActive(2);
                            }
                        }
                        else
                        {
                            ConsoleWriteLine("MySQL (single-user) process was not found!");
                            if (silent)
                                Environment.ExitCode = 25;
                            SystemCheckFailed = true;
                            SystemCheckLastErrorFoundMessage = "MySQL (single-user) process was not found!";
                            setPicMySQLActive(3);
                        }
                    }
            }

            // The console line appears only in silent mode when the service is inactive, but the
            // start call below runs on every path that reaches here.
            if (silent && !LansaTia.ClientService.isNPClientServiceActive())
                ConsoleWriteLine("Starting LansaTia Client Service...");
            LansaTia.ClientService.startNPClientService();

            // Reached by every run except the migration hand-off, so any of these actions is
            // marked complete whatever the outcome.
            if(cliAction == "systemcheck" ||
                cliAction == "uninstall" ||
                cliAction == "install_server" ||
                cliAction == "update" ||
                cliAction == "install")
                    cliActionComplete = true;

            // Both one-shot flags are cleared before the result is tested, so a failed check drops
            // the pending launch instead of keeping it for the next check.
            if (launchNPInBrowserAfterNextSystemCheck || startClientAfterInstall)
            {
                startClientAfterInstall = false;
                launchNPInBrowserAfterNextSystemCheck = false;

                if (!SystemCheckFailed)
                {
                    ConsoleWriteLine("Launching LansaTia...");
                    LansaTia.Installation.launchLansaTia();
                    // The window close is requested only after a successful check has launched the
                    // app.
                    setMainWinClose();
                }
            }
            

            // In silent mode the main view is shown on both outcomes before the event fires.
            if (SystemCheckFailed)
            {
                ConsoleWriteLine("System Check Failed!");
                if (silent)
                    Environment.ExitCode = 26;
                if(silent)
                    ShowMainView();
                onSystemCheckFailed?.Invoke(this, null);
            }
            else
            {
                if(silent)
                    ShowMainView();
                ConsoleWriteLine("System Checks Passed");
                onSystemCheckPassed?.Invoke(this, null);
            }
        }



        /// <summary>
        /// Returns false only when install.php exists, the database already holds data, and the
        /// user either answers No or the deletion fails; every other case returns true. If the file
        /// exists but no database is installed, it is left in place. In silent mode the message is
        /// only printed and the file is not deleted.
        /// </summary>
        bool SystemCheck_DeleteNPInstallPHPFile()
        {
            string LansaTiaInstallFilePath = LansaTia.Installation.InstallationPath + "www\\install.php";
            if (File.Exists(LansaTiaInstallFilePath))
            {
                if (LansaTia.MariaDB.isNPDataBaseInstalled())
                {
                    // The silent text stops after this first sentence; the interactive version
                    // appends the question and what Yes and No mean.
                    string new_install_message = "Your database is not empty but your system is preparing to install a fresh copy.\r\n";
                    if (silent) {
                        ConsoleWriteLine(new_install_message);
                    }
                    else
                    {
                        new_install_message += "Stop the system from setting up a fresh database and use the imported database as it is currently?\r\n\r\n";
                        new_install_message += "Yes -- Common for installing LansaTia, but using an imported database.\r\n\r\n";
                        new_install_message += "No -- Use this option if you wanted to setup a fresh installation of LansaTia, not intending to be using any existing data.\r\n\r\n";
                        DialogResult dr = MessageBox.Show(
                            new_install_message,
                            "Installation File Found",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dr == DialogResult.No)
                        {
                            MessageBox.Show("The database setup to be used by LansaTia contains existing data.  You may need to uninstall and try installing again to start a fresh installation of LansaTia.");
                            return false;
                        }
                        else if (dr == DialogResult.Yes)
                        {
                            try {
                                File.Delete(LansaTiaInstallFilePath);
                            }
                            catch (Exception ex) { showErrorDialog(ex); return false; }
                            // The file is tested again after Delete, so a deletion that returned
                            // without removing the file still returns false.
                            if (File.Exists(LansaTiaInstallFilePath))
                                return false; // Deletion failed
                        }
                    }
                }
            }
            return true;
        }
        #endregion

        #region Uninstall...
            /// <summary>
            /// Runs Uninstall_Main. An access-denied exception in a non-elevated process relaunches
            /// elevated with --uninstall, or in silent mode sets exit code 27 and shows the main
            /// view, and returns without an error dialog. Any other exception is shown to the user
            /// and the uninstall view is marked done.
            /// </summary>
            void Uninstall()
            {
                try {
                    Uninstall_Main();
                }
                catch (Exception ex) {
                    if (IsAccessDeniedException(ex) && !LansaTia.Windows.IsAdministrator) {
                        ConsoleWriteLine("Administrator rights are required to finish removing LansaTia. Relaunching elevated...");
                        if (silent) {
                            Environment.ExitCode = 27;
                            ShowMainView();
                        } else {
                            RestartAsAdmin("--uninstall");
                        }
                        return;
                    }
                    showErrorDialog(ex);
                    setUninstallViewAsDone();
                }
            }

            /// <summary>
            /// The as-cast yields null for any type other than Win32Exception, and null compared
            /// with 5 is false, so only UnauthorizedAccessException or that native code matches.
            /// </summary>
            static bool IsAccessDeniedException(Exception e) {
                return e is UnauthorizedAccessException
                    || (e as Win32Exception)?.NativeErrorCode == 5; // ERROR_ACCESS_DENIED
            }

            /// <summary>
            /// Order: stop and remove services, test for access denied, confirm in server mode that
            /// the services are gone, remove the mariadb folder, then folders, then loose root
            /// files, then the empty root, the desktop shortcut, the Windows registration and, for
            /// Server only, firewall rules. Each failure sets its picture to 3 (plus, when silent,
            /// an exit code and the main view), marks the view done and returns, leaving later
            /// steps undone.
            /// </summary>
            void Uninstall_Main()
            {
                ConsoleWriteLine("Uninstalling LansaTia " + subinstaller.ToString() + "...");
                bool ServerMode = LansaTia.Installation.getInstallationMode() == "server";
                string InstallationPath = LansaTia.Installation.InstallationPath;
                setUninstallViewAsRunning();
                // Track whether any stop attempt hit ACCESS_DENIED (the running
                // services/processes are owned by other users or LocalSystem),
                // which is resolvable by relaunching elevated with "runas".
                LansaTia.Windows.ProcessAccessDenied = false;

                if (subinstaller == SubInstallerMode.Server)
                {
                    setPicUninstallService(1);
                    setPicUninstallClientService(1);
                    ConsoleWriteLine("Stopping Apache...");
                    LansaTia.Apache.stopApache();
                    ConsoleWriteLine("Stopping MySQL...");
                    LansaTia.MariaDB.stopMySQL();
                    ConsoleWriteLine("Uninstalling Apache...");
                    // Both the old and the current service registrations are removed, whichever
                    // one the install used.
                    LansaTia.Apache.uninstallOldApache();
                    LansaTia.Apache.uninstallApache();
                    ConsoleWriteLine("Uninstalling MySQL...");
                    LansaTia.MariaDB.uninstallOldMySQL();
                    LansaTia.MariaDB.uninstallMySQL();
                }
                ConsoleWriteLine("Stopping LansaTia Client Service...");
                LansaTia.ClientService.stopNPClientService();
                ConsoleWriteLine("Uninstalling LansaTia Client Service...");
                LansaTia.ClientService.uninstallNPClientService();

                // The running services above (Apache/MySQL/Client Service) are
                // often owned by other users or LocalSystem, so stopping them
                // fails with "Access is denied" unless this instance is elevated.
                // If we still hold access-denied evidence after the stop
                // attempts, relaunch elevated (runas) so the uninstall can
                // actually clean up, instead of proceeding blind.
                if (!LansaTia.Windows.IsAdministrator && LansaTia.Windows.ProcessAccessDenied) {
                    // Returning here leaves every file in place and does not mark the uninstall
                    // view done.
                    ConsoleWriteLine("Administrator rights are required to stop running LansaTia components.");
                    if (silent) {
                        Environment.ExitCode = 27;
                        ShowMainView();
                    } else {
                        RestartAsAdmin("--uninstall");
                    }
                    return;
                }
                // Client and ClientService kinds have no web server or database to remove, so
                // those pictures go straight to 2.
                if(subinstaller == SubInstallerMode.Client || subinstaller == SubInstallerMode.ClientService)
                {
                    setPicUninstallService(2);
                    setPicUninstallClientService(2);
                    setPicUninstallDB(2);
                }
                else
                {
                    if(ServerMode)
                    {
                        // In server mode, a service that is still registered stops the run before
                        // any file is touched.
                        if(LansaTia.Apache.getApacheService() != null || LansaTia.MariaDB.getMySQLService() != null)
                        {
                            ConsoleWriteLine("Failed to stop Apache or MySQL service!");
                            if (silent)
                                Environment.ExitCode = 27;
                            if(silent)
                                ShowMainView();
                            setPicUninstallService(3);
                            setPicUninstallClientService(3);
                            setUninstallViewAsDone();
                            return;
                        }
                    }
                    setPicUninstallService(2);
                    setPicUninstallClientService(2);
                    ConsoleWriteLine("Removing MySQL Installation Files...");
                    setPicUninstallDB(1);
                    // Success is judged by the folder being gone afterwards, not by the delete
                    // call returning.
                    if (Directory.Exists(InstallationPath + "mariadb-10.4.12-win32"))
                        DirectoryDeleteRetry(InstallationPath + "mariadb-10.4.12-win32", true);
                    if (Directory.Exists(InstallationPath + "mariadb-10.4.12-win32"))
                    {
                        ConsoleWriteLine("Failed to remove MySQL installation!");
                        if (silent)
                            Environment.ExitCode = 28;
                        if(silent)
                            ShowMainView();
                        setPicUninstallDB(3);
                        setUninstallViewAsDone();
                        return;
                    }
                    setPicUninstallDB(2);
                }
                ConsoleWriteLine("Gathing Installation Files To Remove...");
                setPicUninstallFS(1);
                setPicUninstallClientFS(1);
                List<string> paths = new List<string>();
                // Client kinds remove only clientservice, client and cache, each followed by its
                // direct subfolders; other kinds take every top-level folder of the install path,
                // and root files are handled separately below.
                if(subinstaller == SubInstallerMode.Client || subinstaller == SubInstallerMode.ClientService)
                {
                    if (Directory.Exists(InstallationPath + "clientservice"))
                    {
                        paths.Add(InstallationPath + "clientservice");
                        paths.AddRange(Directory.GetDirectories(InstallationPath + "clientservice"));
                    }
                    if (Directory.Exists(InstallationPath + "client"))
                    {
                        paths.Add(InstallationPath + "client");
                        paths.AddRange(Directory.GetDirectories(InstallationPath + "client"));
                    }
                    if (Directory.Exists(InstallationPath + "cache"))
                    {
                        paths.Add(InstallationPath + "cache");
                        paths.AddRange(Directory.GetDirectories(InstallationPath + "cache"));
                    }
                }
                else
                    paths.AddRange(Directory.GetDirectories(InstallationPath));
                // The first path still present after its delete stops the uninstall with exit code
                // 29; pictures move to 2 after each removed path.
                foreach (string path in paths)
                {
                    ConsoleWriteLine("Removing: " + path);
                    DirectoryDeleteRetry(path, true);
                    if (Directory.Exists(path))
                    {
                        ConsoleWriteLine("Failed to remove path: " + path);
                        if (silent)
                            Environment.ExitCode = 29;
                        if(silent)
                            ShowMainView();
                        setPicUninstallFS(3);
                        setPicUninstallClientFS(3);
                        setUninstallViewAsDone();
                        return;
                    }
                    else
                    {
                        setPicUninstallFS(2);
                        setPicUninstallClientFS(2);
                    }
                }
                if (subinstaller == SubInstallerMode.Server)
                {
                    ConsoleWriteLine("Removing: " + InstallationPath);
                    // The running executable is skipped because Windows will not delete the image
                    // of a running process; the test is an exact match on the full path.
                    string LansaTiaUninstallExePath = Process.GetCurrentProcess().MainModule.FileName;
                    foreach (string file in Directory.GetFiles(InstallationPath))
                    {
                        if (file != LansaTiaUninstallExePath)
                        {
                            File.Delete(file);
                            if (File.Exists(file))
                            {
                                ConsoleWriteLine("Failed to remove file: " + file);
                                if (silent)
                                    Environment.ExitCode = 30;
                                if (silent)
                                    ShowMainView();
                                setPicUninstallFS(3);
                                setPicUninstallClientFS(3);
                                setUninstallViewAsDone();
                                return;
                            }
                        }
                    }
                }
                setPicUninstallFS(2);
                setPicUninstallClientFS(2);
                // The root is deleted recursively, and only when no subfolder remains, so files
                // still in it, such as the executable, go with it.
                if (Directory.GetDirectories(InstallationPath).Length == 0)
                    DirectoryDeleteRetry(InstallationPath, true);

                // ClientService uninstalls keep the shortcut; other kinds delete LansaTia.lnk from
                // the current user's desktop folder.
                if (subinstaller != SubInstallerMode.ClientService)
                {
                    ConsoleWriteLine("Removing Desktop Icon...");
                    string desktopIconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LansaTia.lnk");
                    if (File.Exists(desktopIconPath))
                        File.Delete(desktopIconPath);
                }
                
                // Registration removal runs for every kind; firewall rules are removed only for
                // Server.
                UnregisterInstallationFromWindows();
                if (subinstaller == SubInstallerMode.Server)
                    RemoveFirewallRules();
                setUninstallViewAsDone();
            }
            
        #endregion
    }
}
