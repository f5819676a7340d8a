/*
 * Part of the installer's main form that switches between view panels, answers button clicks and
 * gives worker threads a way to update the UI. Most entry points check InvokeRequired and
 * re-invoke themselves on the UI thread, so background threads can call them directly. Long jobs
 * such as VC++ install, license check, export, import, uninstall and file-system update run on new
 * threads, and their Cancel buttons only set kill flags or abort a web request. In silent mode,
 * dialogs give way to console output, which can also be queued for the installer progress feed.
 * The settings panel doubles as the first install step, with Save gated by the EULA checkbox and
 * by the PHP option list having loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using LansaTia;

namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Shows the VC++ install panel and starts the install thread unless one is already
        /// running.
        /// </summary>
        private void ShowVCInstallView()
        {
            // When called from a worker thread, the method re-runs itself on the UI thread through
            // Invoke and returns. The marshalled call then does the work.
            if (InvokeRequired)
            {
                this.Invoke(new Action(ShowVCInstallView));
                return;
            }

            HideViews();
            ShowViewPanel(panelVCInstall);

            // A new thread starts only when none exists or the previous one has ended. A second
            // call during a running install just shows the panel again, leaving the current thread
            // untouched.
            if (thrInstallVC == null || (thrInstallVC != null && !thrInstallVC.IsAlive))
            {
                if (this.silent)
                    Console.WriteLine("Installing VC++...");

                // The cancel flag is cleared before the new thread starts, so a flag left set by
                // an earlier Close click does not stop this run at once.
                killVCInstallThread = false;


                thrInstallVC = new Thread(InstallVC);
                this.thrInstallVC.Name = "InstallVCThread";
                thrInstallVC.Start();
            }
        }

        private void ShowMainClientService()
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action(ShowMainClientService));
                return;
            }

            // The service is started before its state is read, so the buttons reflect the state
            // after this start attempt, not before it.
            ClientService.startNPClientService();

            // An active service gets the Update label and an enabled Uninstall button. Otherwise
            // the same button offers Install and Uninstall is disabled.
            if (ClientService.isNPClientServiceActive())
            {
                btnNPClientServiceUpdate.Text = "   Update Client Service";
                btnNPClientServiceUpdate.Enabled = true;
                btnNPClientServiceUninstall.Enabled = true;
            }
            else
            {
                btnNPClientServiceUpdate.Text = "   Install Client Service";
                btnNPClientServiceUpdate.Enabled = true;
                btnNPClientServiceUninstall.Enabled = false;
            }
            HideViews();
            ShowViewPanel(panelMainClientService);
        }

        private void ShowMainClient()
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action(ShowMainClient));
                return;
            }

            // Same pattern as the service view, but keyed on whether the client is installed
            // rather than on whether a service is running.
            if (Client.isInstalled())
            {
                btnInstallClient.Text = "   Update Client";
                btnInstallClient.Enabled = true;
                btnUninstallClient.Enabled = true;
            }
            else
            {
                btnInstallClient.Text = "   Install Client";
                btnInstallClient.Enabled = true;
                btnUninstallClient.Enabled = false;
            }
            HideViews();
            ShowViewPanel(panelMainClient);
        }

        /// <summary>
        /// Resets the license panel to its entry state: text box shown, checking label and progress
        /// bar hidden, and text prefilled from installAsLicense.
        /// </summary>
        private void ShowEnterLicenseView()
        {
            HideViews();
            txbxLicense.Text = installAsLicense;
            lblLicenseTextbox.Visible = true;
            lblCheckLicense.Visible = false;
            txbxLicense.Visible = true;
            pbCheckLicense.Visible = false;
            ShowViewPanel(panelEnterLicense);
        }

        private void ShowEULA()
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action(ShowEULA));
                return;
            }

            // Until the EULA text is loaded, Accept stays disabled, and a download starts only if
            // one is not already in flight. FrmMain_onLoadEULASucceed later fills the text and
            // enables Accept.
            if (!isEULALoaded)
            {
                btnAcceptEULA.Enabled = false;
                if (!isLoadEULARunning)
                {
                    StartEULADownload();
                }
            }

            HideViews();
            ShowViewPanel(panelEULA);
        }

        /// <summary>
        /// Rebuilds the PHP version combo from the given options. A "default"/"Default" entry
        /// always comes first and is selected.
        /// </summary>
        private void setRemoteSettingsOptions(List<PHPVersionComboBoxSelectItem> phpOptionsKVPs)
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action<List<PHPVersionComboBoxSelectItem>>(setRemoteSettingsOptions), phpOptionsKVPs);
                return;
            }

            // Clearing first means repeated calls replace the list rather than append to it. For
            // example, two options in give three items: Default plus the two.
            cbPHPVersion.Items.Clear();
            var defaultKvp = new PHPVersionComboBoxSelectItem("default", "Default");
            cbPHPVersion.Items.Add(defaultKvp);
            foreach (var kvp in phpOptionsKVPs)
            {
                cbPHPVersion.Items.Add(kvp);
            }
            cbPHPVersion.SelectedItem = defaultKvp;
        }

        /// <summary>
        /// Toggles the settings controls while the PHP option list loads. Save stays blocked until
        /// loading finishes.
        /// </summary>
        private void setRemoteSettingsLoadingState(bool isLoading)
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action<bool>(setRemoteSettingsLoadingState), isLoading);
                return;
            }

            if (isLoading)
            {
                // The spinner is shown only when the PHP combo itself is visible, which is when
                // the advanced options are showing.
                if (cbPHPVersion.Visible)
                {
                    imgLoadingBackendSoftwareOptions.Show();
                }
                cbPHPVersion.Enabled = false;
                btnSaveSettings.Enabled = false;
            }
            else
            {
                imgLoadingBackendSoftwareOptions.Hide();
                cbPHPVersion.Enabled = true;
                // After loading, Save is enabled if the EULA checkbox is hidden (plain settings
                // mode) or is ticked (install flow).
                btnSaveSettings.Enabled = !chkAgreeEULA.Visible || chkAgreeEULA.Checked;
            }
        }

        private void btnLicenseSave_Click(object sender, EventArgs e)
        {
            // A second click while a check is still running is ignored.
            if (isInstallLicenseCheckRunning)
                return;

            // Spaces and surrounding whitespace are removed before the length test. "ABCD EFGH
            // IJKL MNO" leaves 15 characters and is rejected, while 16 or more pass. The thread
            // below still receives the unmodified text.
            if (txbxLicense.Text.Trim().Replace(" ", "").Length < 16)
            {
                string errmsg = "You must enter your LansaTia license.";
                if (silent)
                    Console.WriteLine(errmsg);
                else
                    MessageBox.Show(errmsg, "Error");
                return;
            }

            // Swaps the text box for the checking label and progress bar, and keeps Cancel enabled
            // so the running check can be stopped.
            btnLicenseSave.Enabled = false;
            btnEnterLicenseCancel.Enabled = true;
            lblLicenseTextbox.Visible = false;
            lblCheckLicense.Visible = true;
            txbxLicense.Visible = false;
            pbCheckLicense.Visible = true;

            // Both flags are set before the thread starts. Cancel reads
            // isInstallLicenseCheckRunning to decide between stopping the check and leaving the
            // view.
            isInstallLicenseCheckRunning = true;
            isInstallLicenseCheckKilled = false;

            thrInstallLicenseCheck = new Thread(this.thrInstallLicenseCheck_DoWork);
            thrInstallLicenseCheck.Start(txbxLicense.Text);
        }

        private void btnEnterLicenseCancel_Click(object sender, EventArgs e)
        {
            // While a check runs, Cancel only raises isInstallLicenseCheckKilled and disables
            // itself. The view does not change here. Once no check is running, Cancel returns to
            // the main view.
            if (isInstallLicenseCheckRunning)
            {
                isInstallLicenseCheckKilled = true;
                btnEnterLicenseCancel.Enabled = false;
                return;
            }
            ShowMainView();
        }

        private void FrmMain_onInstallLicenseCheckFailed(object sender, EventArgs e)
        {
            this.afterInstallLicenseCheckFailed();
        }

        private void FrmMain_onInstallLicenseCheckSucceed(object sender, EventArgs e)
        {
            this.afterInstallLicenseCheckSuccess();
        }

        private void lblNorvofen_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(Core.NORVOFEN_URL);
        }

        //
        //Update Progress
        //        
        private void BtnCancelUpdate_Click(object sender, EventArgs e)
        {
            // The flag alone may not be noticed while a download is blocked. Aborting the active
            // request ends that wait too, and any exception from Abort is ignored.
            killUpdateThread = true;

            try
            {
                if (activeUpdateWebRequest != null)
                    activeUpdateWebRequest.Abort();
            }
            catch (Exception) { }
        }

        private void BtnUpdateClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        //
        //Main Menu
        //
        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            // Client and client-service sub-installers, and existing installations, go straight to
            // the update view. A fresh install first shows settings, and its Save continues to
            // license entry or the update view depending on requireLicenseForInstall.
            if (this.subinstaller == SubInstallerMode.Client || this.subinstaller == SubInstallerMode.ClientService)
                ShowUpdateFileSystemView(false);
            else if (Installation.isNpInstalled)
                ShowUpdateFileSystemView(false);
            else
                ShowSettingsView(new Action(() => {
                    if (requireLicenseForInstall)
                        ShowEnterLicenseView();
                    else
                        ShowUpdateFileSystemView(false);
                }));
        }

        private void BtnSystemCheck_Click(object sender, EventArgs e)
        {
            ShowSystemCheckView();
        }

        //
        //System Check
        //
        private void BtnSystemCheckCancel_Click(object sender, EventArgs e)
        {
            killSystemCheckThread = true;
        }

        private void BtnSystemCheckClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        //
        //Export
        //
        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Export needs a save dialog, so silent mode refuses it by throwing.
            if (this.silent)
                throw new Exception("Cannot export while in slient mode.");

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Export As...";
            dlg.Filter = "MySQL Database Backup|*.sql";

            // A cancelled dialog or an empty file name leaves the current view as it is. Otherwise
            // SaveExport runs on its own thread with the chosen path.
            if (dlg.ShowDialog() != DialogResult.OK || dlg.FileName == "")
                return;

            setLblExporting("Ready...");
            ShowExportView();

            Thread thrExport = new Thread(this.SaveExport);
            thrExport.Start(dlg.FileName);
        }

        //
        //Import
        //
        private void BtnImport_Click(object sender, EventArgs e)
        {
            if (this.silent)
                throw new Exception("Cannot import while in slient mode.");

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Import From...";
            // .npb, .zip and .sql files all go to ImportFromSQL. The second filter limits the
            // choice to .sql.
            dlg.Filter = "LansaTia Backup or SQL (*.npb;*.zip;*.sql)|*.npb;*.zip;*.sql|MySQL SQL File (*.sql)|*.sql";
            dlg.Multiselect = false;

            if (dlg.ShowDialog() != DialogResult.OK || dlg.FileName == "")
                return;

            setLblImport("Ready...");
            ShowImportView();

            Thread thrImportFromSQL = new Thread(this.ImportFromSQL);
            thrImportFromSQL.Start(dlg.FileName);
        }

        private void BtnExportClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        private void BtnExportCancel_Click(object sender, EventArgs e)
        {
            killExportThread = true;
        }

        private void BtnImportClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        private void BtnImportCancel_Click(object sender, EventArgs e)
        {
            killImportThread = true;
        }

        private void BtnMigrateClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        private void BtnMigrateCancel_Click(object sender, EventArgs e)
        {
            killMigrateThread = true;
        }

        //
        //Uninstall
        //
        private void BtnUninstall_Click(object sender, EventArgs e)
        {
            // Outside "server" mode the uninstall view opens directly, and RequireAdminRights is
            // not called at all because of short-circuit evaluation. In server mode it opens only
            // when RequireAdminRights("--uninstall") returns true.
            if (Installation.getInstallationMode() != "server" || RequireAdminRights("--uninstall") == true)
            {
                this.ShowUninstallView();
            }
        }

        private void BtnUninstallClose_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        private void BtnUninstallStart_Click(object sender, EventArgs e)
        {
            // In silent mode there is no confirmation. Otherwise uninstall proceeds only on Yes,
            // and No is the default button.
            if (!this.silent && MessageBox.Show("Are you sure you want to uninstall LansaTia?\n\nAll data will be removed.", "Uninstall LansaTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            Thread thrUninstall = new Thread(this.Uninstall);
            thrUninstall.Name = "UninstallThread";
            thrUninstall.Start();
        }

        private void LblUpdateInstallerLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the installer update link, then closes this form.
            Process.Start(UpdateInstallerURL);
            Close();
        }

        private void BtnExitFromPreReq_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        //PreReqs
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.KillAll();
        }

        private void LinkGetVC14_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens both VC++ download links with a 100 ms pause between them, then closes the
            // installer.
            Process.Start(Core.VC32_DOWNLOAD_URL);
            System.Threading.Thread.Sleep(100);
            Process.Start(Core.VC64_DOWNLOAD_URL);
            this.Close();
        }

        //Settings
        private void btnSettings_Click(object sender, EventArgs e)
        {
            ShowSettingsView(null);
        }

        /// <summary>
        /// Sets up the settings panel for either the install flow or plain settings. The install
        /// flow hides the advanced options behind a link and adds the EULA checkbox and link.
        /// </summary>
        void setSettingsViewInstallMode(bool isInstallFlow)
        {
            bool showAdvancedOptions = !isInstallFlow;
            this.label10.Visible = showAdvancedOptions;
            this.cbReleaseChannel.Visible = showAdvancedOptions;
            this.label20.Visible = showAdvancedOptions;
            this.cbPHPVersion.Visible = showAdvancedOptions;
            // The loading spinner shows only when the advanced options are visible and the PHP
            // combo is still disabled, meaning its options are loading.
            this.imgLoadingBackendSoftwareOptions.Visible = showAdvancedOptions && !this.cbPHPVersion.Enabled;
            this.label13.Visible = showAdvancedOptions;
            this.rbInstallModeSingle.Visible = showAdvancedOptions;
            this.label15.Visible = showAdvancedOptions;
            this.rbInstallModeServer.Visible = showAdvancedOptions;
            this.label16.Visible = showAdvancedOptions;

            this.lblInstallDefaultMsg.Visible = isInstallFlow;
            this.lnkAdvancedOptions.Visible = isInstallFlow;
            this.chkAgreeEULA.Visible = isInstallFlow;
            this.lnkViewEULA.Visible = isInstallFlow;

            // In the install flow Save becomes "Install" and is disabled until the EULA box is
            // ticked. Outside the install flow the button's enabled state is left as it was.
            this.btnSaveSettings.Text = isInstallFlow ? "Install" : "Save";
            if (isInstallFlow && !chkAgreeEULA.Checked)
            {
                btnSaveSettings.Enabled = false;
            }
        }

        /// <summary>
        /// Reveals the advanced options inside the install flow. The spinner reappears only if the
        /// PHP options are still loading.
        /// </summary>
        private void lnkAdvancedOptions_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.lblInstallDefaultMsg.Visible = false;
            this.lnkAdvancedOptions.Visible = false;
            this.label10.Visible = true;
            this.cbReleaseChannel.Visible = true;
            this.label20.Visible = true;
            this.cbPHPVersion.Visible = true;
            this.imgLoadingBackendSoftwareOptions.Visible = !this.cbPHPVersion.Enabled;
            this.label13.Visible = true;
            this.rbInstallModeSingle.Visible = true;
            this.label15.Visible = true;
            this.rbInstallModeServer.Visible = true;
            this.label16.Visible = true;
        }

        private void chkAgreeEULA_CheckedChanged(object sender, EventArgs e)
        {
            // Install needs both the EULA tick and an enabled PHP combo. Unticking disables it,
            // and ticking while options load keeps it disabled until
            // setRemoteSettingsLoadingState(false) runs.
            this.btnSaveSettings.Enabled = this.chkAgreeEULA.Checked && this.cbPHPVersion.Enabled;
        }

        private void lnkViewEULA_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowEULADialog();
        }

        /// <summary>
        /// Shows the EULA in a modal dialog built in code. If the text is not loaded yet, it starts
        /// the download and shows a placeholder that later load events replace.
        /// </summary>
        private void ShowEULADialog()
        {
            if (!isEULALoaded && !isLoadEULARunning)
            {
                StartEULADownload();
            }

            Form dlg = new Form();
            dlg.Text = "LansaTia End User License Agreement";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.Size = new Size(540, 480);
            dlg.MinimizeBox = false;
            dlg.MaximizeBox = false;
            dlg.ShowIcon = false;
            dlg.ShowInTaskbar = false;

            TextBox txt = new TextBox();
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Vertical;
            txt.Text = isEULALoaded ? EULAContents.Trim() : "Loading EULA...";
            // The text box fills the client area except a 38-pixel strip at the bottom. The 75×23
            // Close button sits 88 pixels from the right edge and 31 from the bottom, and the
            // anchors keep this layout on resize.
            txt.SetBounds(0, 0, dlg.ClientSize.Width, dlg.ClientSize.Height - 38);
            txt.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Button b = new Button();
            b.Text = "Close";
            b.SetBounds(dlg.ClientSize.Width - 88, dlg.ClientSize.Height - 31, 75, 23);
            b.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            b.Click += delegate {
                dlg.Close();
            };
            // Setting CancelButton lets Escape close the dialog as well.
            dlg.CancelButton = b;

            dlg.Controls.Add(txt);
            dlg.Controls.Add(b);

            dlg.ActiveControl = b;
            dlg.Shown += delegate {
                // Selecting zero characters once the dialog is shown clears any text selection in
                // the box.
                txt.Select(0, 0);
            };

            // These handlers may fire on a download thread, so they update the text box through
            // its own Invoke. They skip the update if its handle is gone and ignore exceptions,
            // such as the handle being destroyed between the check and the Invoke.
            EventHandler onLoaded = delegate {
                try
                {
                    if (txt.IsHandleCreated)
                    {
                        txt.Invoke(new Action(() => {
                            txt.Text = EULAContents.Trim();
                            txt.Select(0, 0);
                        }));
                    }
                }
                catch (Exception) { }
            };

            EventHandler onFailed = delegate {
                try
                {
                    if (txt.IsHandleCreated)
                    {
                        txt.Invoke(new Action(() => {
                            txt.Text = "ERROR: Check internet connection!";
                        }));
                    }
                }
                catch (Exception) { }
            };

            this.onLoadEULASucceed += onLoaded;
            this.onLoadEULAFailed += onFailed;
            // The handlers are removed when the dialog closes, so later EULA events no longer
            // reach the closed dialog's text box.
            dlg.FormClosed += delegate {
                this.onLoadEULASucceed -= onLoaded;
                this.onLoadEULAFailed -= onFailed;
            };

            // ShowDialog blocks until the dialog closes, and the form is then disposed explicitly.
            dlg.ShowDialog(this);
            dlg.Dispose();
        }

        private void btnSaveSettings_Click(object sender, EventArgs e)
        {
            // Agreement is recorded only when the checkbox is both shown (install flow) and
            // ticked.
            if (chkAgreeEULA.Visible && chkAgreeEULA.Checked)
            {
                this.userAgreedToEULA = true;
            }

            // The release channel is the lowercased combo text, with "beta" stored as "nightly".
            // For example, "Beta" becomes "nightly" and "Stable" becomes "stable".
            string selreleasechannel = ((string)cbReleaseChannel.SelectedItem).ToLower();
            if (selreleasechannel == "beta")
                selreleasechannel = "nightly";
            Installation.setReleasechannel(selreleasechannel);
            // With no PHP version selected, an empty string is stored.
            Installation.setPHPVersionSetting(cbPHPVersion.SelectedItem == null ? "" : ((PHPVersionComboBoxSelectItem)cbPHPVersion.SelectedItem).phpverion);

            string selInstallMode = rbInstallModeServer.Checked ? "server" : "single";
            setInstallationMode(selInstallMode);

            // With a callback, as set by BtnUpdate_Click for a fresh install, the callback decides
            // the next view. Without one, the main view is shown only if neither the admin prompt
            // panel nor the mode-change panel is visible, so neither is hidden by this click.
            if (this.saveSettingsCallBack == null)
            {
                if (panelAdminPromptInfo.Visible == false && panelChangingInstallationMode.Visible == false)
                    ShowMainView();
            }
            else
            {
                this.saveSettingsCallBack();
            }
        }

        private void btnSettingsCancel_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        //Admin
        private void btnAdminRestartReady_Click(object sender, EventArgs e)
        {
            // Restarts elevated, passing the arguments held in promptAdminRightsArgs.
            RestartAsAdmin(this.promptAdminRightsArgs);
        }

        private void btnAdminRestartCancel2_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        private void btnVCInstallClose_Click(object sender, EventArgs e)
        {
            // The flag is raised first, then a still-running install thread is aborted before
            // returning to the main view.
            this.killVCInstallThread = true;
            if (this.thrInstallVC != null && this.thrInstallVC.IsAlive)
            {
                this.thrInstallVC.Abort();
            }
            ShowMainView();
        }

        //
        //Base
        //
        protected override void OnClosed(EventArgs e)
        {
            // isClosed is set before the base class raises Closed.
            this.isClosed = true;
            base.OnClosed(e);
        }

        /// <summary>
        /// Runs once the software dependency check ends. It removes the loading overlay, starts a
        /// background installer update check when not silent, and may continue to routing.
        /// </summary>
        void afterSoftwareDepsCheckComplete(bool success)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<bool>(this.afterSoftwareDepsCheckComplete), success);
                return;
            }
            setMainLoadingOverlayVisible(false);

            if (!silent)
            {
                Thread thrUpdateCheck = new Thread(this.CheckForInstallerUpdate);
                thrUpdateCheck.Name = "AfterSoftwareDepCheckThread";
                thrUpdateCheck.Start();
            }

            // Routing continues after a successful check, and also after a failed one when running
            // silent or when a route_action was given.
            if (success || silent || !String.IsNullOrEmpty(route_action))
            {
                Route();
            }
        }

        void btnAcceptEULA_Click(object sender, EventArgs e)
        {
            // Agreement is recorded only if the EULA text had loaded. The update view opens either
            // way.
            if (this.isEULALoaded)
            {
                this.userAgreedToEULA = true;
            }
            ShowUpdateFileSystemView(false);
        }

        private void btnCancelEULA_Click(object sender, EventArgs e)
        {
            ShowMainView();
        }

        /// <summary>
        /// Fills the EULA panel with the downloaded text and enables Accept, marshalling to the UI
        /// thread if needed.
        /// </summary>
        private void FrmMain_onLoadEULASucceed(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object, EventArgs>(FrmMain_onLoadEULASucceed), sender, e);
                return;
            }
            txbxEULA.Text = EULAContents.Trim();
            btnAcceptEULA.Enabled = true;
        }

        private void FrmMain_onLoadEULAFailed(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object, EventArgs>(FrmMain_onLoadEULAFailed), sender, e);
                return;
            }
            txbxEULA.Text = "ERROR: Check internet connection!";
        }

        //
        //Drag and Drop
        //
        void frmMain_DragDrop(Object sender, DragEventArgs e)
        {
            // Drops are handled only while the main panel is visible. Only the first dropped path
            // is used, and it must be an existing file.
            if (panelMain.Visible)
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    string file = files[0];
                    string ext = Path.GetExtension(file).ToLower();
                    if (File.Exists(file))
                    {
                        // The extension test is case-insensitive because of ToLower, so
                        // "BACKUP.ZIP" is accepted. All three types go through ImportFromSQL after
                        // a confirmation that defaults to No.
                        if (ext == ".sql" || ext == ".zip" || ext == ".npb")
                        {
                            if (MessageBox.Show("Are you sure you want to import the backup you dropped?\n\nThis will overwrite your current LansaTia database!", "Import Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                            {
                                setLblImport("Ready...");
                                ShowImportView();

                                Thread thrImportFromSQL = new Thread(this.ImportFromSQL);
                                thrImportFromSQL.Start(file);
                            }
                        }
                    }
                }
            }
        }

        void frmMain_DragEnter(Object sender, DragEventArgs e)
        {
            // A file drop shows the copy cursor. Anything else is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Console output exists only in silent mode, so outside it the call does nothing. The
        /// write runs on the UI thread, and when installer progress is enabled the text is also
        /// queued.
        /// </summary>
        public void ConsoleWrite(string message)
        {
            if (!silent)
                return;

            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.ConsoleWrite), message);
                return;
            }

            Console.Write(message);

            if (this.enableInstallerProgress)
            {
                // Messages are appended to installerProgressMessageQueue under its lock, which the
                // progress server also takes when it reads and empties the queue.
                lock (installerProgressMessageQueueLock)
                {
                    installerProgressMessageQueue += message;
                }
            }
        }

        public void ConsoleWriteLine(string message)
        {
            if (!silent)
                return;

            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.ConsoleWriteLine), message);
                return;
            }

            Console.WriteLine(message);

            if (this.enableInstallerProgress)
            {
                lock (installerProgressMessageQueueLock)
                {
                    // Same as ConsoleWrite, but each message is queued with a trailing newline.
                    installerProgressMessageQueue += message + "\n";
                }
            }
        }

        /// <summary>
        /// Asks the user to confirm the update notice. When isUpdateBlockedByLicense is set, only
        /// OK is offered and the code returns to the main view.
        /// </summary>
        public void showUpdateMessage(string message, int[] ids)
        {
            if (silent)
                return;


            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int[]>(this.showUpdateMessage), message, ids);
                return;
            }

            if (MessageBox.Show(message, "Notice", this.isUpdateBlockedByLicense ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK && !isUpdateBlockedByLicense)
            {
                // Each listed message id is marked read before UpdateFileSystem starts on a new
                // thread with false as its argument.
                foreach (int id in ids)
                    Installation.setUpdateMessageAsRead(id);

                Thread thrCheckIF = new Thread(new ParameterizedThreadStart(this.UpdateFileSystem));
                thrCheckIF.Start(false);
            }
            else
            {
                ShowMainView();
            }
        }

        public void setLblCheckChecksNotInstalledVisible(Boolean set)
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action<Boolean>(this.setLblCheckChecksNotInstalledVisible), set);
                return;
            }
            this.lblCheckChecksNotInstalled.Visible = set;
        }

        public void showErrorDialog(System.Exception e)
        {
            this.showErrorDialog(e, "");
        }

        /// <summary>
        /// Shows frmErrorDialog modally for the exception and extra message. Unlike
        /// showErrorMessage, it does not check for silent mode.
        /// </summary>
        public void showErrorDialog(System.Exception e, string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<System.Exception, string>(this.showErrorDialog), e, message);
                return;
            }
            frmErrorDialog f = new frmErrorDialog(e, message);
            f.ShowDialog();
        }

        public void showErrorMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.showErrorMessage), message);
                return;
            }
            // In silent mode the message is written to the console with an "Error: " prefix
            // instead of being shown in a box.
            if (silent)
            {
                Console.WriteLine("Error: " + message);
                return;
            }

            MessageBox.Show(message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void setLblChangingInstallationModeText(string message)
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setLblChangingInstallationModeText), message);
                return;
            }
            this.lblChangingInstallationMode.Text = message;
        }

        private void setVCLblUpdateBottom(string _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setVCLblUpdateBottom), _value);
                return;
            }
            this.lblVSInstall.Text = _value;
        }
        private void setVCLblUpdateTop(string _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setVCLblUpdateTop), _value);
                return;
            }
            this.lblVSDownload.Text = _value;
        }
        private void setVCDownloadTitle(string _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setVCDownloadTitle), _value);
                return;
            }
            this.lblVCDownloadTitle.Text = _value;
        }
        private void setVCPBUpdateBottomMax(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setVCPBUpdateBottomMax), _value);
                return;
            }

            // A maximum of 0 means the total is unknown. The bar switches to Marquee with Maximum
            // 1, and a later non-zero maximum switches it back to Blocks.
            if (_value == 0)
            {
                pbVCInstall.Maximum = 1;
                pbVCInstall.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                if (pbVCInstall.Style == ProgressBarStyle.Marquee)
                    pbVCInstall.Style = ProgressBarStyle.Blocks;
                pbVCInstall.Maximum = _value;
            }
        }

        private void setVCPBUpdateTopMax(int _value)
        {
            if (this.InvokeRequired)
            {
                // When marshalled, a negative maximum is passed on as 0 and so also selects
                // Marquee.
                this.Invoke(new Action<int>(this.setVCPBUpdateTopMax), (_value <= 0) ? 0 : _value);
                return;
            }

            if (_value == 0)
            {
                pbVCDownload.Maximum = 1;
                pbVCDownload.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                if (pbVCDownload.Style == ProgressBarStyle.Marquee)
                    pbVCDownload.Style = ProgressBarStyle.Blocks;
                pbVCDownload.Maximum = _value;
            }
        }

        private void setVCPBUpdateBottomValue(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setVCPBUpdateBottomValue), _value);
                return;
            }

            // The value is clamped to the bar's range. With Maximum 100, 150 becomes 100 and -5
            // becomes 0.
            if (_value > pbVCInstall.Maximum)
                _value = pbVCInstall.Maximum;
            if (_value < 0)
                _value = 0;

            pbVCInstall.Value = _value;
        }

        private void setVCPBTopValue(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setVCPBTopValue), _value);
                return;
            }

            if (_value > pbVCDownload.Maximum)
                _value = pbVCDownload.Maximum;
            if (_value < 0)
                _value = 0;

            pbVCDownload.Value = _value;
        }

        /// <summary>
        /// Clamps and applies the top bar's value, then records it in pbUpdateTop_Value next to the
        /// control.
        /// </summary>
        public void setPBUpdateTopValue(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setPBUpdateTopValue), _value);
                return;
            }

            if (_value > pbUpdateTop.Maximum)
                _value = pbUpdateTop.Maximum;
            if (_value < 0)
                _value = 0;

            pbUpdateTop.Value = _value;
            pbUpdateTop_Value = _value;
        }

        public void setPBUpdateTopMax(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setPBUpdateTopMax), _value);
                return;
            }

            // Negative maximums are treated as 0, which selects Marquee with an effective Maximum
            // of 1. The recorded pbUpdateTop_Maximum follows the value actually applied.
            if (_value < 0)
                _value = 0;
            pbUpdateTop.Maximum = _value;

            if (_value == 0)
            {
                pbUpdateTop.Maximum = 1;
                pbUpdateTop.Style = ProgressBarStyle.Marquee;
                pbUpdateTop_Maximum = 1;
            }
            else
            {
                if (pbUpdateTop.Style == ProgressBarStyle.Marquee)
                    pbUpdateTop.Style = ProgressBarStyle.Blocks;
                pbUpdateTop.Maximum = _value;
                pbUpdateTop_Maximum = _value;
            }
        }

        public void setLblUpdateTop(string _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setLblUpdateTop), _value);
                return;
            }

            this.lblUpdateTop.Text = _value;
            this.pbUpdateTop_Text = _value;
        }

        /// <summary>
        /// Applies the value and records it in pbUpdateBottom_Value. No clamping is done here,
        /// unlike the top bar.
        /// </summary>
        public void setPBUpdateBottomValue(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setPBUpdateBottomValue), _value);
                return;
            }
            this.pbUpdateBottom.Value = _value;
            this.pbUpdateBottom_Value = _value;
        }

        public void setPBUpdateBottomMax(int _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.setPBUpdateBottomMax), _value);
                return;
            }

            // Same Marquee rule as the top bar: 0 gives Marquee with Maximum 1, and the recorded
            // field matches.
            if (_value == 0)
            {
                pbUpdateBottom.Maximum = 1;
                pbUpdateBottom.Style = ProgressBarStyle.Marquee;
                pbUpdateBottom_Maximum = 1;
            }
            else
            {
                if (pbUpdateBottom.Style == ProgressBarStyle.Marquee)
                    pbUpdateBottom.Style = ProgressBarStyle.Blocks;
                pbUpdateBottom.Maximum = _value;
                pbUpdateBottom_Maximum = _value;
            }
        }

        public void setLblUpdateBottom(string _value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.setLblUpdateBottom), _value);
                return;
            }
            this.lblUpdateBottom.Text = _value;
            this.pbUpdateBottom_Text = _value;
        }

        public void setUpdateViewAsDone()
        {
            if (InvokeRequired)
            {
                this.Invoke(new Action(this.setUpdateViewAsDone));
                return;
            }

            // Only the install, install_server and update CLI actions are marked complete here.
            if (this.cliAction == "install" || this.cliAction == "install_server" || this.cliAction == "update")
                this.cliActionComplete = true;

            // Silent runs go back to the main view. In both modes Cancel is swapped for Close on
            // the update panel.
            if (silent)
                ShowMainView();

            btnCancelUpdate.Hide();
            btnUpdateClose.Show();
        }

        public void afterUpdateCompletedWithChanges()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(this.afterUpdateCompletedWithChanges));
                return;
            }

            if (this.cliAction == "install" || this.cliAction == "install_server" || this.cliAction == "update")
                this.cliActionComplete = true;

            // The client is launched after an install only if this process was not itself started
            // by the client, which prevents a launch loop. The "--no-client-update" argument is
            // passed to the client, followed by the --start-client-after-install arguments.
            // Otherwise the system check is shown.
            if (!this.isRunningAsClientAppSubProcess && this.startClientAfterInstall && Client.isInstalled())
            {
                this.ConsoleWriteLine("Launching LansaTia Client...");
                // Trim removes the trailing space when clientStartArguments is empty, so the
                // client gets just "--no-client-update". Otherwise it gets "--no-client-update"
                // followed by the extra arguments.
                Client.Start(("--no-client-update " + clientStartArguments).Trim());

                // After launching the client, the installer window is closed through
                // setMainWinClose instead of showing the system check.
                setMainWinClose();
            }
            else
            {
                ShowSystemCheckView();
            }
        }
    }
}
