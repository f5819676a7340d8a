/*
 * Holds the main installer window's shared state and the work that moves an existing installation
 * between the server layout under Program Files and the single-user layout under the roaming
 * AppData folder. The move backs up the database through the export view, stops services, copies
 * the tree, rewrites configuration text that embeds the old path, deletes the old tree, reinstalls
 * services and then hands off to the file-system update view. Worker threads coordinate with the
 * window through public kill flags and Invoke calls that marshal dialog and panel changes onto the
 * UI thread. The remaining methods check a version endpoint for a newer installer and wrap
 * dependency checking. In each wrapper, any exception is shown in an error dialog and the window
 * returns to a stable view.
 */
namespace PelraNix
{
    using Microsoft.Win32;
    using System;
	using System.IO;
	using System.Management;
	using System.Net;
	using System.Net.Security;
	using System.Windows.Forms;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.ComponentModel;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography;
	using System.Linq;
	using IOPath = System.IO.Path;

    public partial class frmMain : Form
    {
    	/// <summary>
    	/// Background thread for the install license check; the two public flags beside it let
    	/// other code see whether the check is running or has been told to stop.
    	/// </summary>
    	private Thread thrInstallLicenseCheck;
    	public bool isInstallLicenseCheckRunning = false;
    	public bool isInstallLicenseCheckKilled = false;
    	public bool isRunningAsClientAppSubProcess = false;

		/// <summary>
		/// Local HTTP listener and its thread for installer progress; the listener stays null until
		/// it is created.
		/// </summary>
		private System.Net.HttpListener installerProgressListener = null;
		private Thread thrProgListen;
		private bool killUpdateThreadRequested = false;

		/// <summary>
		/// Marked volatile because it is read and written across threads without a lock.
		/// </summary>
		private volatile bool isInstallUpdateMethodActive = false;
		/// <summary>
		/// Progress step indices for the update sequence, numbered 0 through 26 in the order the
		/// steps are listed; the two database steps further down continue at 27 and 28.
		/// </summary>
		private int installProgressStep_Init = 0;
		private int installProgressStep_CloneInstaller = 1;
		private int installProgressStep_FixDBLastFileName = 2;
		private int installProgressStep_CheckForUpdateMessages = 3;
		private int installProgressStep_FilesystemChecksum = 4;
		private int installProgressStep_ProcessChecksumFilenames = 5;
		private int installProgressStep_FilesystemChecksumWriteCache = 6;
		private int installProgressStep_BuildTempFileForUpdateRequest = 7;
		private int installProgressStep_UploadUpdateRequest = 8;
		private int installProgressStep_WaitingForUpdateRequestResponse = 9;
		private int installProgressStep_DownloadUpdateRequestResponse = 10;
		private int installProgressStep_ExtractUpdateFiles = 11;
		private int installProgressStep_ProcessFileDeleteList = 12;
		private int installProgressStep_RemoveInstallPHPFile = 13;
		private int installProgressStep_ResetInstallFilePerms = 14;
		private int installProgressStep_RestartClientServiceStop = 15;
		private int installProgressStep_RestartClientServiceStart = 16;
		private int installProgressStep_CreateDesktopShortcut = 17;
		private int installProgressStep_RegisterInstalledApp = 18;
		private int installProgressStep_FinalChecksumCacheFlush = 19;
		private int installProgressStep_ExecAfterUpdateCompleteWithChanges = 20;
		private int installProgressStep_WriteClientInstallationFlagFile = 21;
		private int installProgressStep_RemoveUpdateTempDownloadFile = 22;
		private int installProgressStep_RestartApacheStop = 23;
		private int installProgressStep_RestartApacheStart = 24;
		private int installProgressStep_RestartMariaDBStop = 25;
		private int installProgressStep_RestartMariaDBStart = 26;

