/*
 * Turns the process's command-line arguments into a configured frmMain and then sends the chosen
 * action to one of the form's views. GetCLILaunchedForm reads every argument into tri-state
 * locals. It handles help, version and the EULA gate itself on a console and returns null; on the
 * other paths it copies only the values that were given onto a new form and calls Start. Start
 * stores the action in route_action and route_setInstallMode for Route, which dispatches it to a
 * Show...View method or a worker thread. The Show methods move onto the UI thread through Invoke,
 * hide the panels with HideViews and size the form to one panel with ShowViewPanel. In silent mode
 * they skip the panel work and often end the application with a specific exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.ServiceProcess;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Windows.Forms.ComponentModel.Com2Interop;
using System.Management;

using LansaTia;
using LansaTia.JSON;

namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Reads its arguments from Environment.GetCommandLineArgs, not from the args parameter,
        /// and starts at index 1 because index 0 is the program path. It returns null when the run
        /// ends on the console, so the caller gets no form to run. Otherwise it subscribes
        /// Application_ApplicationExit, builds and configures the form, starts it and returns it.
        /// </summary>
        public static frmMain GetCLILaunchedForm(string[] args, EventHandler Application_ApplicationExit)
        {
            string[] ARGS = Environment.GetCommandLineArgs();

            string cli_clientStartArguments = null;
            string cli_action = "";
            string cli_file = null;
            // Int flags use -1 for "not given", 0 for off and 1 (or 2 for the sub-installer) for
            // on, so later steps can tell an explicit off from an absent option. Strings use null
            // or empty for "not given".
            int isSilent = -1;
            int cli_updateChecksOnly = -1;
            int cli_updateChecksNoDependCheck = -1;
            int cli_isSubInstaller = -1;
            int cli_forceAdmin = -1;
            int cli_startClientAfterInstall = -1;
            int cli_installerProgress = -1;
            int cli_isClientProc = -1;
            int cli_noDesktopShortcut = -1;
            string cli_updateRequestAppend = "";

            string setReleaseChannelOnCreate = "";
            string cli_installAsLicense = "";
            int cli_hasAcceptedEULA= -1;
            int cli_resume = -1;

            // Later arguments win, because each recognised option overwrites the same local:
            // "--silent=0 --silent=1" ends up silent. Unrecognised arguments are ignored without
            // error.
            for (var i = 1; i < ARGS.Length; i++)
            {
                string ai = ARGS[i];
                string nextArg = "";
                // Splits only at the first '=', so a value may itself contain '=': "--license=a=b"
                // gives the name "--license" and the value "a=b". An argument without '=' gets an
                // empty value.
                if (ai.IndexOf('=') >= 0)
                {
                    var es = ai.Split(new char[] { '=' }, 2);
                    ai = es[0];
                    nextArg = es[1];
                }

                // Strips one pair of matching surrounding quotes, so a value wrapped in double
                // quotes or in single quotes arrives without them. Mixed quote types are kept, and
                // a single-character value is never touched.
                if (nextArg.Length >= 2)
                {
                    if ((nextArg[0] == '"' && nextArg[nextArg.Length - 1] == '"') || (nextArg[0] == '\'' && nextArg[nextArg.Length - 1] == '\'')) {
                        nextArg = nextArg.Substring(1, nextArg.Length - 2);
                    }
                }

                // Option names are compared exactly and case-sensitively, so "--HELP" is ignored.
                if (ai == "--help" || ai == "-h" || ai == "/h" || ai == "/?" || ai == "help")
                {
                    cli_action = "help";
                }
                else if (ai == "--systemcheck" || ai == "--system-check")
                {
                    // --systemcheck also sets cli_forceAdmin, which later becomes
                    // launchNPInBrowserAfterNextSystemCheck on the form.
                    cli_forceAdmin = 1;
                    cli_action = "systemcheck";
                }
                else if (ai == "--version" || ai == "-v" || ai == "/v")
                {
                    cli_action = "version";
                }
                else if (ai == "--install" || ai == "-i" || ai == "/i")
                {
                    cli_action = "install";
                }
                else if (ai == "--update" || ai == "-u" || ai == "/u")
                {
                    cli_action = "update";
                }
                else if (ai == "--install-server")
                {
                    cli_action = "install_server";
                }
                else if (ai == "--uninstall")
                {
                    cli_action = "uninstall";
                }
                else if (ai == "--silent" || ai == "-s" || ai == "/s" || ai == "--headless")
                {
                    // A bare --silent passes an empty string to parseInputAsBool. An empty string
                    // is not in its false list, so it counts as silent (1).
                    isSilent = parseInputAsBool(nextArg)?1:0;
                }
                else if (ai == "--export")
                {
                    cli_action = "export";
                    cli_file = nextArg;
                    // Export and import default to silent only when no --silent came earlier. A
                    // later --silent=0 still wins, because that branch assigns unconditionally.
                    if (isSilent == -1)
                    {
                        isSilent = 1;
                    }
                }
                else if (ai == "--import")
                {
                    cli_action = "import";
                    cli_file = nextArg;
                    if (isSilent == -1)
                    {
                        isSilent = 1;
                    }
                }
                else if (ai == "--set-install-mode")
                {
                    // The install-mode value travels in cli_file, which Start then receives as its
                    // setInstallMode argument.
                    cli_action = "set_install_mode";
                    cli_file = nextArg;
                }
                else if (ai == "--subinstaller")
                {
                    // The number chosen here is later cast directly to SubInstallerMode, so it has
                    // to match that enum's values. Any other value leaves the flag at -1.
                    if (nextArg == "server")
                    {
                        cli_isSubInstaller = 0;
                    }
                    else if (nextArg == "client")
                    {
                        cli_isSubInstaller = 1;
                    }
                    else if (nextArg == "clientservice")
                    {
                        cli_isSubInstaller = 2;
                    }
                }
                else if (ai == "--no-dep-check")
                {
                    // This uses a narrower false list than parseInputAsBool: only 0, off, no and
                    // false turn the checks back on, and "n" or "f" still count as on. A bare
                    // --no-dep-check gives 1 and skips the checks.
                    string nextArgL = nextArg.ToLower().Trim();
                    cli_updateChecksNoDependCheck = nextArgL == "0" || nextArgL == "off" || nextArgL == "no" || nextArgL == "false" ? 0 : 1;
                }
                else if (ai == "--start-client-after-install")
                {
                    // A bare flag or any non-false value enables the start and is also stored as
                    // the client's start arguments. "--start-client-after-install=-x" stores "-x",
                    // and a bare flag stores an empty string.
                    if (parseInputAsBool(nextArg) == false)
                    {
                        cli_startClientAfterInstall = 0;
                    }
                    else
                    {
                        cli_clientStartArguments = nextArg;
                        cli_startClientAfterInstall = 1;
                    }
                }
                else if (ai == "--release-channel")
                {
                    string nextArgL = nextArg.Trim().ToLower();
                    // Any value other than beta or nightly, including an empty or misspelt one,
                    // becomes stable. Both beta and nightly become nightly.
                    if (nextArgL == "stable" || (nextArgL != "beta" && nextArgL != "nightly"))
                    {
                        setReleaseChannelOnCreate = "stable";
                    }
                    else
                    {
                        setReleaseChannelOnCreate = "nightly";
                    }
                }
                else if (ai == "--enable-installer-progress")
                {
                    if (parseInputAsBool(nextArg) == false)
                    {
                        cli_installerProgress = 0;
                    }
                    else
                    {
                        cli_installerProgress = 1;
                    }
                }
                else if (ai == "--is-client-proc")
                {
                    if (parseInputAsBool(nextArg) == false)
                    {
                        cli_isClientProc = 0;
                    }
                    else
                    {
                        cli_isClientProc = 1;
                    }
                }
                else if (ai == "--update-check" || ai == "-c" || ai == "/c")
                {
                    // An enabled update check also forces silent mode, the update action and
                    // skipped dependency checks. Order matters: a later --silent=0 or
                    // --no-dep-check=0 can still undo these settings.
                    if (parseInputAsBool(nextArg) == false)
                    {
                        cli_updateChecksOnly = 0;
                    }
                    else
                    {
                        cli_updateChecksNoDependCheck = 1;
                        cli_updateChecksOnly = 1;
                        cli_action = "update";
                        isSilent = 1;
                    }
                }
                else if (ai == "--desktop-shortcut")
                {
                    // The value is stored inverted: --desktop-shortcut=0 sets
                    // cli_noDesktopShortcut to 1, and a bare flag sets it to 0.
                    if (parseInputAsBool(nextArg) == false)
                    {
                        cli_noDesktopShortcut = 1;
                    }
                    else
                    {
                        cli_noDesktopShortcut = 0;
                    }
                }
                else if (ai == "--update-request-append")
                {
                    // One matching pair of quotes was already removed at the top of the loop, so
                    // these branches only see quotes that are still left after that. They strip
                    // one more pair, then turn doubled backslashes into single ones and escaped
                    // quotes into plain quotes.
                    if (nextArg.Length >= 2 && nextArg.Substring(0, 1) == "\"" && nextArg.Substring(nextArg.Length - 1, 1) == "\"")
                    {
                        cli_updateRequestAppend = nextArg.Substring(1, nextArg.Length - 2).Replace("\\\\", "\\").Replace("\\\"", "\"");
                    }
                    else if (nextArg.Length >= 2 && nextArg.Substring(0, 1) == "'" && nextArg.Substring(nextArg.Length - 1, 1) == "'")
                    {
                        cli_updateRequestAppend = nextArg.Substring(1, nextArg.Length - 2).Replace("\\\\", "\\").Replace("\\'", "'");
                    }
                    else
                    {
                        cli_updateRequestAppend = nextArg;
                    }
                }
                else if (ai == "--license")
                {
                    // An empty license is dropped later, because only non-empty strings are copied
                    // to the form.
                    cli_installAsLicense = nextArg;
                }
                else if (ai == "--accept-eula")
                {
                    // Only the presence of the option counts; any value after '=' is ignored. The
                    // same applies to --resume below.
                    cli_hasAcceptedEULA = 1;
                }
                else if (ai == "--resume")
                {
                    cli_resume = 1;
                }
            }

            // EULA gate: a silent run on a system with nothing installed must carry --accept-eula
            // unless it only asks for help or the version. A run with a UI passes here and meets
            // the EULA view later in ShowUpdateFileSystemView.
            if ((cli_hasAcceptedEULA <= 0) && isSilent > 0 && !LansaTia.Installation.isNpInstalled && cli_action != "help" && cli_action != "version") {
                LansaTia.Windows.StartConsole();
                Console.WriteLine("You must review and accept the EULA, and then set --accept-eula ( " + LansaTia.Core.INSTALLER_EULA_URL + " )");                
                LansaTia.Windows.ExitConsole();
                return null;
            }

            // Prints the usage text on a console and returns null without creating a form or
            // hooking the exit handler.
            if (cli_action == "help")
            {
                LansaTia.Windows.StartConsole();

                string isbeta = "";

                Console.WriteLine("\n== LansaTia" + isbeta + " Installer - Help Text ==");
                Console.WriteLine("");
                Console.WriteLine("   --help -h          Show Help Text");
                Console.WriteLine("");
                Console.WriteLine("   --version -v       Get Software Version Information");
                Console.WriteLine("");
                Console.WriteLine("   --systemcheck      Run System Checks");
                Console.WriteLine("");
                Console.WriteLine("   --update -u        Update/Install LansaTia" + isbeta + " Software");
                Console.WriteLine("");
                Console.WriteLine("   --update-check -c  Checks if a LansaTia" + isbeta + " Software Update is available");
                Console.WriteLine("                      Exit Codes of 200 and 302 mean there is an update found available.");
                Console.WriteLine("");
                Console.WriteLine("   --update-request-append={QUERY_STRING}");
                Console.WriteLine("                      Append the given string to the URL GET data when requesting an update/update-check");
                Console.WriteLine("");
                Console.WriteLine("   --no-dep-check     Skip software dependency checks");
                Console.WriteLine("");
                Console.WriteLine("   --install -i       Alias of --update.  You must review and accept the current EULA, and then set --accept-eula. ( " + LansaTia.Core.INSTALLER_EULA_URL + " ) ");
                Console.WriteLine("");
                Console.WriteLine("   --install-server   Install LansaTia in 'server' mode");
                Console.WriteLine("");                
                Console.WriteLine("   --uninstall        Uninstall LansaTia" + isbeta + " Software");
                Console.WriteLine("");
                Console.WriteLine("   --headless -s        Do not show any UI");
                Console.WriteLine("");
                Console.WriteLine("   --import={*.sql}   Import from an SQL file");
                Console.WriteLine("");
                Console.WriteLine("   --export={*.sql}   Export to an SQL file");
                Console.WriteLine("");
                Console.WriteLine("   --start-client-after-install[=start_command_args]");
                Console.WriteLine("                      Start the LansaTia Client app after installation is finished");
                Console.WriteLine("");
                Console.WriteLine("   --set-install-mode={server|single}");
                Console.WriteLine("                      Set the installation mode. Value 'server' installs http/mysql as a service.  Value 'single' installs to appdata is started as needed.");
                Console.WriteLine("");
                Console.WriteLine("   --subinstaller={server|client|clientservice}");
                Console.WriteLine("                      Set the sub-installer type. Values: 'server', 'client' or 'clientservice'");
                Console.WriteLine("");
                Console.WriteLine("   --release-channel={default|stable|beta|nightly}");
                Console.WriteLine("                      Set the release-channel to install/update from");
                Console.WriteLine("");
                Console.WriteLine("   --enable-installer-progress");
                Console.WriteLine("                      Starts a local webserver on port " + installerProgressServerPort);
                Console.WriteLine("                         http://localhost:18847/get - Returns the current progress information");
                Console.WriteLine("                         http://localhost:18847/stop - Stop the current process");
                Console.WriteLine("");
                Console.WriteLine("   --desktop-shortcut={0|1}");
                Console.WriteLine("                      Default: 1.  Set to 0 to disable creation of desktop icon after update/install ations");
                Console.WriteLine("                         http://localhost:18847/stop - Stop the current process");
                Console.WriteLine("");
                Console.WriteLine("   --license={you-lansatia-license}");
                Console.WriteLine("                      When set, the install will use this license.");
                Console.WriteLine("   --accept-eula");
                Console.WriteLine("                      Accept the End-User License Agreement ( " + LansaTia.Core.INSTALLER_EULA_URL + " )");
                Console.WriteLine("");
                Console.WriteLine("   --resume           Internal: relaunched after a reboot to finish a dependency-blocked install");

                LansaTia.Windows.ExitConsole();
                return null;
            }
            else if (cli_action == "version")
            {
                // When a user-selected PHP version is set and differs from the running one, both
                // are shown, for example "8.1 (User: 8.2)". With no user selection, only the
                // running version appears.
                string phpversion = LansaTia.Installation.getUserSelectedPHPVersion();
                string phprunning = LansaTia.Installation.getPHPVersion();
                if (phpversion != "" && phpversion != phprunning) {
                    phprunning = phprunning + " (User: " + phpversion + ")";
                }

                LansaTia.Windows.StartConsole();
                Console.WriteLine("\n== LansaTia Installer ==");
                Console.WriteLine("Version: " + VersionNumber.ToString());
                Console.WriteLine("Configuration: Server");
                Console.WriteLine("\n== Local LansaTia Server ==");
                Console.WriteLine("Version: " + LansaTia.Installation.getNPBuild());
                Console.WriteLine("Release Channel: " + LansaTia.Installation.getReleasechannel());
                Console.WriteLine("License: " + LansaTia.Installation.getNPLic());
                Console.WriteLine("Mode: " + LansaTia.Installation.getInstallationMode());
                Console.WriteLine("PHP: " + phprunning);
                Console.Write("MariaDB: " + LansaTia.MariaDB.getVersion());
                // If the trivial query does not return "1" under its column header "1", the database
                // is reported as inactive. Otherwise the report depends on whether the LansaTia
                // database exists.
                Console.WriteLine(LansaTia.MariaDB.mysqlExecSQL("SELECT '1'").Trim() != "1\r\n1" ? " (inactive)" : LansaTia.MariaDB.isNPDataBaseInstalled() ? " (active)" : " (active-pending-install)");
                // Apache counts as active whenever getApacheService returns a service object.
                Console.Write("Apache: " + LansaTia.Apache.getVersion());
                Console.WriteLine(LansaTia.Apache.getApacheService() != null ? " (active)" : " (inactive)");

                LansaTia.Windows.ExitConsole();
                return null;
            }

            // The exit handler is subscribed only on the paths that go on to create a form; help,
            // version and the EULA gate have already returned.
            Application.ApplicationExit += Application_ApplicationExit;

            // Silent runs open the console before the form exists, so the banner and the action
            // log written below have somewhere to go.
            if (isSilent >= 1)
            {
                LansaTia.Windows.StartConsole();
            }

            // Visual styles are set here, before the first form is constructed.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            frmMain mainWindow = new frmMain();
            // From here on a field is assigned only when its local shows the option was given;
            // anything left at -1, null or empty keeps the form's initial value.
            if (cli_hasAcceptedEULA >= 0)
            {
                mainWindow.userAgreedToEULA = true;
            }

            if (cli_resume >= 0)
            {
                // isResumeRun is passed on again as --resume when ShowUpdateFileSystemView
                // relaunches with admin rights.
                mainWindow.isResumeRun = cli_resume == 1;
            }
            if (cli_noDesktopShortcut >= 0)
            {
                // True means no desktop shortcut is created.
                mainWindow.noDesktopShortcutInstall = cli_noDesktopShortcut != 0;
            }
            if (cli_updateChecksOnly >= 0)
            {
                mainWindow.updateCheckOnly = cli_updateChecksOnly != 0;
            }
            if (isSilent >= 0)
            {
                mainWindow.silent = isSilent != 0;
            }
            if (cli_isSubInstaller >= 0)
            {
                // Casts the parsed 0, 1 or 2 straight to the enum.
                mainWindow.subinstaller = (SubInstallerMode)cli_isSubInstaller;
            }
            if (cli_forceAdmin >= 0)
            {
                // Only --systemcheck sets this local, so the flag becomes true only for
                // system-check runs.
                mainWindow.launchNPInBrowserAfterNextSystemCheck = cli_forceAdmin == 1;
            }
            if (cli_startClientAfterInstall >= 0)
            {
                mainWindow.startClientAfterInstall = cli_startClientAfterInstall >= 1 ? true : false;
            }
            if (cli_clientStartArguments != null)
            {
                mainWindow.clientStartArguments = cli_clientStartArguments;
            }
            if (cli_updateChecksNoDependCheck >= 0)
            {
                // When nodepcheck is true, Start skips the dependency-check thread.
                mainWindow.nodepcheck = cli_updateChecksNoDependCheck == 1;
            }
            if (cli_installerProgress >= 0)
            {
                mainWindow.enableInstallerProgress = cli_installerProgress == 1;
            }
            if (cli_isClientProc >= 0)
            {
                mainWindow.isRunningAsClientAppSubProcess = cli_isClientProc == 1;
            }
            if (setReleaseChannelOnCreate != "")
            {
                // At this point the value is either "stable" or "nightly"; OnLoad stores it.
                mainWindow.setReleaseChannelOnCreate = setReleaseChannelOnCreate;
            }
            if (cli_updateRequestAppend != "")
            {
                // This raw query fragment is appended to the PHP-options request URL in
                // ShowSettingsView.
                mainWindow.appendUpdateRequestURL = cli_updateRequestAppend;
            }
            if (cli_installAsLicense != "")
            {
                mainWindow.installAsLicense = cli_installAsLicense;
            }

            // A silent form is kept out of the taskbar, hidden and minimised before Start runs. It
            // prints a banner that names the sub-installer mode and the installer version.
            if (mainWindow.silent)
            {
                mainWindow.ShowInTaskbar = false;
                mainWindow.Visible = false;
                mainWindow.WindowState = FormWindowState.Minimized;

                SubInstallerMode m = mainWindow.subinstaller;
                Console.WriteLine("\n== LansaTia " + m.ToString() + " Installer ==");
                Console.WriteLine("Installer Version: " + VersionNumber.ToString());
            }

            // cli_file doubles as the action's parameter: a file path for export and import, the
            // mode for set_install_mode, and empty or null otherwise.
            mainWindow.Start(cli_action, cli_file);
            return mainWindow;
        }

        /// <summary>
        /// Ignores case and surrounding whitespace. Only false, 0, n, no and f (for example " NO ")
        /// give false; everything else, including an empty string, gives true. Callers in this
        /// method always pass a non-null value, because nextArg starts as an empty string.
        /// </summary>
        private static bool parseInputAsBool(string value)
        {
            value = value.ToLower().Trim();
            if (value == "false" || value == "0" || value == "n" || value == "no" || value == "f")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starting with an empty action makes Route fall through to its default branch, the main
        /// view.
        /// </summary>
        public void Start()
        {
            Start("", "");
        }
        /// <summary>
        /// Records the action for Route and for the completion check in ShowMainView. Resetting
        /// cliActionComplete means a silent run that reaches the main view before the action marks
        /// itself complete exits with code 9.
        /// </summary>
        public void Start(string action, string setInstallMode)
        {
            cliActionComplete = false;
            cliAction = action;
            isStarted = true;
            if (silent) {
                Console.WriteLine("Action: " + action);
            }
            if (silent)
            {
                Visible = false;
            }

            route_action = action;
            route_setInstallMode = setInstallMode;
            try
            {
                // The dependency check runs on its own named thread. When it is skipped
                // (nodepcheck or a launcher task), afterSoftwareDepsCheckComplete is called
                // directly on this thread with true.
                if (nodepcheck == false && isLauncherTask == false) {
                    Thread thrGlobalEnvCheck = new Thread(new ThreadStart(CheckDependencies));
                    thrGlobalEnvCheck.Name = "CheckForSoftwareDepsThreads";
                    thrGlobalEnvCheck.Start();
                } else {
                    afterSoftwareDepsCheckComplete(true);
                }
            }
            catch (Exception error)
            {
                // A failure while starting shows the error and closes the form; in silent mode it
                // also sets exit code 4 and ends the application.
                showErrorDialog(error);
                Close();
                if (silent)
                {
                    Environment.ExitCode = 4;
                }
                if (silent)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Dispatches the action that Start stored; unknown or empty actions show the main view.
        /// </summary>
        public void Route()
        {
            switch (route_action)
            {
                case "export":
                    // The export thread receives the file path that arrived through
                    // route_setInstallMode; import below works the same way.
                    bool silentBeforeExport = silent;
                    silent = true;
                    Thread thrSaveExport = new Thread(new ParameterizedThreadStart(SaveExport));
                    thrSaveExport.Start(route_setInstallMode);
                    silent = silentBeforeExport;
                    break;
                case "import":
                    bool silentBeforeImport = silent;
                    silent = true;
                    Thread thrImport = new Thread(new ParameterizedThreadStart(ImportFromSQL));
                    thrImport.Start(route_setInstallMode);
                    silent = silentBeforeImport;
                    break;
                case "update":
                    ShowUpdateFileSystemView(false);
                    break;
                case "install":
                    ShowUpdateFileSystemView(false);
                    break;
                case "install_server":
                    // install_server differs from install only by presetting
                    // userSelectedInstallationMode to server before the update view opens.
                    userSelectedInstallationMode = "server";
                    ShowUpdateFileSystemView(false);
                    break;
                case "systemcheck":
                    ShowSystemCheckView();
                    break; 
                case "uninstall":
                    ShowUninstallView();
                    break;
                case "set_install_mode":
                    // RequireAdminRights receives the argument string to relaunch with. The mode
                    // change starts here only when it returns true, on a worker thread that gets
                    // the mode as its parameter.
                    if (RequireAdminRights("--set-install-mode=" + route_setInstallMode)) {
                        ShowChangingInstallationMode();
                        Thread thrChangeInstallMode = new Thread(new ParameterizedThreadStart(ChangeInstallationMode));
                        thrChangeInstallMode.Start(route_setInstallMode);
                    }
                    break;
                default:
                    ShowMainView();
                    break;
            }
        }

        /// <summary>
        /// Stores a release channel given on the command line before the form is shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {                   
                // Try to store the user selected release channel, if provided through the startup parameters.
                if (string.IsNullOrEmpty(setReleaseChannelOnCreate) == false)
                {
                    // "beta" is stored as "nightly", the same mapping the argument parser applies.
                    if(setReleaseChannelOnCreate == "beta")
                    {
                        setReleaseChannelOnCreate = "nightly";
                    }
                    try
                    {
                        // An UnauthorizedAccessException when writing the channel is swallowed, so
                        // a run without the needed rights still loads. Other errors reach the
                        // outer catch, which sets exit code 3 for silent runs.
                        Installation.setReleasechannel(setReleaseChannelOnCreate);
                    }
                    catch(UnauthorizedAccessException) { }
                }
            }
            catch (Exception error)
            {
                showErrorDialog(error);
                Close();
                if (silent)
                {
                    Environment.ExitCode = 3;
                }
                if (silent)
                {
                    Application.Exit();
                }
            }

            // A client sub-installer with a UI always starts the client after installing, whatever
            // the command line said.
            if (subinstaller == SubInstallerMode.Client && !silent)
            {
                startClientAfterInstall = true;
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when called from a worker. It clears
        /// migrationIsActive every time, even in silent mode, before the silent early return that
        /// leaves the panels alone. Each listed panel is hidden so that only the one ShowViewPanel
        /// shows next is visible, and drag-and-drop stays off until ShowMainView turns it on again.
        /// </summary>
        private void HideViews()
        {
            if(InvokeRequired)
            {
                Invoke(new Action(HideViews));
                return;
            }
            migrationIsActive = false;
            if (Visible && silent)
            {
                Visible = false;
            }

            if (silent == true)
            {
                return;
            }
            
            panelMain.Hide();
            panelUpdate.Hide();
            panelSystemCheck.Hide();
            panelExport.Hide();
            panelImport.Hide();
            panelMigrate.Hide();
            panelUninstall.Hide();
            panelUninstallClient.Hide();
            panelPreReq.Hide();
            panelSettings.Hide();
            panelAdminPromptInfo.Hide();
            panelChangingInstallationMode.Hide();
            panelVCInstall.Hide();
            panelMainClientService.Hide();
            panelMainClient.Hide();
            panelEnterLicense.Hide();
            panelEULA.Hide();

            AllowDrop = false;
        }

        /// <summary>
        /// Marshals to the UI thread, then makes the form the panel's size plus 4 wide and 26 tall
        /// and moves the panel to the top-left corner. For example, a 600x400 panel gives a 604x426
        /// form.
        /// </summary>
        private void ShowViewPanel(Panel p)
        {            
            if(InvokeRequired)
            {
                Invoke(new Action<Panel>(ShowViewPanel), new object[] { p });
                return;
            }

            if (Visible && silent)
            {
                Visible = false;
            }

            if (silent == true)
            {
                return;
            }
            
            p.Show();
            Size = new Size(p.Size.Width + 4, p.Size.Height + 26);
            p.Location = new Point();
        }

        /// <summary>
        /// Builds the loading overlay once; later calls return as soon as panelMainLoading exists.
        /// The overlay spans the full width of panelMain and reaches from the top of btnUpdate to
        /// the bottom of btnUninstall, so it covers those buttons.
        /// </summary>
        private void CreateMainLoadingOverlay()
        {
            try
            {
                if (panelMainLoading != null)
                {
                    return;
                }

                panelMainLoading = new Panel();
                panelMainLoading.BackColor = Color.FromArgb(224, 224, 224);
                panelMainLoading.Location = new Point(0, btnUpdate.Location.Y);
                panelMainLoading.Size = new Size(panelMain.Width, btnUninstall.Location.Y + btnUninstall.Height - btnUpdate.Location.Y);

                PictureBox loadingIcon = new PictureBox();
                loadingIcon.Image = Properties.Resources.loading;
                loadingIcon.SizeMode = PictureBoxSizeMode.CenterImage;
                loadingIcon.Size = new Size(48, 48);

                Label loadingLabel = new Label();
                loadingLabel.AutoSize = true;
                loadingLabel.BackColor = panelMainLoading.BackColor;
                loadingLabel.Font = new Font("Microsoft Sans Serif", 14.0F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                loadingLabel.Text = "Loading...";

                panelMainLoading.Controls.Add(loadingIcon);
                panelMainLoading.Controls.Add(loadingLabel);

                // Icon and label are centred as one block of height 48 + 10 + label height. A
                // 200-high overlay with a 22-high label gives loadingY = (200 - 80) / 2 = 60,
                // which puts the icon at 60 and the label at 118.
                int loadingHeight = loadingIcon.Height + 10 + loadingLabel.PreferredHeight;
                int loadingY = (panelMainLoading.Height - loadingHeight) / 2;
                loadingIcon.Location = new Point((panelMainLoading.Width - loadingIcon.Width) / 2, loadingY);
                loadingLabel.Location = new Point((panelMainLoading.Width - loadingLabel.PreferredWidth) / 2, loadingY + loadingIcon.Height + 10);

                panelMain.Controls.Add(panelMainLoading);
                panelMainLoading.BringToFront();
            }
            catch (Exception)
            {
                // Any failure leaves panelMainLoading null. setMainLoadingOverlayVisible treats
                // that as "no overlay", and the next call here tries to build it again.
                panelMainLoading = null;
            }
        }

        /// <summary>
        /// Silent mode returns before any Invoke, so a worker never waits on the UI thread for this
        /// call. When the overlay is shown it is brought to the front again, above controls added
        /// after it.
        /// </summary>
        private void setMainLoadingOverlayVisible(bool visible)
        {
            if (silent)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<bool>(setMainLoadingOverlayVisible), new object[] { visible });
                return;
            }

            if (panelMainLoading == null)
            {
                return;
            }

            panelMainLoading.Visible = visible;
            if (visible)
            {
                panelMainLoading.BringToFront();
            }
        }

        /// <summary>
        /// Reaching the main view ends a silent command-line action: the form closes and the
        /// application is told to exit. If the action never set cliActionComplete, a message is
        /// printed and the exit code is 9. The code after Application.Exit still runs and prepares
        /// the view.
        /// </summary>
        private void ShowMainView()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ShowMainView));
                return;
            }

            if (silent && isStarted && cliAction.Length > 0)
            {
                Close();
                if (!cliActionComplete)
                {
                    Console.WriteLine("Action '" + cliAction + "' failed to complete!");
                    Environment.ExitCode = 9;
                }

                Application.Exit();
            }

            // Client and client-service sub-installers have their own main views.
            if (subinstaller == SubInstallerMode.Client)
            {
                ShowMainClient();
                return;
            }
            if (subinstaller == SubInstallerMode.ClientService)
            {
                ShowMainClientService();
                return;
            }

            btnUpdate.Text = Installation.isNpInstalled == false ? "    Install LansaTia" : "    Update LansaTia";

            // Export and import are enabled only when the file from getMySQLDumpPath or
            // getMySQLEXEPath exists. If resolving the path fails, the button stays disabled.
            try
            {
                btnExport.Enabled = false;
                if (System.IO.File.Exists(MariaDB.getMySQLDumpPath()))
                {
                    btnExport.Enabled = true;
                }
            }
            catch (Exception) { }

            try
            {
                btnImport.Enabled = false;
                if (System.IO.File.Exists(MariaDB.getMySQLEXEPath()))
                {
                    btnImport.Enabled = true;
                }
            }
            catch (Exception) { }

            // With no recorded installation, uninstall is still offered when either of two named
            // services exists or getApacheService finds a service. It is also offered when listing
            // the services throws.
            if (LansaTia.Installation.isNpInstalled)
            {
                btnUninstall.Enabled = true;
            }
            else
            {
                try
                {
                    btnUninstall.Enabled = false;
                    ServiceController[] scServices;
                    scServices = ServiceController.GetServices();
                    foreach (ServiceController scTemp in scServices)
                    {
                        if (scTemp.ServiceName == "ApacheNorvofenLansaTia" || scTemp.ServiceName == "LansaTiaHTTPD")
                        {
                            btnUninstall.Enabled = true;
                            break;
                        }
                    }
                    if (btnUninstall.Enabled == false) { 
                        if (Apache.getApacheService() != null)
                        {
                            btnUninstall.Enabled = true;
                        }
                    }
                }
                catch (Exception) { btnUninstall.Enabled = true; }
            }

            HideViews();
            ShowViewPanel(panelMain);

            AllowDrop = true;
        }

        /// <summary>
        /// Shows the prerequisite panel. Silent runs print that VC++ is required and exit with code
        /// 6.
        /// </summary>
        private void ShowPreReqView()
        {
            HideViews();
            ShowViewPanel(panelPreReq);

            
            // Exit.
            if (silent)
            {
                Console.WriteLine("Cannot install without VC++!");
                Environment.ExitCode = 6;
                Application.Exit();
            }
            
        }

        private void ShowSystemCheckView()
        {
            if(InvokeRequired)
            {
                Invoke(new Action(ShowSystemCheckView));
                return;
            }
            // Client and client-service installs skip the system check. They only verify that the
            // client service is running, failing a silent run with exit code 1 and showing an
            // error box otherwise, and then go to the main view.
            if (subinstaller == SubInstallerMode.Client || subinstaller == SubInstallerMode.ClientService)
            {
                
                if (!LansaTia.ClientService.isNPClientServiceActive())
                {
                    string txt = "Installation did not complete successfully!";
                    if (silent)
                    {
                        Console.WriteLine(txt + " Failed to start client service.");
                        Close();
                        Environment.ExitCode = 1;
                        Application.Exit();
                        return;
                    }
                    else
                    {
                        _ = MessageBox.Show(txt, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }                    
                }
                ShowMainView();
                return;
            }

            if (silent)
            {
                Console.WriteLine("Starting System Checks...");
            }

            // The kill flag is cleared, and the five status icons and the "not installed" label
            // are reset before the check thread starts, so results from an earlier run are not
            // shown.
            killSystemCheckThread = false;
            HideViews();
            ShowViewPanel(panelSystemCheck);
            setPicHTTPActive(0);
            setPicHTTPInstalled(0);
            setPicMySQLActive(0);
            setPicMySQLInstalled(0);
            setPicFileSystemAccess(0);
            lblCheckChecksNotInstalled.Visible = false;
            Thread thrSystemCheck = new Thread(new ThreadStart(SystemCheck));
            thrSystemCheck.Name = "CheckSytemThread";
            thrSystemCheck.Start();
        }

        private void ShowUpdateFileSystemView(bool deleteInstallPHPAfterNextUpdate)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(ShowUpdateFileSystemView), new object[] { deleteInstallPHPAfterNextUpdate });
                return;
            }

            // Server-mode updates need admin rights. The relaunch arguments carry the EULA
            // acceptance and the resume flag, so the elevated run does not ask for them again.
            if (Installation.getInstallationMode() == "server" && !Windows.IsAdministrator)
            {
                string cliArgs = "--update";                
                if (userAgreedToEULA) {
                    cliArgs += " --accept-eula";
                }
                if (isResumeRun) {
                    cliArgs += " --resume";
                }
                RequireAdminRights(cliArgs);
                return;
            }

            // A first install without EULA acceptance shows the EULA view instead; systems that
            // are already installed skip it.
            if (!userAgreedToEULA && !Installation.isNpInstalled)
            {
                ShowEULA();
                return;
            }

            btnUpdateClose.Hide();
            btnCancelUpdate.Show();

            HideViews();
            ShowViewPanel(panelUpdate);

            if (Visible && silent)
            {
                Visible = false;
            }

            // Only one update thread runs at a time, and a repeated call while it is alive just
            // shows the panel again. The delete flag is stored on the form for the thread before
            // it starts, and the thread receives true as its argument.
            if (thrUpdate == null || !thrUpdate.IsAlive)
            {
                this.deleteInstallPHPAfterNextUpdate = deleteInstallPHPAfterNextUpdate;

                killUpdateThread = false;
                thrUpdate = new Thread(new ParameterizedThreadStart(UpdateFileSystem));
                thrUpdate.Start(true);
            }
        }

        /// <summary>
        /// Resets the kill flag and swaps the close button for a cancel button while an export
        /// runs.
        /// </summary>
        private void ShowExportView()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ShowExportView));
                return;
            }

            killExportThread = false;

            btnExportClose.Hide();
            btnExportCancel.Show();

            HideViews();
            ShowViewPanel(panelExport);
        }

        /// <summary>
        /// Resets the import kill flag, shows the import panel and swaps the close button for a
        /// cancel button.
        /// </summary>
        private void ShowImportView()
        {
            killImportThread = false;

            HideViews();
            ShowViewPanel(panelImport);

            btnImportClose.Hide();
            btnImportCancel.Show();
        }

        private void ShowMigrateMYSQLView()
        {
            migrationIsActive = true;
             
            killMigrateThread = false;

            HideViews();
            ShowViewPanel(panelMigrate);

            btnMigrateClose.Hide();
            btnMigrateCancel.Show();

            // Silent runs write the migration backup to a fixed relative file name. With a UI the
            // user has to pick a location, and cancelling or leaving the name empty returns to the
            // main view without migrating.
            string savePath = "";
            if(silent) {
                savePath = "lansatia_migrate_tmp.sql";
            } else {
                MessageBox.Show("A Database Migration Is Required. You must select a backup file location.", "Notice", MessageBoxButtons.OK);

                SaveFileDialog saveFileDialog1 = new SaveFileDialog();                
                saveFileDialog1.Title = "Save Migration Backup As...";
                saveFileDialog1.Filter = "MySQL Database Backup|*.sql";

                if (saveFileDialog1.ShowDialog() != DialogResult.OK || saveFileDialog1.FileName == "")
                {
                    ShowMainView();
                    return;
                }
                savePath = saveFileDialog1.FileName;
            }


            // The chosen backup path is passed to the migration thread as its parameter.
            Thread thrMigrateMYSQL = new Thread(new ParameterizedThreadStart(MigrateMySQLInstallation));
            thrMigrateMYSQL.Start(savePath);
        }

        /// <summary>
        /// Non-server sub-installers use the client uninstall panel.
        /// </summary>
        private void ShowUninstallView()
        {
            if(InvokeRequired)
            {
                Invoke(new Action(ShowUninstallView));
                return;
            }

            HideViews();
            if (subinstaller != SubInstallerMode.Server)
            {
                ShowViewPanel(panelUninstallClient);
            }
            else
            {
                ShowViewPanel(panelUninstall);
            }
            setUninstallViewAsReady();
            // In silent mode the uninstall starts at once by calling the start button's handler
            // with nulls, but only if the uninstall button for the current mode is enabled.
            // Otherwise the run reports that nothing is installed and exits with code 0.
            if (silent)
            {
                if ((btnUninstall.Enabled && subinstaller == SubInstallerMode.Server) || (btnUninstallClient.Enabled && subinstaller != SubInstallerMode.Server))
                {
                    BtnUninstallStart_Click(null, null);
                }
                else
                {
                    Console.WriteLine("LansaTia " + subinstaller + " Not Installed.");
                    Close();
                    if (silent)
                    {
                        Environment.ExitCode = 0;
                    }
                    if (silent)
                    {
                        Application.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Silent runs skip the settings view and call the callback at once. With a UI the callback
        /// is kept in saveSettingsCallBack for the save step.
        /// </summary>
        private void ShowSettingsView(Action callback)
        {
            if (silent) {
                callback();
                return;
            }

            // Load the current release channel.
            string current_release_channel = LansaTia.Installation.getReleasechannel();
            // Stored channel names are shown under display names: stable as Stable and nightly as
            // Beta. Any other value is selected exactly as stored.
            if (current_release_channel == "stable")
            {
                current_release_channel = "Stable";
            }
            else if (current_release_channel == "nightly")
            {
                current_release_channel = "Beta";
            }
            cbReleaseChannel.SelectedItem = current_release_channel;


            if (LansaTia.Installation.getInstallationMode() == "single") {
                rbInstallModeSingle.Checked = true;
                rbInstallModeServer.Checked = false;
            } else {
                rbInstallModeSingle.Checked = false;
                rbInstallModeServer.Checked = true;
            }

            // Selects the saved PHP version in cbPHPVersion. It runs after the remote options are
            // loaded, or right away when they already exist.
            Action afterRemoteSettingsLoaded = new Action(() =>
            {
                // load the current php version.
                string loadPHPVersion = LansaTia.Installation.getUserSelectedPHPVersion();
                // An empty saved PHP version is looked up as "default".
                if (loadPHPVersion == "")
                {
                    loadPHPVersion = "default";
                }
                object selectedOption = null;
                // Items are matched on their phpverion field; entries of other types are skipped.
                foreach (object item in cbPHPVersion.Items)
                {
                    if ((item is PHPVersionComboBoxSelectItem) && ((PHPVersionComboBoxSelectItem)item).phpverion == loadPHPVersion)
                    {
                        selectedOption = item;
                        break;
                    }
                }
                if (selectedOption != null)
                {
                    cbPHPVersion.SelectedItem = selectedOption;
                }
                else {
                    // the saved option is not in the remote list.
                    // add it as a one-off entry so it can be selected.
                    var customPHP = new PHPVersionComboBoxSelectItem(loadPHPVersion);
                    cbPHPVersion.Items.Add(customPHP);
                    cbPHPVersion.SelectedItem = customPHP;
                }
            });
            saveSettingsCallBack = callback;
            // A non-null callback switches the view into install-mode selection. It also starts
            // the EULA download when the EULA is neither loaded nor loading.
            bool installModelSet = callback != null;
            setSettingsViewInstallMode(installModelSet);
            if (installModelSet && !isEULALoaded && !isLoadEULARunning) {
                StartEULADownload();
            }

            // The remote PHP options are fetched at most once per form. The flag is set before the
            // thread starts, so a failed fetch is not retried, and later openings use whatever
            // list exists.
            if (!isRemoteSettingsLoaded)
            {
                setRemoteSettingsLoadingState(true);
                isRemoteSettingsLoaded = true;
                Thread thrLoadSettings = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        // The request describes the local setup: license, OS version, build,
                        // channel, PHP version (the user's choice, else the running one),
                        // installer version and sub-installer mode.
                        string strUrl = Core.API_URL + "?cmd=GetPHPVersionOptions&nplic=" + Uri.EscapeUriString(getNPLic());
                        strUrl += "&os=" + Uri.EscapeUriString(Environment.OSVersion.Version.ToString());
                        strUrl += "&npbuild=" + Uri.EscapeUriString(LansaTia.Installation.getNPBuild());
                        strUrl += "&channel=" + Uri.EscapeUriString(LansaTia.Installation.getReleasechannel());
                        string selectedPHPVersion = LansaTia.Installation.getUserSelectedPHPVersion();
                        if (selectedPHPVersion != "")
                        {
                            strUrl += "&phpversion=" + Uri.EscapeUriString(selectedPHPVersion);
                        }
                        else
                        {
                            strUrl += "&phpversion=" + Uri.EscapeUriString(LansaTia.Installation.getPHPVersion());
                        }
                        strUrl += "&caller=windowsinstaller-" + VersionNumber.ToString();
                        strUrl += "&subinstaller=" + subinstaller.ToString().ToLower();

                        if (appendUpdateRequestURL != null && appendUpdateRequestURL != "")
                        {
                            // A leading & or ? on the appended fragment is dropped so it joins
                            // with a single &. For example, "?a=1" is appended as "&a=1".
                            strUrl += "&" + (appendUpdateRequestURL.Substring(0,1) == "&" || appendUpdateRequestURL.Substring(0, 1) == "?" ? appendUpdateRequestURL.Substring(1) : appendUpdateRequestURL);
                        }

                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
                        request.Timeout = (int)(2 * 1000 * 60) * 4; // 8 minutes
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                        // A non-OK status still runs afterRemoteSettingsLoaded, so the saved PHP
                        // version is selected in whatever list exists.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            response.Close();
                            setRemoteSettingsLoadingState(false);
                            Invoke(afterRemoteSettingsLoaded);
                            return;
                        }

                        string strResult = "";
                        using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            strResult = streamReader.ReadToEnd();
                        }

                        // The response must be a JSON object with string values. Each key and its
                        // value become one PHPVersionComboBoxSelectItem, in key order.
                        JsonObject jsonResult = (JsonObject)JSON.Parse(strResult);
                        List<PHPVersionComboBoxSelectItem> result = new List<PHPVersionComboBoxSelectItem>();
                        foreach (string key in jsonResult.Keys) {
                            result.Add(new PHPVersionComboBoxSelectItem(key, (string)jsonResult[key]));
                        }
                        setRemoteSettingsOptions(result);
                        setRemoteSettingsLoadingState(false);
                        // afterRemoteSettingsLoaded reads and changes cbPHPVersion, so the worker
                        // runs it on the UI thread through Invoke.
                        Invoke(afterRemoteSettingsLoaded);
                    }
                    catch (Exception)
                    {
                        // Offline, a timeout, an error status or an answer that is not a list of
                        // versions: the loading state is cleared as for a status that is not OK.
                        setRemoteSettingsLoadingState(false);
                        Invoke(afterRemoteSettingsLoaded);
                    }
                }));
                thrLoadSettings.Start();
            }
            else
            {
                // On later openings the list is already loaded, so the selection runs directly on
                // this thread.
                setRemoteSettingsLoadingState(false);
                afterRemoteSettingsLoaded();
            }
            // The panel is shown at once, while the PHP options may still be loading in the
            // background.
            HideViews();
            ShowViewPanel(panelSettings);
        }

        private void ShowAdminRightsPrompt()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ShowAdminRightsPrompt));
                return;
            }

            // Silent runs cannot answer the prompt, so they report it and exit with code 8.
            // HideViews and ShowViewPanel still run afterwards but return early in silent mode.
            if (silent)
            {
                Console.WriteLine("Administrator Rights Are Required!");
                Close();
                Environment.ExitCode = 8;
                Application.Exit();
            }
            HideViews();
            ShowViewPanel(panelAdminPromptInfo);
        }

        /// <summary>
        /// Route calls this before starting the mode-change thread, so the panel is up with a
        /// placeholder status first.
        /// </summary>
        private void ShowChangingInstallationMode()
        {
            HideViews();
            setLblChangingInstallationModeText("Preparing...");
            ShowViewPanel(panelChangingInstallationMode);
        }
    }
}
