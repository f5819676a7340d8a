/*
 * Runs the built installer as a separate process in a fresh temporary home for each test, then
 * checks its printed output, its exit code, the files it leaves and the update server's log. Being
 * in the "Installer" collection, these tests run one at a time with the other installer tests
 * rather than in parallel with them.
 */
using System.IO;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// The command line, parsed by frmMain.GetCLILaunchedForm, through the built installer.
    /// </summary>
    [Collection("Installer")]
    public class CommandLineTests
    {
        [Fact]
        public void Help_PrintsTheOptionList()
        {
            using (TempHome home = new TempHome())
            {
                RunResult run = home.Run("--help");

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("== LansaTia Installer - Help Text ==", run.Output);
                Assert.Contains("--install -i", run.Output);
                Assert.Contains("--import={*.sql}", run.Output);
                Assert.Contains("--set-install-mode={server|single}", run.Output);
                Assert.Contains("--enable-installer-progress", run.Output);
            }
        }

        [Fact]
        public void SilentInstall_WithoutTheAcceptedEula_IsRefused()
        {
            using (TempHome home = new TempHome())
            {
                RunResult run = home.Run("--install --silent --no-dep-check");

                Assert.Contains("You must review and accept the EULA, and then set --accept-eula ( " + Stage.ServerUrl + "api.php?cmd=GetEULA )", run.Output);
                // With no "Action:" line, the refusal came before any action was chosen. With no
                // www/index.php, nothing was installed.
                Assert.DoesNotContain("Action:", run.Output);
                Assert.False(File.Exists(home.InstallFile("www/index.php")));
            }
        }

        [Fact]
        public void SetInstallMode_IsRoutedToTheModeChange_WhichNeedsAdministratorRights()
        {
            using (TempHome home = new TempHome())
            {
                RunResult run = home.Run("--set-install-mode=server --silent --accept-eula --no-dep-check");

                Assert.Contains("Action: set_install_mode", run.Output);
                Assert.Contains("Administrator Rights Are Required!", run.Output);
                // The Action line shows the option reached the mode change, and the rights check
                // then stops it with exit code 8.
                Assert.Equal(8, run.ExitCode);
            }
        }

        [Fact]
        public void ShortFlags_QuotedValues_AndValuesHoldingEqualsSigns_AreParsed()
        {
            using (TempHome home = new TempHome())
            {
                // -c is --update-check; the value of --update-request-append is split from its
                // name at the first '=' only and loses its outer quotes and leading '&'; "BETA"
                // is stored as the nightly channel.
                RunResult run = home.Run("-c --accept-eula '--update-request-append=\"&probe=a=b\"' --release-channel=BETA");

                Assert.Contains("Action: update", run.Output);
                Assert.Contains("IS_SOFTWARE_UPDATE_AVAILABLE:", run.Output);
                // The server log line holds the request's path and query followed by " -> ". The
                // trailing space in the next check therefore proves that probe=a=b, with its inner
                // '=' kept, ends the query after the fixed hcuid value.
                Assert.Contains("cmd=UpdateFilesystem", Stage.ServerLog);
                Assert.Contains("&hcuid=600468329&probe=a=b ", Stage.ServerLog);
                Assert.Contains("return \"nightly\";", File.ReadAllText(home.InstallFile("www/uploads/releasechannel.php")));
            }
        }
    }
}