		/// <summary>
		/// These values all start at -1 before any check or request has stored a value.
		/// </summary>
		private int installerClientRequestID = -1;
		private int wasApacheFoundRunning = -1;
		private int wasClientServiceFoundRunning = -1;
		private int wasMySQLFoundRunning = -1;
		private int wasAppSchemaFoundInstalled = -1;

		private int installProgressStep_DBInstall = 27;
		private int installProgressStep_DBUpdate = 28;

		private Exception lastUpdateFileSystemException;
		private HttpWebRequest activeUpdateWebRequest;
		private bool noDesktopShortcutInstall;

		/// <summary>
		/// Volatile int flag so a worker thread sees the UI thread's change while it waits for the
		/// dialog to close.
		/// </summary>
		private volatile int isWaitingForUserToCloseConfigurationInstructionsDialog = 0;

		private bool isUpdateBlockedByLicense = false;

		private Thread thrLoadEULA;
		public bool isLoadEULARunning;
		public bool isEULALoaded;


		private Panel panelMainLoading;
		private System.ComponentModel.IContainer components = null;
		private Panel panelUpdate;
		private Label lblUpdateBottom;
		private ProgressBar pbUpdateBottom;
		private Label lblUpdateTop;
		private ProgressBar pbUpdateTop;
		private Button btnCancelUpdate;
		private Button btnUpdateClose;
		private Panel panelMain;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Button btnUpdate;
		private Button btnSystemCheck;
		private PictureBox pictureBox2;
		private Panel panelSystemCheck;
		private PictureBox picHTTPInstalled;
		private Label label1;
		private Button btnSystemCheckCancel;
		private PictureBox picMySQLActive;
		private Label label4;
		private PictureBox picMySQLInstalled;
		private Label label3;
		private PictureBox picHTTPActive;
		private Label label2;
		private Button btnSystemCheckClose;
		private PictureBox picFileSystemAccess;
		private Label label6;
		private Button btnImport;
		private Button btnExport;
		private Panel panelExport;
		private Button btnExportClose;
		private Label lblExporting;
		private ProgressBar pbExporting;
		private Button btnExportCancel;
		private Panel panelImport;
		private Button btnImportClose;
		private Label lblImport;
		private ProgressBar pbImport;
		private Button btnImportCancel;
		private Panel panelMigrate;
		private Button btnMigrateClose;
		private Label lblMigrateImport;
		private ProgressBar pbMigrateImport;
		private Label lblMigrateExport;
		private ProgressBar pbMigrateExport;
		private Button btnMigrateCancel;
		private Button btnUninstall;
		private Panel panelUninstall;
		private Button btnUninstallClose;
		private Button btnUninstallStart;
		private PictureBox picUninstallFS;
		private Label label9;
		private PictureBox picUninstallDB;
		private Label label8;
		private PictureBox picUninstallService;
		private Label label7;
		private PictureBox picInstallerUpdate;
		private LinkLabel lblUpdateInstallerLink;
		private Label lblUpdateInstaller;
		private Label lblUpdateInstallBadInternet;
		private Panel panelPreReq;
		private LinkLabel linkGetVC14;
		private Label label5;
		private Button btnExitFromPreReq;
		private Button btnSettings;
		private Panel panelSettings;
		private ComboBox cbReleaseChannel;
		private Label label10;
		private Button btnSaveSettings;
		private Button btnSettingsCancel;
		private Label lblInstallDefaultMsg;
		private LinkLabel lnkAdvancedOptions;
		private CheckBox chkAgreeEULA;
		private LinkLabel lnkViewEULA;
		private Label label11;
		private Label lblCheckChecksNotInstalled;
		private LinkLabel lblNorvofen;
		private RadioButton rbInstallModeServer;
		private RadioButton rbInstallModeSingle;
		private Label label16;
		private Label label15;
		private Label label13;
		private Panel panelAdminPromptInfo;
		private PictureBox pictureBox1;
		private Label label12;
		private Button btnAdminRestartCancel2;
		private Button btnAdminRestartReady;
		private Label label18;
		private Panel panelChangingInstallationMode;
		private Label lblChangingInstallationMode;
		private ProgressBar pbChangingInstallationMode;
		private Panel panelVCInstall;
		private Button btnVCInstallClose;
		private Label lblVSInstall;
		private ProgressBar pbVCInstall;
		private Label lblVSDownload;
		private ProgressBar pbVCDownload;
		private Label lblVCDownloadTitle;
    	private Panel panelMainClientService;
		private Button btnNPClientServiceUninstall;
		private Button btnClientServiceExit;
		private Label label17;
		private Button btnNPClientServiceUpdate;
		private LinkLabel linkLabel2;
		private PictureBox pictureBox4;
		private Panel panelMainClient;
		private Button btnUninstallClient;
		private Button button2;
		private Label label14;
		private Button btnInstallClient;
		private LinkLabel linkLabel1;
		private PictureBox pictureBox3;
		private Panel panelUninstallClient;
		private PictureBox picUninstallClientFS;
		private Label label19;
		private Button btnUninstallClientClose;
		private Button btnUninstallClientStart;
		private PictureBox picUninstallClientService;
		private Label label22;
		private Panel panelEnterLicense;
		private Label lblLicenseTextbox;
		private Button btnLicenseSave;
		private Label lblCheckLicense;
		private ProgressBar pbCheckLicense;
		private Button btnEnterLicenseCancel;
		private TextBox txbxLicense;
		private ComboBox cbPHPVersion;
		private Label label20;
		private PictureBox imgLoadingBackendSoftwareOptions;
		private Panel panelEULA;
		private SplitContainer splitContainer1;
		private SplitContainer splitContainer2;
		private Label label21;
		private TextBox txbxEULA;
		private Button btnCancelEULA;
		private Button btnAcceptEULA;


