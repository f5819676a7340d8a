/*
 * Runs the built installer end to end, each test in a fresh TempHome whose HOME, XDG config folder
 * and machine registry all lie in a temporary folder, and checks the exit code, the console output
 * and the files, ports, processes and database rows it leaves behind. Most runs go through
 * TempHome.Run, which waits for the process and collects both stdout and stderr. Tests that must
 * act while the installer is still running use TempHome.Start and read the output themselves.
 * Several tests install first and then run a second job against that installation, so the order of
 * runs inside a test matters. Some tests also call into LansaTia from this process once
 * UseInThisProcess points it at the same home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// The installer's other jobs, each run as a user runs it on a home folder of its own.
    /// </summary>
    [Collection("Installer")]
    public class InstallerJobTests
    {
        [Fact]
        public void UpdateCheck_OnAnEmptyInstallation_FindsAnUpdate()
        {
            using (TempHome home = new TempHome())
            {
                RunResult run = home.Run("--update-check --accept-eula");

                Assert.Contains("IS_SOFTWARE_UPDATE_AVAILABLE:TRUE", run.Output);
                // On Linux a parent process sees only the low byte of an exit code, so the
                // installer's code 302 arrives as 302 & 0xff, which is 46.
                Assert.Equal(302 & 0xff, run.ExitCode);
            }
        }

        [Fact]
        public void Update_OnTheNightlyChannel_AppliesItsFilesAndDatabaseUpdate()
        {
            using (TempHome home = new TempHome())
            {
                // The update needs an existing installation, so the install must end with 0 first;
                // otherwise a failed install would look like a failed update.
                Assert.Equal(0, home.Run("--install --silent --accept-eula --no-dep-check").ExitCode);

                RunResult run = home.Run("--update --silent --no-dep-check --release-channel=nightly");

                // Passing run.ToString() as the message puts the exit code and the full output
                // into the failure report.
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Contains("Updating LansaTia Server...", run.Output);
                Assert.Contains("Updating Database...", run.Output);
                Assert.Contains("'Nightly'", File.ReadAllText(home.InstallFile("www/includes/version.php")));
                // TempHome.Sql connects as root to the fixed MariaDB port and trims its output, so
                // a single value comes back as plain text such as 101.
                Assert.Equal("101", TempHome.Sql("SELECT definevalue FROM lansatia.serversetup WHERE definename = 'np_build'"));
                Assert.False(File.Exists(home.InstallFile("www/dbupdate.sql")), "dbupdate.php removes the applied update");
                Assert.False(File.Exists(home.InstallFile("www/install.php")), "an update does not bring back the web installer");
            }
        }

        [Fact]
        public void Uninstall_RemovesTheInstallationAndStopsItsServers()
        {
            using (TempHome home = new TempHome())
            {
                Assert.Equal(0, home.Run("--install --silent --accept-eula --no-dep-check").ExitCode);
                // This proves that the install really left Apache and MariaDB listening. The later
                // port checks then show that the uninstall stopped them, not that they never ran.
                Assert.True(Ports.Open(Ports.Apache) && Ports.Open(Ports.MariaDB));

                RunResult run = home.Run("--uninstall --silent --no-dep-check");

                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.False(Directory.Exists(home.InstallDir), run.Output);
                // Ports can stay open briefly after the uninstall exits, so the check polls every
                // 100 ms for up to ten seconds.
                Assert.True(Wait.Until(() => !Ports.Open(Ports.Apache) && !Ports.Open(Ports.MariaDB) && !Ports.Open(Ports.ClientService), 10000));
            }
        }

        [Fact]
        public void ClientSubinstaller_InstallsTheClient_AndStartsItWithTheGivenArguments()
        {
            using (TempHome home = new TempHome())
            {
                // Run takes a shell-quoted command line, so the single quotes keep
                // --start-client-after-install together with its value as one argument.
                RunResult run = home.Run("--subinstaller=client --install --silent --accept-eula --no-dep-check '--start-client-after-install=--open=sales'");

                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.True(File.Exists(home.InstallFile("client/.installed")));
                Assert.Contains("Launching LansaTia Client...", run.Output);
                string log = home.InstallFile("client/client.log");
                Assert.True(Wait.Until(() => File.Exists(log), 10000));
                // The client writes its arguments to this log. The expected text is the value
                // given after --start-client-after-install=, with --no-client-update placed in
                // front of it.
                Assert.Equal("--no-client-update --open=sales", File.ReadAllText(log).Trim());
                Assert.NotEmpty(System.Diagnostics.Process.GetProcessesByName("LansaTia Client"));

                // A client that closes when asked is stopped without an error, as an update stops it.
                // (This process sees the exit of the helper it started itself.)
                home.UseInThisProcess();
                Client.Stop();
                // UseShellExecute false starts the client binary directly, as a child of this test
                // process.
                using (System.Diagnostics.Process client = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(home.InstallFile("client/LansaTia Client")) { UseShellExecute = false }))
                {
                    // Waiting for the process name makes sure that Client.Stop finds a running
                    // client to close.
                    Assert.True(Wait.Until(() => System.Diagnostics.Process.GetProcessesByName("LansaTia Client").Length > 0, 10000));
                    Client.Stop();
                }

                // An installation under the old executable name counts as installed.
                File.Move(home.InstallFile("client/LansaTia Client.exe"), home.InstallFile("client/client.exe"));
                Assert.True(Client.isInstalled());
            }
        }

        [Fact]
        public void ClientServiceSubinstaller_InstallsAndUninstallsTheService()
        {
            using (TempHome home = new TempHome())
            {
                RunResult install = home.Run("--subinstaller=clientservice --install --silent --accept-eula --no-dep-check");

                Assert.True(install.ExitCode == 0, install.ToString());
                Assert.True(ClientService.isNPClientServiceActive(home.InstallFile("clientservice/")));
                // The page text shows that the installed service answers on its HTTP prefix, not
                // just that some process holds the port.
                Assert.Contains("LansaTia Client Service", new WebClient().DownloadString(ClientService.CLIENT_SERVICE_HTTP_PREFIX));

                // With its process stopped, the installed service is started again before its
                // panel asks about it, so the panel offers Update.
                home.UseInThisProcess();
                ClientService.stopNPClientService();
                Assert.True(Wait.Until(() => !Ports.Open(Ports.ClientService), 10000));
                // FormHost builds the form on its own STA thread and runs this setup before
                // Application.Run, so both flags are set before Start is called.
                using (FormHost form = new FormHost(f => { f.nodepcheck = true; f.subinstaller = PelraNix.frmMain.SubInstallerMode.ClientService; }))
                {
                    form.OnUI(() => form.Form.Start());
                    // Every control read is invoked onto the form's thread through OnUI. The wait
                    // is 30 seconds because the service is started again before the panel appears.
                    Assert.True(Wait.Until(() => form.OnUI(() => form.Field<Panel>("panelMainClientService").Visible), 30000), "no client service panel");
                    // The text is compared exactly, including its three leading spaces.
                    Assert.Equal("   Update Client Service", form.OnUI(() => form.Field<Button>("btnNPClientServiceUpdate").Text));
                    Assert.True(form.OnUI(() => form.Field<Button>("btnNPClientServiceUninstall").Enabled));
                }

                RunResult uninstall = home.Run("--subinstaller=clientservice --uninstall --silent --accept-eula --no-dep-check");

                Assert.True(uninstall.ExitCode == 0, uninstall.ToString());
                Assert.False(Directory.Exists(home.InstallFile("clientservice")));
                Assert.True(Wait.Until(() => !Ports.Open(Ports.ClientService), 10000));
            }
        }

        [Fact]
        public void RequirementsCheck_InstallsVisualCpp_AndTheNextRunFindsIt()
        {
            using (TempHome home = new TempHome())
            {
                // MONO_REGISTRY_PATH points at home.Dir/machine-registry, so the machine registry
                // keys written by the Visual C++ install appear here as folders.
                string registry = Path.Combine(home.Dir, "machine-registry/LocalMachine/software/microsoft/windows/currentversion/uninstall");
                // With no arguments the installer opens its window and runs the requirements
                // check. The test polls for both keys for up to a minute.
                using (System.Diagnostics.Process window = home.Start(""))
                {
                    bool installed = Wait.Until(() => Directory.Exists(registry + "/vcredist.x64") && Directory.Exists(registry + "/vcredist.x86"), 60000);
                    // The window is killed before the assert, so it is not left running when the
                    // keys never appear.
                    window.Kill();
                    Assert.True(installed, "the Visual C++ stand-in was not installed");
                }

                RunResult run = home.Run("--systemcheck --silent --accept-eula");

                // Run joins output lines with AppendLine, whose line ending is \n under Linux, so
                // the two messages must appear as consecutive lines.
                Assert.Contains("Checking Visual C++ Installation\nVisual C++ Verified\n", run.Output);
            }

            // A silent installation installs it beside the server's installation, which goes on to its end.
            using (TempHome home = new TempHome())
            {
                // A fresh home has no Visual C++, and without --no-dep-check the requirements
                // check runs, so this install has to put it in place itself.
                RunResult install = home.Run("--install --silent --accept-eula");

                Assert.True(install.ExitCode == 0, install.ToString());
                Assert.Contains("Installing VC++...", install.Output);
                Assert.EndsWith("System Checks Passed", install.Output.Trim());
            }
        }

        [Fact]
        public void PHPComponentsNotReady_RegisterTheInstallerToResumeAfterTheNextSignIn()
        {
            using (TempHome home = new TempHome())
            {
                // The helper ends the PHP wait through the progress server and returns the output
                // followed by the exit code.
                string first = InstallUntilPHPIsFoundNotReady(home, "--install --silent --accept-eula --no-dep-check");

                Assert.Contains("PHP components not ready (mysqli). Requesting a restart.", first);
                // The current user's registry lives under the home's .mono folder, and the RunOnce
                // values are stored there as XML.
                string runOnce = File.ReadAllText(Path.Combine(home.Dir, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/runonce/values.xml"));
                Assert.Contains("name=\"LansaTiaInstallerResume\"", runOnce);
                string resumeArguments = "--install --resume --accept-eula --subinstaller=server --release-channel=Stable";
                // The leading space and the trailing < place these arguments at the end of the
                // stored value, just before the XML closing tag.
                Assert.Contains(" " + resumeArguments + "<", runOnce);

                // The resumed run (which gets a file again, so that it reaches the web installer)
                // gives up instead of asking for another restart.
                File.Delete(home.InstallFile("www/np_install.php"));
                string resumed = InstallUntilPHPIsFoundNotReady(home, resumeArguments + " --silent --no-dep-check");

                Assert.Contains("PHP components still not ready after resume (mysqli). Stopping.", resumed);
                // The helper appends "Exit code" and the code after the output, so the resumed run
                // must end with code 28.
                Assert.Contains("Exit code 28", resumed);
            }
        }

        /// <summary>
        /// Runs the installer with a PHP that loads no mysqli (no configuration folder), so the web
        /// installer's phase 1 answers "not ready", and ends the two-minute wait for it through the
        /// installer progress server's stop. The output, and the exit code as its last line.
        /// </summary>
        private static string InstallUntilPHPIsFoundNotReady(TempHome home, string arguments)
        {
            StringBuilder output = new StringBuilder();
            // An empty PHP_INI_SCAN_DIR leaves PHP without its extra ini folder.
            // --enable-installer-progress starts the server whose /stop ends the wait.
            using (System.Diagnostics.Process install = home.Start(arguments + " --enable-installer-progress", new Dictionary<string, string> { { "PHP_INI_SCAN_DIR", "" } }))
            {
                // Read under the lock: the output handler appends while the run goes on.
                Func<string> text = () => { lock (output) return output.ToString(); };
                install.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                // The handler is attached before reading starts, so no line is lost.
                install.BeginOutputReadLine();
                Assert.True(Wait.Until(() => text().Contains("Waiting for PHP components to load (mysqli)..."), 60000), text());
                // /stop is sent only after the waiting message appears, so the run has already
                // reached the wait it is meant to end.
                new WebClient().DownloadString("http://127.0.0.1:" + Ports.InstallerProgress + "/stop");
                // The timed wait fails the test if /stop does not end the run. The untimed
                // WaitForExit after it waits for the asynchronous output handlers to finish, so
                // the returned text is complete.
                Assert.True(install.WaitForExit(60000), text());
                install.WaitForExit();
                return text() + "Exit code " + install.ExitCode;
            }
        }

        [Fact]
        public void InstallerProgressServer_ReportsAnInstallInProgress_AndStopsIt()
        {
            using (TempHome home = new TempHome())
            using (System.Diagnostics.Process install = home.Start("--install --silent --accept-eula --no-dep-check --enable-installer-progress"))
            {
                string url = "http://127.0.0.1:" + Ports.InstallerProgress + "/";
                string progress = null;
                // The server may not be listening yet. Each WebException is swallowed and the
                // request is retried every 100 ms for up to 30 seconds.
                Assert.True(Wait.Until(() =>
                {
                    try { progress = new WebClient().DownloadString(url + "get"); } catch (WebException) { }
                    return progress != null;
                }, 30000), "no progress server");

                // The /get reply is matched as raw text, and its values are quoted strings; the
                // /stop reply below carries success as a bare number.
                Assert.Contains("\"success\":\"1\"", progress);
                Assert.Contains("\"isActive\":\"1\"", progress);
                Assert.Contains("\"installURL\":\"http://127.0.0.1:50080/\"", progress);

                Assert.Contains("\"success\": 1", new WebClient().DownloadString(url + "stop"));
                Assert.True(install.WaitForExit(60000), "the installer did not stop");
                // Once the installer has exited, nothing listens on the progress port any more.
                Assert.False(Ports.Open(Ports.InstallerProgress));
            }
        }
    }
}
