/*
 * Installs a server once for the whole test class through the InstalledServer fixture, then works
 * against that shared install. The tests check the version and update reports, SQL and zip export
 * and import, the rewriting of foreign dumps, the system check, the removal of update tables and
 * the detection of the login page. Every test shares one home and one lansatia database, and the
 * table lists compared are exact, so tests that add tables or views drop them again. Some tests
 * run the installer as a process; others call UseInThisProcess and drive frmMain or the static
 * classes directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// A server installed once, silently, on an empty home folder.
    /// </summary>
    public sealed class InstalledServer : IDisposable
    {
        public readonly TempHome Home = new TempHome();
        public readonly RunResult Install;

        /// <summary>
        /// As an IClassFixture, this constructor runs once before the first test of the class, and
        /// Dispose runs after the last.
        /// </summary>
        public InstalledServer()
        {
            Install = Home.Run("--install --silent --accept-eula --no-dep-check");
        }

        public void Dispose()
        {
            Home.Dispose();
        }
    }

    /// <summary>
    /// The jobs that work on an installed server, and the rules they rest on.
    /// </summary>
    [Collection("Installer")]
    public class InstalledServerTests : IClassFixture<InstalledServer>
    {
        private readonly InstalledServer server;
        private readonly TempHome home;

        public InstalledServerTests(InstalledServer server)
        {
            this.server = server;
            home = server.Home;
            // Every test first asserts that the shared install succeeded, with the whole run as
            // the message, so a failed install is reported in each test rather than as later,
            // puzzling failures.
            Assert.True(server.Install.ExitCode == 0, server.Install.ToString());
        }

        /// <summary>
        /// Returns the SHOW TABLES output of lansatia, which the tests compare as newline-separated
        /// names.
        /// </summary>
        private static string Tables()
        {
            return TempHome.Sql("SHOW TABLES FROM lansatia");
        }

        [Fact]
        public void Install_Silent_InstallsTheSchemaThroughTheWebInstaller_AndPassesTheSystemCheck()
        {
            Assert.Contains("Executing Schema Installation Script...", server.Install.Output);
            Assert.EndsWith("System Checks Passed", server.Install.Output.Trim());
            Assert.True(File.Exists(home.InstallFile("www/index.php")));
            Assert.False(File.Exists(home.InstallFile("www/install.php")), "the web installer removes itself");
            // In PHP's mysqli, the "p:" host prefix asks for a persistent connection.
            Assert.Contains("define('NP_HOST', 'p:127.0.0.1');", File.ReadAllText(home.InstallFile("www/includes/my_defines.php")));
            // The stored build 100 is the same number that --version reports below.
            Assert.Equal("100", TempHome.Sql("SELECT definevalue FROM lansatia.serversetup WHERE definename = 'np_build'"));
            Assert.Equal("1", TempHome.Sql("SELECT COUNT(*) FROM lansatia.zones"));
        }

        [Fact]
        public void Version_ReportsTheInstalledBuildChannelAndActiveDatabase()
        {
            RunResult run = home.Run("--version");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Version: 100\n", run.Output);
            Assert.Contains("Release Channel: Stable\n", run.Output);
            Assert.Contains("Mode: single\n", run.Output);
            Assert.Matches(@"MariaDB: \d+\.\d+\.\d+\.\d+ \(active\)\n", run.Output);
        }

        [Fact]
        public void UpdateCheck_AfterTheInstall_FindsNoUpdate()
        {
            RunResult run = home.Run("--update-check");

            Assert.Contains("IS_SOFTWARE_UPDATE_AVAILABLE:FALSE", run.Output);
            // Exit codes keep only their low 8 bits, so the 304 the installer returns for "no
            // update" arrives as 304 & 0xff = 48.
            Assert.Equal(304 & 0xff, run.ExitCode);
        }

        [Fact]
        public void Export_WritesADumpOfTheSchemaTables()
        {
            string file = Path.Combine(home.Dir, "export.sql");

            RunResult run = home.Run("--no-dep-check '--export=" + file + "'");

            Assert.True(run.ExitCode == 0, run.ToString());
            string dump = File.ReadAllText(file);
            foreach (string table in new[] { "serversetup", "users", "zones" })
            {
                Assert.Contains("CREATE TABLE `" + table + "`", dump);
            }
            Assert.Contains("'np_build','100'", dump);

            // mysqldump's error output, here one line for each of many broken views, is read
            // while the dump runs: the export ends and shows the errors.
            home.UseInThisProcess();
            // Holds " lansatia.zzzbroken0," through " lansatia.zzzbroken499,", so the finally
            // block can drop all 500 views in one statement once the last comma is trimmed.
            string views = string.Concat(Enumerable.Range(0, 500).Select(i => " lansatia.zzzbroken" + i + ","));
            // Each view selects from zzzgone, which is dropped at the end, so all 500 views are
            // broken and mysqldump reports an error for each one.
            TempHome.Sql("CREATE TABLE lansatia.zzzgone (id int);" + string.Concat(Enumerable.Range(0, 500).Select(i => "CREATE VIEW lansatia.zzzbroken" + i + " AS SELECT id FROM lansatia.zzzgone;")) + "DROP TABLE lansatia.zzzgone;");
            try
            {
                using (FormHost form = new FormHost())
                {
                    // The export runs on its own thread while this thread waits up to 60 seconds
                    // for the error dialog. Finding zzzbroken499, the last view, shows that the
                    // error output was read to its end.
                    new Thread(() => Private.Call(form.Form, "SaveExport", (object)file)).Start();
                    Form dialog = null;
                    Assert.True(Wait.Until(() => (dialog = form.OnUI(() => Application.OpenForms.OfType<PelraNix.frmErrorDialog>().FirstOrDefault())) != null, 60000), "the export did not end");
                    Assert.Contains("zzzbroken499", form.OnUI(() => string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text))));
                    form.OnUI(() => dialog.Close());
                }
            }
            finally
            {
                TempHome.Sql("DROP VIEW" + views.TrimEnd(',') + ";");
            }
        }

        [Fact]
        public void Import_Sql_RestoresAnEmptiedDatabase()
        {
            string file = Path.Combine(home.Dir, "backup.sql");
            Assert.Equal(0, home.Run("--no-dep-check '--export=" + file + "'").ExitCode);
            // Dropping the whole database makes the restored table list come from the dump alone.
            TempHome.Sql("DROP DATABASE lansatia");

            RunResult run = home.Run("--no-dep-check '--import=" + file + "'");

            Assert.True(run.ExitCode == 0, run.ToString());
            Assert.Contains("Import Complete!", run.Output);
            Assert.Equal("serversetup\nusers\nzones", Tables());
        }

        [Fact]
        public void Import_Zip_RestoresTheDatabaseAndMergesItsUploads()
        {
            string sql = Path.Combine(home.Dir, "zipped.sql");
            Assert.Equal(0, home.Run("--no-dep-check '--export=" + sql + "'").ExitCode);
            string archive = Path.Combine(home.Dir, "backup.npb");
            using (ZipFile zip = new ZipFile())
            {
                // The empty folder name puts the .sql file at the root of the archive, next to its
                // uploads entry.
                zip.AddFile(sql, "");
                zip.AddEntry("uploads/logos/company.txt", "logo");
                zip.Save(archive);
            }
            TempHome.Sql("DROP DATABASE lansatia");

            RunResult run = home.Run("--no-dep-check '--import=" + archive + "'");

            Assert.True(run.ExitCode == 0, run.ToString());
            Assert.Equal("serversetup\nusers\nzones", Tables());
            // The archive's uploads entry lands under the installed www/uploads folder.
            Assert.Equal("logo", File.ReadAllText(home.InstallFile("www/uploads/logos/company.txt")));
        }

        [Fact]
        public void Import_RewritesForeignDefinersAndTheSourceDatabaseName()
        {
            string file = Path.Combine(home.Dir, "foreign.sql");
            // The dump comes from another database, shop_live, with a view whose DEFINER is a user
            // that does not exist here, and its row holds a non-ASCII name.
            File.WriteAllText(file,
                "CREATE DATABASE IF NOT EXISTS `shop_live`;\nUSE `shop_live`;\n" +
                "DROP TABLE IF EXISTS `orders`;\nCREATE TABLE `orders` (`id` int NOT NULL, `name` varchar(20));\n" +
                "INSERT INTO `shop_live`.`orders` VALUES (7, 'Müller');\n" +
                "/*!50001 CREATE ALGORITHM=UNDEFINED */\n/*!50013 DEFINER=`shopadmin`@`%` SQL SECURITY DEFINER */\n" +
                "/*!50001 VIEW `order_ids` AS select `shop_live`.`orders`.`id` AS `id` from `shop_live`.`orders` */;\n");

            RunResult run = home.Run("--no-dep-check '--import=" + file + "'");

            Assert.True(run.ExitCode == 0, run.ToString());
            Assert.Contains("Rewriting source DB name(s) to `lansatia`: shop_live", run.Output);
            // The umlaut coming back intact shows the dump's text encoding survives the import.
            Assert.Equal("7\tMüller", TempHome.Sql("SELECT id, name FROM lansatia.orders"));
            Assert.Equal("lansatia@127.0.0.1\tselect `lansatia`.`orders`.`id` AS `id` from `lansatia`.`orders`",
                TempHome.Sql("SELECT DEFINER, VIEW_DEFINITION FROM information_schema.VIEWS WHERE TABLE_NAME = 'order_ids'"));
            Assert.Equal("", TempHome.Sql("SHOW DATABASES LIKE 'shop_live'"));
            // These objects are dropped because other tests compare the exact table list of the
            // shared database.
            TempHome.Sql("DROP VIEW lansatia.order_ids; DROP TABLE lansatia.orders;");
        }

        [Fact]
        public void SystemCheck_Button_ShowsEveryCheckPassed()
        {
            home.UseInThisProcess();
            using (FormHost form = new FormHost())
            {
                form.Click("btnSystemCheck");

                string[] checks = { "picFileSystemAccess", "picHTTPInstalled", "picHTTPActive", "picMySQLInstalled", "picMySQLActive" };
                Assert.True(Wait.Until(() => form.OnUI(() => checks.All(c => form.Field<PictureBox>(c).Image == PelraNix.Properties.Resources.done)), 60000),
                    string.Join(", ", checks.Select(c => c + "=" + (form.OnUI(() => form.Field<PictureBox>(c).Image) == PelraNix.Properties.Resources.done))));
                Assert.True(form.OnUI(() => form.Field<Panel>("panelSystemCheck").Visible));
            }
        }

        [Fact]
        public void RemoveUpdateTables_DropsTheUpdateTablesOnly()
        {
            home.UseInThisProcess();
            // zzznpXcache differs from zzznp_orders only where the other has '_'. Both are
            // expected to be removed, while zzzother must stay.
            TempHome.Sql("CREATE TABLE lansatia.zzznp_orders (id int); CREATE TABLE lansatia.zzznpXcache (id int); CREATE TABLE lansatia.zzzother (id int);");

            MariaDB.removeUpdateTables();

            Assert.Equal("serversetup\nusers\nzones\nzzzother", Tables());
            // zzzother is dropped so the exact table lists of other tests still hold.
            TempHome.Sql("DROP TABLE lansatia.zzzother");
        }

        [Fact]
        public void DetectLansaTiaAtURL_RecognisesTheLoginPageOnly()
        {
            Assert.True(Network.DetectLansaTiaAtURL(Core.LOCAL_NP_URL));
            // A page under the same site and a closed port are both rejected; only the login page
            // counts.
            Assert.False(Network.DetectLansaTiaAtURL(Core.LOCAL_NP_URL + "includes/version.php"));
            Assert.False(Network.DetectLansaTiaAtURL("http://127.0.0.1:1/"));
        }
    }
}