		/// <summary>
		/// Selects which installer variant is in use (client, client service or server); the
		/// installer update check uses it to choose its version and download URLs.
		/// </summary>
		public SubInstallerMode subinstaller;
		public bool requireLicenseForInstall = false;
		public bool startClientAfterInstall = false;

		private string userSelectedInstallationMode = null; //Set to server or single!


		/// <summary>
		/// Fixed local port for installer progress reporting.
		/// </summary>
		public const int installerProgressServerPort = 18847;
		public bool migrationIsActive;

		public bool launchNPInBrowserAfterNextSystemCheck = false;


		/// <summary>
		/// Cooperative cancel flags: worker loops poll them rather than being aborted, as the
		/// export wait in ChangeInstallationMode_Main does with killExportThread.
		/// </summary>
		public bool killUpdateThread = false;
		public bool killVCInstallThread = false;
		public bool killSystemCheckThread = false;
		public bool killExportThread = false;
		public bool killImportThread = false;
		public bool killMigrateThread = false;

		public bool updateCheckOnly = false;
		public bool isLauncherTask = false;
		public bool enableInstallerProgress = false;

		public bool silent = false;
		public bool nodepcheck = false;

		public bool isClosed = false;

		public bool cliActionComplete = false;

		private bool deleteInstallPHPAfterNextUpdate = false;

		private string promptAdminRightsArgs;
		private Action saveSettingsCallBack;
		private Thread thrUpdate;
		private Thread thrInstallVC;
		public bool isStarted;
		private string route_action;
		private string route_setInstallMode;
		private double pbUpdateTop_Value;
		private double pbUpdateBottom_Value;
		public string setReleaseChannelOnCreate;
		private bool isRemoteSettingsLoaded;
		public bool userAgreedToEULA;
		public bool isResumeRun;


        /// <summary>
        /// Registry key under which Windows lists installed applications with their uninstall
        /// entries.
        /// </summary>
        private const string UNINSTALL_REGISTRY_BASE_PATH = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";



