/*
 * Thread-safe setters that background work calls to update the main form. Every setter except
 * Dispose first checks InvokeRequired and, when called off the UI thread, re-invokes itself
 * synchronously through Invoke, so each control change happens on the thread that owns the form.
 * Status icons take an int code that picks one of four shared images. Progress bars switch between
 * marquee and block style depending on whether a total is known. The *ViewAsDone methods mark a
 * matching command line action complete and, in silent mode, return to the main view, while the
 * rest handle installer-update notices, license check results and disposal of designer components.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Diagnostics;
using System.Resources;
using System.Drawing;
using System.ComponentModel;
using System.Management;


namespace PelraNix
{
    public partial class frmMain : Form
    {
            /* VIEW - SYSTEM CHECK */
        public void setPicHTTPActive(int _value)
        {
            // Invoke blocks the calling thread until the UI thread has run the call, so a worker
            // returns only after the image is set. An exception thrown on the UI thread is
            // rethrown to that caller.
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicHTTPActive), new object[] { _value });
                return;
            }

            // Code 1 shows the loading image, 2 done and 3 error. Code 0 and any other value,
            // negatives included, fall to default and show pending. Every pic setter in this file
            // uses this same mapping.
            switch (_value)
            {
                default:
                    // Pending
                    picHTTPActive.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picHTTPActive.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picHTTPActive.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picHTTPActive.Image = Properties.Resources.error;
                    break;
                
            }
        }


        /// <summary>
        /// Same marshalling and code-to-image mapping as setPicHTTPActive, applied to
        /// picHTTPInstalled.
        /// </summary>
        public void setPicHTTPInstalled(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicHTTPInstalled), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picHTTPInstalled.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picHTTPInstalled.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picHTTPInstalled.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picHTTPInstalled.Image = Properties.Resources.error;
                    break;
            }
        }


        /// <summary>
        /// Same pattern again, for picMySQLActive: 1 loading, 2 done, 3 error, anything else
        /// pending.
        /// </summary>
        public void setPicMySQLActive(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicMySQLActive), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picMySQLActive.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picMySQLActive.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picMySQLActive.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picMySQLActive.Image = Properties.Resources.error;
                    break;
            }
        }


        /// <summary>
        /// Same pattern, for picMySQLInstalled.
        /// </summary>
        public void setPicMySQLInstalled(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicMySQLInstalled), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picMySQLInstalled.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picMySQLInstalled.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picMySQLInstalled.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picMySQLInstalled.Image = Properties.Resources.error;
                    break;
            }
        }


        /// <summary>
        /// Same pattern, for picFileSystemAccess.
        /// </summary>
        public void setPicFileSystemAccess(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicFileSystemAccess), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picFileSystemAccess.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picFileSystemAccess.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picFileSystemAccess.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picFileSystemAccess.Image = Properties.Resources.error;
                    break;
            }
        }


            /* VIEW - EXPORT FILES */

        public void setPBExportingValue(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBExportingValue), new object[] { _value });
                return;
            }

            // Negative values are dropped and the bar keeps its previous position. Values above
            // Maximum are not filtered, and ProgressBar.Value throws ArgumentOutOfRangeException
            // outside Minimum..Maximum, so callers must set the maximum first.
            if (_value < 0)
            {
                return;
            }

            pbExporting.Value = _value;
        }


        public void setPBExportingMax(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBExportingMax), new object[] { _value });
                return;
            }

            // A total of 0 means the amount of work is not known yet. Maximum is set to 1 and the
            // bar switches to Marquee so it animates. Example: calling with 0 and then 250 gives a
            // marquee, then a block bar with Maximum 250.
            if (_value == 0)
            {
                pbExporting.Maximum = 1;
                pbExporting.Style = ProgressBarStyle.Marquee;
                return;
            }
            else if (pbExporting.Style == ProgressBarStyle.Marquee)
            {
                pbExporting.Style = ProgressBarStyle.Blocks;
            }

            // If the new Maximum is below the current Value, ProgressBar lowers Value to match.
            pbExporting.Maximum = _value;
        }


        /// <summary>
        /// Marshals the label text to the UI thread; the string is shown exactly as passed.
        /// </summary>
        public void setLblExporting(string _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(setLblExporting), new object[] { _value });
                return;
            }

            lblExporting.Text = _value;
        }

        public void setExportViewAsDone()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setExportViewAsDone));
                return;
            }

            // Only the export command line action is flagged complete here. The import and
            // uninstall done methods check their own action names, so a done call for another view
            // leaves the flag untouched.
            if (cliAction == "export")
            {
                cliActionComplete = true;
            }
            // In silent mode the form returns to the main view before the buttons swap. The swap
            // below still runs, so the export page shows Close if it is displayed again.
            if (silent)
            {
                ShowMainView();
            }

            // Cancel is replaced by Close once the export has finished.
            btnExportCancel.Hide();
            btnExportClose.Show();
        }


            /* VIEW - IMPORT FILES */

        public void setPBImportValue(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBImportValue), new object[] { _value });
                return;
            }
            
            // Unlike setPBExportingValue, negatives are not filtered here. Any value outside
            // Minimum..Maximum makes the ProgressBar setter throw, and through Invoke that
            // exception reaches the calling thread.
            pbImport.Value = _value;
        }


        public void setPBImportMax(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBImportMax), new object[] { _value });
                return;
            }

            // Same handling as setPBExportingMax: 0 gives Maximum 1 plus Marquee, and a later
            // nonzero total switches back to Blocks.
            if (_value == 0)
            {
                pbImport.Maximum = 1;
                pbImport.Style = ProgressBarStyle.Marquee;
                return;
            }
            else if (pbImport.Style == ProgressBarStyle.Marquee)
            {
                pbImport.Style = ProgressBarStyle.Blocks;
            }

            pbImport.Maximum = _value;
        }


        /// <summary>
        /// Marshals the import status text to the UI thread.
        /// </summary>
        public void setLblImport(string _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(setLblImport), new object[] { _value });
                return;
            }

            lblImport.Text = _value;
        }

        public void setImportViewAsDone()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setImportViewAsDone));
                return;
            }
            
            // Import counterpart of setExportViewAsDone. It flags completion only for the import
            // action and returns to the main view in silent mode before swapping Cancel for Close.
            if (cliAction == "import")
            {
                cliActionComplete = true;
            }
            if (silent)
            {
                ShowMainView();
            }


            btnImportCancel.Hide();
            btnImportClose.Show();
        }


            /* VIEW - MIGRATE MYSQL */
        public void setPBMigrateExportValue(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBMigrateExportValue), new object[] { _value });
                return;
            }
            
            // The value must lie within the bar's current Minimum..Maximum, or the setter throws.
            pbMigrateExport.Value = _value;
        }


        public void setPBMigrateExportMax(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBMigrateExportMax), new object[] { _value });
                return;
            }
            
            pbMigrateExport.Maximum = _value;

            // For 0, the Maximum just assigned is overridden to 1 and the bar goes to Marquee. Any
            // other total leaves Marquee if needed and ends with Maximum equal to the total.
            if (_value == 0)
            {
                pbMigrateExport.Maximum = 1;
                pbMigrateExport.Style = ProgressBarStyle.Marquee;
                return;
            }
            else if (pbMigrateExport.Style == ProgressBarStyle.Marquee)
            {
                pbMigrateExport.Style = ProgressBarStyle.Blocks;
            }

            pbMigrateExport.Maximum = _value;
        }


        /// <summary>
        /// Marshals the migration export status text to the UI thread.
        /// </summary>
        public void setLblMigrateExport(string _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(setLblMigrateExport), new object[] { _value });
                return;
            }
            
            lblMigrateExport.Text = _value;
        }


        public void setPBMigrateImportValue(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBMigrateImportValue), new object[] { _value });
                return;
            }

            
            // The migration import bar takes the value as given, so it must lie within the current
            // Minimum..Maximum.
            pbMigrateImport.Value = _value;
        }


        public void setPBMigrateImportMax(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPBMigrateImportMax), new object[] { _value });
                return;
            }
            
            // 0 means an unknown total, which gives Maximum 1 and Marquee. A nonzero total
            // restores Blocks and becomes the Maximum.
            if (_value == 0)
            {
                pbMigrateImport.Maximum = 1;
                pbMigrateImport.Style = ProgressBarStyle.Marquee;
                return;
            }
            else if (pbMigrateImport.Style == ProgressBarStyle.Marquee)
            {
                pbMigrateImport.Style = ProgressBarStyle.Blocks;
            }

            pbMigrateImport.Maximum = _value;
        }


        /// <summary>
        /// Marshals the migration import status text to the UI thread.
        /// </summary>
        public void setLblMigrateImport(string _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(setLblMigrateImport), new object[] { _value });
                return;
            }

            lblMigrateImport.Text = _value;
        }

        public void setMigrateViewAsDone()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setMigrateViewAsDone));
                return;
            }
            
            // The buttons swap first, so the migrate page reads as finished even though the form
            // moves on to the system check below.
            btnMigrateCancel.Hide();
            btnMigrateClose.Show();

            // In an interactive run the flag asks for a browser launch after the next system
            // check. It is set before ShowSystemCheckView, so it is already in place when that
            // view starts. Unlike the other done methods, cliActionComplete is not touched, and
            // the system check view is shown whether or not silent is set.
            if (!silent)
            {
                launchNPInBrowserAfterNextSystemCheck = true;
            }
            ShowSystemCheckView();
        }


        public void startMYSQLMigrate()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(startMYSQLMigrate));
                return;
            }
            
            // Marshals to the UI thread and delegates entirely to ShowMigrateMYSQLView.
            ShowMigrateMYSQLView();
        }


            /* VIEW - UNINSTALL */

        public void setPicUninstallService(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicUninstallService), new object[] { _value });
                return;
            }

            // Shared status codes apply: 1 loading, 2 done, 3 error, and anything else pending.
            switch (_value)
            {
                default:
                    // Pending
                    picUninstallService.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picUninstallService.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picUninstallService.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picUninstallService.Image = Properties.Resources.error;
                    break;
            }
        }
        /// <summary>
        /// Same status mapping and marshalling, for picUninstallDB.
        /// </summary>
        public void setPicUninstallDB(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicUninstallDB), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picUninstallDB.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picUninstallDB.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picUninstallDB.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picUninstallDB.Image = Properties.Resources.error;
                    break;
            }
        }
        /// <summary>
        /// Same status mapping and marshalling, for picUninstallFS.
        /// </summary>
        public void setPicUninstallFS(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicUninstallFS), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picUninstallFS.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picUninstallFS.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picUninstallFS.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picUninstallFS.Image = Properties.Resources.error;
                    break;
            }
        }
        /// <summary>
        /// Same status mapping and marshalling, for picUninstallClientService.
        /// </summary>
        public void setPicUninstallClientService(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicUninstallClientService), new object[] { _value });
                return;
            }

            switch (_value)
            {
                default:
                    // Pending
                    picUninstallClientService.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picUninstallClientService.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picUninstallClientService.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picUninstallClientService.Image = Properties.Resources.error;
                    break;
            }
        }
        /// <summary>
        /// Same status mapping and marshalling, for picUninstallClientFS.
        /// </summary>
        public void setPicUninstallClientFS(int _value)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<int>(setPicUninstallClientFS), new object[] { _value });
                return;
            }
            
            switch (_value)
            {
                default:
                    // Pending
                    picUninstallClientFS.Image = Properties.Resources.pending;
                    break;
                case 1:
                    // Loading
                    picUninstallClientFS.Image = Properties.Resources.loading;
                    break;
                case 2:
                    // Success
                    picUninstallClientFS.Image = Properties.Resources.done;
                    break;
                case 3:
                    // Failed
                    picUninstallClientFS.Image = Properties.Resources.error;
                    break;
            }
        }

        public void setUninstallViewAsReady()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setUninstallViewAsReady));
                return;
            }
            
            // Enables the start and close buttons on both the server and client uninstall pages,
            // then resets all five status icons to pending with code 0.
            btnUninstallStart.Enabled = true;
            btnUninstallClose.Enabled = true;
            btnUninstallClientStart.Enabled = true;
            btnUninstallClientClose.Enabled = true;
            // These nested setters already run on the UI thread here, so their InvokeRequired
            // check is false and they set the images directly.
            setPicUninstallService(0);
            setPicUninstallDB(0);
            setPicUninstallFS(0);
            setPicUninstallClientFS(0);
            setPicUninstallClientService(0);
        }

        public void setUninstallViewAsRunning()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setUninstallViewAsRunning));
                return;
            }

            // All four buttons are disabled while an uninstall runs. Neither page can be started
            // again or closed until setUninstallViewAsDone or setUninstallViewAsReady enables
            // them.
            btnUninstallStart.Enabled = false;
            btnUninstallClose.Enabled = false;
            btnUninstallClientStart.Enabled = false;
            btnUninstallClientClose.Enabled = false;
        }

        public void setUninstallViewAsDone()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setUninstallViewAsDone));
                return;
            }


            // Start stays disabled and only Close is enabled, so another uninstall needs
            // setUninstallViewAsReady first. The status icons keep their final images.
            btnUninstallStart.Enabled = false;
            btnUninstallClose.Enabled = true;
            btnUninstallClientStart.Enabled = false;
            btnUninstallClientClose.Enabled = true;

            // Flags the uninstall command line action complete, then in silent mode returns to the
            // main view, matching the export and import done methods.
            if (cliAction == "uninstall")
            {
                cliActionComplete = true;
            }
            if (silent)
            {
                ShowMainView();
            }
        }

            /* MAIN */

        public void setMainWinClose()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(setMainWinClose));
                return;
            }
            
            // Close is marshalled to the UI thread because a form must be closed from the thread
            // that created it.
            Close();
        }


        public void setUpdateInstallerStatus(string link)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(setUpdateInstallerStatus), new object[] { link });
                return;
            }

            // Four outcomes each show one group of the update controls: an empty string shows the
            // image and label, a URL shows the link, an Error: prefix shows the connection-problem
            // label, and any other text goes to lblUpdateInstaller. A null link skips this test
            // and reaches StartsWith, which throws, so callers must pass a string.
            if (link == "")
            {
                picInstallerUpdate.Show(); lblUpdateInstaller.Show();
                lblUpdateInstallerLink.Hide(); lblUpdateInstallBadInternet.Hide();
                return;
            }
            
            if (link.StartsWith("http://") || link.StartsWith("https://") || link.StartsWith("ftp://"))
            {
                UpdateInstallerURL = link;

                picInstallerUpdate.Hide(); lblUpdateInstaller.Hide();
                lblUpdateInstallerLink.Show(); lblUpdateInstallBadInternet.Hide();
                return;
            }
            
            // IndexOf(...) == 0 works as a prefix test. Substring(6) drops the six characters of
            // Error: and Trim removes surrounding spaces, so "Error: timed out" shows "timed out".
            if (link.IndexOf("Error:") == 0)
            {
                lblUpdateInstallBadInternet.Text = link.Substring(6).Trim();

                picInstallerUpdate.Hide(); lblUpdateInstaller.Hide();
                lblUpdateInstallerLink.Hide(); lblUpdateInstallBadInternet.Show();
                return;    
            }

            // Any other string is treated as a status message and shown as text.
            lblUpdateInstaller.Text = link;

            picInstallerUpdate.Hide(); lblUpdateInstaller.Show();
            lblUpdateInstallerLink.Hide(); lblUpdateInstallBadInternet.Hide();
        }


        public void showUpdateInstallerRequired()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(showUpdateInstallerRequired));
                return;
            }

            // The server installer URL is the default. Client and ClientService modes replace it,
            // and any other mode keeps the server URL.
            string url = LansaTia.Core.SERVER_INSTALLER_URL;
            switch (subinstaller)
            {
                case SubInstallerMode.Client:
                    url = LansaTia.Core.CLIENT_INSTALLER_URL;
                    break;
                case SubInstallerMode.ClientService:
                    url = LansaTia.Core.CLIENT_SERVICE_INSTALLER_URL;
                    break;
            }

            // Reuses setUpdateInstallerStatus, so the chosen URL is stored and shown as the link
            // when it starts with one of the accepted schemes.
            setUpdateInstallerStatus(url);

            // The modal Yes/No prompt runs on the UI thread. Yes opens the URL through the shell's
            // default handler and closes the form; No leaves the form open with the link visible.
            if (MessageBox.Show("This version of the LansaTia installer is out of date, and must be updated before installing or updating the LansaTia installation.\n\nDownload the new installer now?", "Installer Update Required!", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Process.Start(url);
                this.Close();
            }
        }


        private void afterInstallLicenseCheckFailed()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(afterInstallLicenseCheckFailed));
                return;
            }

            // In silent mode no message box reports the failure, but the controls below are still
            // reset so the license can be entered again.
            if (!silent)
            {
                MessageBox.Show("Check license number and try again.", "License Failed", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            // Restores the license entry state: the textbox and its label return, the check label
            // and progress bar hide, and Save and Cancel are enabled again. Both check flags are
            // cleared, so a later check starts with neither flag set.
            lblLicenseTextbox.Visible = true;
            lblCheckLicense.Visible = false;
            txbxLicense.Visible = true;
            pbCheckLicense.Visible = false;
            btnLicenseSave.Enabled = true;
            btnEnterLicenseCancel.Enabled = true;
            isInstallLicenseCheckRunning = false;
            isInstallLicenseCheckKilled = false;
        }


        private void afterInstallLicenseCheckSuccess()
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action(afterInstallLicenseCheckSuccess));
                return;
            }

            // Same control and flag reset as afterInstallLicenseCheckFailed, but without a
            // message. The reset happens before the view change, so the license page is ready if
            // shown again.
            lblLicenseTextbox.Visible = true;
            lblCheckLicense.Visible = false;
            txbxLicense.Visible = true;
            pbCheckLicense.Visible = false;
            btnLicenseSave.Enabled = true;
            btnEnterLicenseCancel.Enabled = true;
            isInstallLicenseCheckRunning = false;
            isInstallLicenseCheckKilled = false;
            // Moves on to the file system update view, passing false.
            ShowUpdateFileSystemView(false);
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Designer-created components are released only on an explicit Dispose (disposing
            // true) and only when the container exists. base.Dispose always runs, so the form's
            // own resources are released either way.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
