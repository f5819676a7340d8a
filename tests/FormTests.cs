using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using PelraNix;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// The jobs that only the window offers, through frmMain in this process.
    /// </summary>
    [Collection("Installer")]
    public class FormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from an empty home of
        /// its own.
        /// </summary>
        private readonly TempHome home = new TempHome();

        public FormTests()
        {
            home.UseInThisProcess();
        }

        public void Dispose()
        {
            home.Dispose();
        }

        [Fact]
        public void Settings_ListTheServersPHPVersions_AndStoreTheChosenChannel()
        {
            using (FormHost form = new FormHost())
            {
                form.Click("btnSettings");
                ComboBox php = form.Field<ComboBox>("cbPHPVersion");
                // The PHP list is loaded in the background. The combo counts as loaded once it is
                // enabled and holds more than its "Default" entry, checked for up to 30 seconds.
                Assert.True(Wait.Until(() => form.OnUI(() => php.Enabled && php.Items.Count > 1), 30000), "the PHP versions were not loaded");
                string[] labels = form.OnUI(() => php.Items.Cast<object>().Select(i => i.ToString()).ToArray());
                Assert.Equal("Default", labels[0]);
                Assert.Matches(@"^PHP \d+\.\d+\.\d+$", labels[1]);

                form.OnUI(() =>
                {
                    // Choosing "Beta" in the window must be stored as the channel name "nightly",
                    // as the assertion after saving shows.
                    form.Field<ComboBox>("cbReleaseChannel").SelectedItem = "Beta";
                    php.SelectedIndex = 1;
                });
                form.Click("btnSaveSettings");

                Assert.Equal("nightly", Installation.getReleasechannel());
                Assert.Equal(((PHPVersionComboBoxSelectItem)form.OnUI(() => php.Items[1])).phpverion, Installation.getUserSelectedPHPVersion());
                // Saving returns the window to its main panel.
                Assert.True(form.OnUI(() => form.Field<Panel>("panelMain").Visible));
            }

            // Offline, the settings still end their loading state.
            string api = Core.API_URL;
            // Nothing listens on port 1, so the settings requests fail at once. The check below
            // proves the loading state still ends, with both the combo and the save button enabled
            // again.
            Core.API_URL = "http://127.0.0.1:1/api.php";
            try
            {
                using (FormHost form = new FormHost())
                {
                    form.Click("btnSettings");
                    Assert.True(Wait.Until(() => form.OnUI(() => form.Field<ComboBox>("cbPHPVersion").Enabled && form.Field<Button>("btnSaveSettings").Enabled), 30000), "still loading");
                }
            }
            finally
            {
                Core.API_URL = api;
            }
        }

        [Fact]
        public void InstallerUpdateCheck_LinksTheNewerInstallerTheServerReports()
        {
            using (FormHost form = new FormHost(f => f.nodepcheck = true))
            {
                // Start must run on the UI thread. nodepcheck was set by the FormHost callback
                // before the form is used.
                form.OnUI(() => form.Form.Start());

                Assert.True(Wait.Until(() => form.OnUI(() => form.Field<LinkLabel>("lblUpdateInstallerLink").Visible), 30000), "no installer link");
                // The link points at the installer download URL with the running version and the
                // URL-escaped OS string as query values.
                Assert.Equal(Core.SERVER_INSTALLER_URL + "?v=" + frmMain.VersionNumber + "&os=" + Uri.EscapeDataString(Environment.OSVersion.ToString()), form.Form.UpdateInstallerURL);
            }
        }

        [Fact]
        public void Eula_FromAServerThatCannotBeReached_ShowsTheError()
        {
            string url = Core.INSTALLER_EULA_URL;
            Core.INSTALLER_EULA_URL = "http://127.0.0.1:1/";
            try
            {
                using (FormHost form = new FormHost())
                {
                    // ShowEULA is private and is called by reflection. Its failed download must
                    // put the error text in the box and leave the accept button disabled.
                    form.OnUI(() => Private.Call(form.Form, "ShowEULA"));

                    Assert.True(Wait.Until(() => form.OnUI(() => form.Field<TextBox>("txbxEULA").Text) == "ERROR: Check internet connection!", 30000));
                    Assert.False(form.OnUI(() => form.Field<Button>("btnAcceptEULA").Enabled));
                }
            }
            finally
            {
                Core.INSTALLER_EULA_URL = url;
            }
        }

        [Fact]
        public void ImportOfAnArchiveWithoutADatabase_ShowsTheErrorDialog()
        {
            // The archive holds only an uploads entry and no .sql file.
            string archive = Path.Combine(home.Dir, "photos.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("uploads/photo.txt", "photo");
                zip.Save(archive);
            }
            using (FormHost form = new FormHost())
            {
                // The import runs on its own thread because the test has to watch for the error
                // dialog meanwhile. The test joins that thread only after closing the dialog.
                Thread import = new Thread(() => Private.Call(form.Form, "ImportFromSQL", (object)archive));
                import.Start();

                Form dialog = null;
                Assert.True(Wait.Until(() => (dialog = form.OnUI(() => Application.OpenForms.OfType<frmErrorDialog>().FirstOrDefault())) != null, 20000), "no error dialog");
                // The dialog's message is found by joining the Text of all its controls.
                string text = form.OnUI(() => string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                Assert.Contains("The backup archive does not contain a .sql file.", text);
                Assert.Contains("Import Error! The backup archive does not contain a .sql file.", form.OnUI(() => form.Field<Label>("lblImport").Text));

                form.OnUI(() => dialog.Close());
                Assert.True(import.Join(10000));
            }
        }
    }
}