        /// <summary>
        /// Win32 call that writes a shell folder path into the StringBuilder; the int it returns is
        /// an HRESULT.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, UInt32 dwFlags, [Out] StringBuilder pszPath);
		/// <summary>
		/// CSIDL value for the all-users Programs folder in the Start menu, for use with
		/// SHGetFolderPath.
		/// </summary>
		const int CSIDL_COMMON_PROGRAMS = 0x0017;
		/// <summary>
		/// Names of the Windows Firewall rules for the bundled Apache and MariaDB servers.
		/// </summary>
		const string FIREWALL_RULE_APACHE = "LansaTia Apache HTTP Server";
		const string FIREWALL_RULE_MARIADB = "LansaTia MariaDB";


		/// <summary>
		/// Thread entry point; the parameter is typed object so it fits ParameterizedThreadStart,
		/// and it must carry the string "server" or another mode value. Any exception from the move
		/// shows an error and returns to the main view.
		/// </summary>
		private void ChangeInstallationMode(object _setmode) {
			string setmode = (string)_setmode;
			try {
				ChangeInstallationMode_Main(setmode);
			} catch (Exception ex) {
				this.showErrorDialog(ex, "");

				this.ShowMainView();
			}
		}


		/// <summary>
		/// Runs on a worker thread, so every UI change goes through Invoke or the set-label
		/// helpers. It returns early to the main view when nothing is installed, when the mode
		/// already matches, or when the target path equals the current one.
		/// </summary>
		private void ChangeInstallationMode_Main(string setmode) {

			ConsoleWriteLine("Converting LansaTia "+this.subinstaller.ToString()+" Installation...");

			if(!LansaTia.Installation.isNpInstalled) {
				this.ShowMainView();
				return;
			}

			string oldPath = LansaTia.Installation.InstallationPath;
			// The mode check compares plain strings: any value other than "server" is treated as
			// the single-user layout below.
			string installedMode = LansaTia.Installation.getInstallationMode();
			if(installedMode==setmode) {
				this.ShowMainView();
				return;
			}

			string newPath = oldPath;
			// Server mode targets Program Files; if that folder is missing, a path with " (x86)"
			// appended is used instead.
			if(setmode=="server") {

				string progFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
				if(Directory.Exists(progFiles)) {
					newPath = progFiles+"\\Norvofen\\LansaTia\\";
				} else {
					newPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles)+" (x86)"+"\\Norvofen\\LansaTia\\";
				}
			} else {
				// Single-user mode targets the current user's roaming AppData folder.
				newPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)+"\\Norvofen\\LansaTia\\";
			}

			// Both paths end in a backslash, so the later concatenations such as newPath+"www"
			// form valid paths.
			if(newPath==oldPath) {
				this.ShowMainView();
				return;
			}


			// The silent path skips the dialog and treats the backup as accepted with an empty
			// name, which is replaced by the default name below.
			DialogResult result = DialogResult.Cancel;
			SaveFileDialog sfd;
			if(silent) {
				sfd = new SaveFileDialog();
				sfd.FileName = "";
				result = DialogResult.OK;
			} else {
				sfd = new SaveFileDialog();
				sfd.Title = "Save Database Backup As...";
				sfd.Filter = "MySQL Database Backup|*.sql";
				// Invoke blocks until the dialog closes, so result is already set when the next
				// check runs.
				this.Invoke((Action)(() => { result = sfd.ShowDialog(); }));
			}

			if(result == DialogResult.OK) {
				// An empty name, reached only through the silent path, falls back to
				// autobackup.lansatia.sql in the working directory.
				if(sfd.FileName == "") {
					sfd.FileName = "autobackup.lansatia.sql";
				}

				setLblExporting("Ready...");
				ShowExportView();


				// The export runs on its own thread. This thread polls it every 100 ms, so setting
				// killExportThread from elsewhere ends the wait without waiting for the export to
				// finish.
				killExportThread = false;
				Thread thr = new Thread(new ParameterizedThreadStart(SaveExport));
				thr.Start(sfd.FileName);

				while(!killExportThread && thr.IsAlive) {
					thr.Join(100);
				}

				// A cancelled backup aborts the whole move before any service is touched.
				if(killExportThread) {
					this.ShowMainView();
					return;
				}
			} else {
				// When the backup is declined, silent runs only print a warning and continue.
				// Interactive runs offer Retry, which restarts the method from the top, and Abort,
				// which goes back to the main view; Ignore goes on without a backup.
				string warnmsg = "A database backup is highly recommended before changing the installation mode.";
				if(silent) {
					Console.WriteLine(warnmsg);
				} else {
					DialogResult resd = MessageBox.Show(warnmsg, "Notice!", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
					if(resd == DialogResult.Retry) {
						this.ChangeInstallationMode_Main(setmode);
						return;
					} else if(resd == DialogResult.Abort) {
						this.ShowMainView();
						return;
					}
				}
			}


			this.Invoke((Action)(() => {
				this.HideViews();
				this.ShowViewPanel(this.panelChangingInstallationMode);
			}));



			// Checked before the copy because the old tree is deleted later; the result tells the
			// update view whether this is a fresh installation.
			bool isFreshNPInstall = !File.Exists(oldPath+"www\\install.php");

			// Remembered so that a failed copy removes the target folder only if this run created
			// it.
			bool newPathExists = Directory.Exists(newPath);
			if(!newPathExists) {
				LansaTia.Windows.CreateDirectory(newPath);
			}
			setLblChangingInstallationModeText("Stopping Services...");
			// All three services are stopped before copying so their files are not held open
			// during the copy.
			LansaTia.Apache.stopApache();
			LansaTia.MariaDB.stopMySQL();
			LansaTia.ClientService.stopNPClientService();

			//Make marker files so services won't come back online until we're done...
			File.WriteAllText(oldPath+".npinstallmoving", "1");
			File.WriteAllText(newPath+".npinstallmoving", "1");

			setLblChangingInstallationModeText("Copying Files...");
			// On a failed copy, both marker files are removed and the old installation is left in
			// place, then the system check view is shown.
			if(!TryDirectoryCopy(oldPath, newPath, true, true)) {
				setLblChangingInstallationModeText("Cleaning Up... (aborted)");
				File.Delete(oldPath+".npinstallmoving");
				File.Delete(newPath+".npinstallmoving");
				if(!newPathExists) {
					DirectoryDeleteRetry(newPath, true);
				}
				this.ShowSystemCheckView();
				return;
			}

			setLblChangingInstallationModeText("Uninstalling Services...");
			// Apache and MariaDB are uninstalled only when the old mode was server; the client
			// service is always uninstalled and later reinstalled.
			if(installedMode=="server") {
				LansaTia.Apache.uninstallApache();
				LansaTia.MariaDB.uninstallMySQL();
			}
			LansaTia.ClientService.uninstallNPClientService();

			setLblChangingInstallationModeText("Updating Configuration Files...");

			string[] fileExt = new string[] {
				".htaccess",
				"*.bat",
				"*.sh",
				"*.cnf",
				"*.conf",
				"*.config",
				"*.ini",
			};

			// Only files inside the top-level subfolders of the new path are scanned. A folder
			// whose lowercased name ends in cache, www, htdocs, html, root, docs or document_root
			// is skipped as a whole.
			foreach(var folderPath in Directory.GetDirectories(newPath)) {
				string lowerFolderPath = folderPath.ToLower();
				if(!lowerFolderPath.EndsWith("\\cache")
					&& !lowerFolderPath.EndsWith("\\www")
					&& !lowerFolderPath.EndsWith("\\htdocs")
					&& !lowerFolderPath.EndsWith("\\html")
					&& !lowerFolderPath.EndsWith("\\root")
					&& !lowerFolderPath.EndsWith("\\docs")
					&& !lowerFolderPath.EndsWith("\\document_root")
				) {
					foreach(string ext in fileExt) {
						// Each pattern is searched recursively, so a folder such as
						// conf\extra\httpd.conf is included.
						foreach(string filename in Directory.GetFiles(folderPath, ext, SearchOption.AllDirectories)) {
							string txt = File.ReadAllText(filename);
							// Trailing backslashes are trimmed so paths written with or without
							// one are both replaced; for example C:\A\LansaTia\ becomes
							// C:\A\LansaTia inside the text.
							string txt2 = txt.Replace(oldPath.TrimEnd('\\'), newPath.TrimEnd('\\'));
							if(txt2!=txt) {
								// Write failures are ignored so one locked or read-only file does
								// not stop the rest of the rewrite.
								try {
									File.WriteAllText(filename, txt2);
								} catch {}
							}
						}
					}
				}
			}

			setLblChangingInstallationModeText("Cleaning Up...");

			// Only the new marker is deleted explicitly; the old marker goes away with the old
			// directory on the next line.
			File.Delete(newPath+".npinstallmoving");

			// The copy has succeeded at this point, so the original tree is removed for good.
			DirectoryDeleteRetry(oldPath, true);

			// The binary logs and InnoDB log files are removed from each of the four data folder
			// layouts that exist under the new path. The services are still stopped at this point.
			if(Directory.Exists(newPath+"mariadb-10.4.12-win32\\data")) {
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mariadb-10.4.12-win32\\data", "mysql-bin.*")) {
					File.Delete(mysqllogfilename);
				}
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mariadb-10.4.12-win32\\data", "ib_logfile*")) {
					File.Delete(mysqllogfilename);
				}
			}
			if(Directory.Exists(newPath+"mariadb\\data")) {
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mariadb\\data", "mysql-bin.*")) {
					File.Delete(mysqllogfilename);
				}
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mariadb\\data", "ib_logfile*")) {
					File.Delete(mysqllogfilename);
				}
			}
			if(Directory.Exists(newPath+"mysql\\data")) {
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mysql\\data", "mysql-bin.*")) {
					File.Delete(mysqllogfilename);
				}
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"mysql\\data", "ib_logfile*")) {
					File.Delete(mysqllogfilename);
				}
			}
			if(Directory.Exists(newPath+"sql\\data")) {
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"sql\\data", "mysql-bin.*")) {
					File.Delete(mysqllogfilename);
				}
				foreach(string mysqllogfilename in Directory.GetFiles(newPath+"sql\\data", "ib_logfile*")) {
					File.Delete(mysqllogfilename);
				}
			}

			// Called after the old tree is gone and before services are reinstalled, so the
			// service install calls that follow run after the installation path has been reset.
			LansaTia.Installation.ResetInstallationPath();

			setLblChangingInstallationModeText("Installing Services...");
			// The web and database services are registered only for server mode, which mirrors the
			// uninstall step above.
			if(setmode=="server") {
				LansaTia.Apache.installApache();
				LansaTia.MariaDB.installMySQL();
			}
			LansaTia.ClientService.installNPClientService();

			// The client service is started right away, while Apache and MariaDB are only
			// installed here.
			LansaTia.ClientService.startNPClientService();

			// Continues into the normal file-system update with both its close and cancel buttons
			// hidden, so the user cannot leave partway through.
			ShowUpdateFileSystemView(isFreshNPInstall);
			this.Invoke((Action)(() => {
				btnUpdateClose.Hide();
				btnCancelUpdate.Hide();
			}));
		}








		/// <summary>
		/// Any failure, including an unparsable local VersionNumber, shows an error and marks the
		/// update view as done.
		/// </summary>
		private void CheckForInstallerUpdate() {
			try {
				this.CheckForInstallerUpdate_Main();
			} catch (Exception ex) {
				this.showErrorDialog(ex);
				this.setUpdateViewAsDone();
			}
		}

		/// <summary>
		/// The result is reported only through setUpdateInstallerStatus. The status is set to an
		/// empty string at the start, then to a text beginning "Error:", a version label, or the
		/// download URL for a newer installer.
		/// </summary>
		private void CheckForInstallerUpdate_Main() {
			this.setUpdateInstallerStatus("");

			string installerVersion;
			var wc = new WebClient();

			try {
				if(this.subinstaller==SubInstallerMode.Client) {
					// The version URL is chosen by installer variant, and for the server by
					// whether a license is required. The local version and the escaped OS string
					// are appended as extra query parameters.
					installerVersion = wc.DownloadString(LansaTia.Core.CLIENT_INSTALLER_VERSION_URL+"&v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
				} else if(this.subinstaller==SubInstallerMode.ClientService) {
					installerVersion = wc.DownloadString(LansaTia.Core.CLIENT_SERVICE_INSTALLER_VERSION_URL+"&v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
				} else {
					if(this.requireLicenseForInstall) {
						installerVersion = wc.DownloadString(LansaTia.Core.SERVER_LICENSED_INSTALLER_VERSION_URL+"&v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
					} else {
						installerVersion = wc.DownloadString(LansaTia.Core.SERVER_INSTALLER_VERSION_URL+"&v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
					}
				}

				// An empty body, or one longer than 24 characters, is rejected as not being a
				// version string. The catch below turns this, and any network failure, into the
				// same connection error.
				if(installerVersion=="") {
					throw new Exception("Check Internet [E1]");
				}
				if(installerVersion.Length>24) {
					throw new Exception("Check Internet [E2]");
				}
			} catch (Exception) {
				this.setUpdateInstallerStatus("Error:Check Internet Connection!");
				return;
			}

			System.Version newVersion;
			try {
				// The server text must parse as a System.Version, such as "2.4.1"; otherwise the
				// same error status is shown.
				newVersion = new System.Version(installerVersion);
			} catch (Exception) {
				this.setUpdateInstallerStatus("Error:Check Internet Connection!");
				return;
			}
			// No update is offered when the strings match or the local version is newer. For
			// example, a local 2.1.0 against a server 2.2.0 fails both tests, so the download URL
			// is shown instead.
			if((installerVersion==VersionNumber) || (new System.Version(VersionNumber)>newVersion)) {
				this.setUpdateInstallerStatus("Installation Manager v"+VersionNumber);
			} else {
				// These download URLs start their query with "?v=", while the version URLs above
				// append "&v=" to an existing query.
				if(this.subinstaller==SubInstallerMode.Client) {
					this.setUpdateInstallerStatus(LansaTia.Core.CLIENT_INSTALLER_URL+"?v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
				} else if(this.subinstaller==SubInstallerMode.ClientService) {
					this.setUpdateInstallerStatus(LansaTia.Core.CLIENT_SERVICE_INSTALLER_URL+"?v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
				} else {
					if(this.requireLicenseForInstall) {
						this.setUpdateInstallerStatus(LansaTia.Core.SERVER_LICENSED_INSTALLER_URL+"?v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
					} else {
						this.setUpdateInstallerStatus(LansaTia.Core.SERVER_INSTALLER_URL+"?v="+VersionNumber+"&os="+Uri.EscapeDataString(Environment.OSVersion.ToString()));
					}
				}
			}
		}


		/// <summary>
		/// Wrapper that shows any dependency check error and falls back to the main view.
		/// </summary>
		private void CheckDependencies() {
			try {
				this.CheckDependencies_Main();
			} catch (Exception ex) {
				this.showErrorDialog(ex);
				this.ShowMainView();
			} finally {
				// The loading overlay is hidden in every case, on success or failure.
				this.setMainLoadingOverlayVisible(false);
			}
		}

	}
}
