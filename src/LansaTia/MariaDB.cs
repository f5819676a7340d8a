using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Threading;

namespace LansaTia
{
    /// <summary>
    /// Controls the bundled MariaDB server in two modes: "single" runs mysqld as a user process,
    /// any other mode drives a Windows service.
    /// </summary>
    public static class MariaDB
    {

        /// <summary>
        /// Prefers the older "MySQLNorvofenLansaTia" service over "LansaTiaMySQLD" when both exist;
        /// returns null when neither exists or the service list cannot be read.
        /// </summary>
        public static ServiceController getMySQLService()
        {
            try
            {
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "MySQLNorvofenLansaTia");
                if (service != null) return service;

                return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "LansaTiaMySQLD");

            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// In single mode, starts mysqld only when no tracked process is alive. In service mode,
        /// waits out a pending stop, starts the service, then waits out a pending start.
        /// </summary>
        public static void startMySQL()
        {
            String mode = LansaTia.Installation.getInstallationMode();

            if (mode == "single")
            {
                // single / local data directory mode, spawn our own MariaDB process

                String ipath = LansaTia.Installation.InstallationPath;

                // skip if not yet installed...
                if (!File.Exists(ipath + @"mariadb-10.4.12-win32\bin\mysqld.exe")) return;

                // A process object that has already exited counts as not running, so a crashed
                // server gets started again.
                if ((LansaTia.Installation.mysqlUserProcess == null) || LansaTia.Installation.mysqlUserProcess.HasExited)
                {
                    LansaTia.Windows.ImpersonatePowerUser();
                    try
                    {
                        // Checked again after impersonation, because the files may be visible to
                        // one identity and not the other.
                        if (!File.Exists(ipath + @"mariadb-10.4.12-win32\bin\mysqld.exe")) return;
                        if (!Directory.Exists(ipath + @"mariadb-10.4.12-win32\data\")) LansaTia.Windows.CreateDirectory(ipath + @"mariadb-10.4.12-win32\data\");
                        // The system database is initialized only on first run, when the data
                        // folder has no mysql schema yet.
                        if (!Directory.Exists(ipath + @"mariadb-10.4.12-win32\data\mysql")
                            && File.Exists(ipath + @"mariadb-10.4.12-win32\bin\mysql_install_db.exe"))
                        {
                            LansaTia.Installation.mysqlUserProcess = new Process();
                            LansaTia.Installation.mysqlUserProcess.StartInfo.FileName = ipath + @"mariadb-10.4.12-win32\bin\mysql_install_db.exe";
                            LansaTia.Installation.mysqlUserProcess.StartInfo.RedirectStandardOutput = true;
                            LansaTia.Installation.mysqlUserProcess.StartInfo.RedirectStandardError = true;
                            LansaTia.Installation.mysqlUserProcess.StartInfo.UseShellExecute = false;
                            LansaTia.Installation.mysqlUserProcess.StartInfo.CreateNoWindow = true;
                            LansaTia.Installation.mysqlUserProcess.Start();
                            // Waits until initialization has ended, reading its output so that
                            // it cannot fill the pipes and block.
                            LansaTia.Installation.mysqlUserProcess.BeginOutputReadLine();
                            LansaTia.Installation.mysqlUserProcess.BeginErrorReadLine();
                            LansaTia.Installation.mysqlUserProcess.WaitForExit();
                            // if we are running as an administrator, reset the file ownership back to the administrator user only
                            if (LansaTia.Windows.IsAdministrator) LansaTia.Windows.ResetFilePermissions(System.Security.Principal.WindowsIdentity.GetCurrent(), new DirectoryInfo(ipath + @"mariadb-10.4.12-win32"));
                        }
                        // The InnoDB redo logs are deleted before a start, so a log size that does
                        // not match my.ini cannot stop the server from starting; but only after a
                        // clean shutdown: a server that crashed or was killed leaves its pid file
                        // in the data folder, and its redo logs are needed for the crash recovery.
                        bool cleanShutdown = Directory.GetFiles(ipath + @"mariadb-10.4.12-win32\data", "*.pid").Length == 0;
                        if (cleanShutdown && File.Exists(ipath + @"mariadb-10.4.12-win32\data\ib_logfile0")) File.Delete(ipath + @"mariadb-10.4.12-win32\data\ib_logfile0");
                        if (cleanShutdown && File.Exists(ipath + @"mariadb-10.4.12-win32\data\ib_logfile1")) File.Delete(ipath + @"mariadb-10.4.12-win32\data\ib_logfile1");

                        LansaTia.Installation.mysqlUserProcess = new Process();
                        LansaTia.Installation.mysqlUserProcess.StartInfo.FileName = ipath + @"mariadb-10.4.12-win32\bin\mysqld.exe";
                        LansaTia.Installation.mysqlUserProcess.StartInfo.Arguments = "--defaults-file=\"" + ipath + @"mariadb-10.4.12-win32\bin\my.ini""";
                        LansaTia.Installation.mysqlUserProcess.StartInfo.RedirectStandardOutput = true;
                        LansaTia.Installation.mysqlUserProcess.StartInfo.RedirectStandardError = true;
                        LansaTia.Installation.mysqlUserProcess.StartInfo.UseShellExecute = false;
                        LansaTia.Installation.mysqlUserProcess.StartInfo.CreateNoWindow = true;
                        LansaTia.Installation.mysqlUserProcess.Start();
                        // Only gives the server a head start; the wait ends after 1 second whether
                        // or not mysqld is ready.
                        LansaTia.Installation.mysqlUserProcess.WaitForExit(1000); // 500ms isn't enough for MariaDB
                    }
                    catch (Exception)
                    {
                        // Impersonation is undone on both the failure path and the success path,
                        // and the exception is rethrown to the caller.
                        LansaTia.Windows.UndoImpersonatePowerUser();
                        throw;
                    }
                    LansaTia.Windows.UndoImpersonatePowerUser();
                }
            }
            else
            {

                ServiceController service = getMySQLService();
                if (service == null) return;

                // MySQL Windows Service Mode activate NorvofenLansaTiaMySQL

                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StopPending); i++)
                {
                    // Status is not refreshed on the held object, so the service is looked up
                    // again on each pass. Each wait is capped at 300 × 100 ms, about 30 seconds.
                    service = getMySQLService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };

                // A start failure is ignored; callers find out through isMySQLRunning.
                if ((service.Status != ServiceControllerStatus.Running) && (service.Status != ServiceControllerStatus.StartPending))
                {
                    try
                    {
                        //Status is either Stopped or Paused
                        service.Start();
                        service.Refresh();
                    }
                    catch (Exception) { }
                }
                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StartPending); i++)
                {
                    service = getMySQLService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };
            }
            
        }

        /// <summary>
        /// In single mode, asks mysqladmin to shut the server down over TCP port 53306, then waits
        /// on every PID file in the data folder. In service mode, stops the service and waits up to
        /// about 30 seconds.
        /// </summary>
        public static void stopMySQL()
        {
            if (LansaTia.Installation.getInstallationMode() == "single")
            {
                String ipath = LansaTia.Installation.InstallationPath;
                if (!Directory.Exists(ipath + "mariadb-10.4.12-win32")) return;
                String mysqlExePath = ipath + "mariadb-10.4.12-win32\\" + "bin\\" + "mysqladmin.exe";
                if (File.Exists(mysqlExePath))
                {
                    LansaTia.Windows.ShellExec(mysqlExePath, "--host=127.0.0.1 --port=53306 -u root shutdown");
                }

                // PID protection
                try
                {
                    if (Directory.Exists(ipath + @"mariadb-10.4.12-win32\data"))
                    {
                        String[] PIDfiles = Directory.GetFiles(ipath + @"mariadb-10.4.12-win32\data", "*.pid");
                        foreach (String PIDfile in PIDfiles)
                        {
                            int PID;
                            // The PID file is deleted even when its contents do not parse as a
                            // number.
                            if (int.TryParse(System.IO.File.ReadAllText(PIDfile).Trim(), out PID))
                            {
                                try
                                {
                                    try
                                    {
                                        Process process = Process.GetProcessById(PID);
                                        // Checks the process name so that a reused PID belonging
                                        // to another program is not waited on.
                                        if ((process.ProcessName == "mysqld") && !process.HasExited)
                                        {
                                            // give it a chance to cleanly exit
                                            for (int i = 0; i < 100; i++) { Thread.Sleep(150); if (process.HasExited) break; }
                                            // Waits up to 100 × 150 ms, about 15 seconds. The
                                            // exception raised here is swallowed by the outer
                                            // catch, which keeps the PID file of the server that
                                            // still runs.
                                            if (!process.HasExited)
                                                throw new Exception("The system was unable to stop the MySQL process! A system restart my be required.");

                                        }
                                    }
                                    catch (ArgumentException) { } // invalid process id (a principle decendant of Exception)
                                    catch (InvalidOperationException) { } // no associated process found (a principle decendant of Exception)
                                    catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode == 5) LansaTia.Windows.ProcessAccessDenied = true; } // access denied // this is here only for completeness - we don't have any processes that aren't ours
                                }
                                catch (Exception) { continue; }
                            }
                            File.Delete(PIDfile);
                        }
                    }
                }
                catch (Exception) { }

                return;
            }

            {
                ServiceController service = getMySQLService();
                if (service == null) return;

                // MySQL Windows Service Mode stop NorvofenLansaTiaMySQL
                if ((service.Status != ServiceControllerStatus.Stopped) && (service.Status != ServiceControllerStatus.StopPending))
                {
                    try
                    {
                        service.Stop();
                        service.Refresh();
                    }
                    catch (Exception) { }
                }
                for (int i = 0; i < 300 && (service.Status == ServiceControllerStatus.StopPending); i++)
                {
                    service = getMySQLService();
                    if (service == null) return;
                    System.Threading.Thread.Sleep(100);
                };
            }
        }

        /// <summary>
        /// Removes the legacy service name. Service deletion happens only with administrator
        /// rights; otherwise the server is just stopped.
        /// </summary>
        public static void uninstallOldMySQL()
        {
            stopMySQL();
            if (LansaTia.Windows.IsAdministrator)
                LansaTia.Windows.ShellExec("SC", "DELETE \"MySQLNorvofenLansaTia\"");
        }

        public static void uninstallMySQL()
        {
            stopMySQL();
            if (LansaTia.Windows.IsAdministrator)
                LansaTia.Windows.ShellExec("SC", "DELETE \"LansaTiaMySQLD\"");
        }

        public static void installMySQL()
        {
            bool isServerMode = LansaTia.Installation.getInstallationMode() == "server";
            if (isServerMode)
            {
                String ipath = LansaTia.Installation.InstallationPath;
                if (!File.Exists(ipath + @"mariadb-10.4.12-win32\bin\mysqld.exe")) return;
                // Registers mysqld as the "LansaTiaMySQLD" service, using the same my.ini that
                // single mode uses.
                LansaTia.Windows.ShellExec(ipath +  @"mariadb-10.4.12-win32\bin\mysqld.exe", " --install \"LansaTiaMySQLD\" --defaults-file=\"" + ipath + @"mariadb-10.4.12-win32\bin\my.ini"""); // File existence verified at function start
                LansaTia.Windows.ShellExec(ipath + @"mariadb-10.4.12-win32\bin\mysql_install_db.exe", ""); // path included
            }
            // Runs in every mode, so in single mode this only starts the user process.
            startMySQL();
        }

        public static String getMySQLDumpPath()
        {
            String path = LansaTia.Installation.InstallationPath;
            String mysqlExePath = path + "mariadb-10.4.12-win32\\" + "bin\\" + "mysqldump.exe";

            ServiceController service = getMySQLService();
            // This compares DisplayName, while getMySQLService matches on ServiceName.
            if ((service != null) && (service.DisplayName == "MySQLNorvofenLansaTia"))
                mysqlExePath = path + "Apache\\" + "mysql\\" + "bin\\" + "mysqldump.exe";

            return mysqlExePath;
        }

        public static Process startMySQLDump()
        {
            // The -f flag keeps the dump going past errors. The caller owns the returned process
            // and must read its redirected output, otherwise a full pipe blocks mysqldump.
            string mysqlParams = "--host=127.0.0.1 --port=53306 --single-transaction -f -uroot lansatia";
            string mysqlExePath = getMySQLDumpPath();

            Process mysqlProcess = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo(mysqlExePath, mysqlParams);

            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;


            mysqlProcess.StartInfo = startInfo;
            mysqlProcess.Start();
            return mysqlProcess;
        }


        /// <summary>
        /// Drops every table in the lansatia schema whose name starts with "zzznp_", using a single
        /// DROP TABLE statement.
        /// </summary>
        public static void removeUpdateTables()
        {
            // In LIKE, "_" matches any single character, so names such as "zzznpX..." are selected
            // too.
            String sql = "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = 'lansatia' AND TABLE_NAME LIKE 'zzznp_%'";
            String result = mysqlExecSQL(sql);

            // Output is split per line. The TABLE_NAME header line is skipped, in case the client
            // prints column names.
            String[] tables = result.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            List<String> drop_tables = new List<String>();
            foreach (String tableName in tables)
            {
                String t = tableName.Trim();
                if (t.Length == 0) continue;
                if (t == "TABLE_NAME") continue;
                drop_tables.Add("`lansatia`.`" + t + "`");
            }
            // When no tables match, no DROP is sent, since an empty DROP TABLE list is a syntax
            // error.
            if (drop_tables.Count == 0) return;

            sql = "DROP TABLE " + String.Join(", ", drop_tables.ToArray()) + ";";
            mysqlExecSQL(sql);
        }

        public static String getMySQLEXEPath()
        {
            String path = Installation.InstallationPath;
            String mysqlExePath = path + "mariadb-10.4.12-win32\\" + "bin\\" + "mysql.exe";

            ServiceController service = getMySQLService();
            if ((service != null) && (service.DisplayName == "MySQLNorvofenLansaTia"))
                mysqlExePath = path + "Apache\\" + "mysql\\" + "bin\\" + "mysql.exe";

            return mysqlExePath;
        }

        public static Process startMySQLInput()
        {
            return startMySQLInput(true);
        }
        public static Process startMySQLInput(bool autoStartMysql)
        {
            if (autoStartMysql)
                startMySQL();

            string mysqlExePath = getMySQLEXEPath();

            // Returns null when the client executable is absent; callers must handle that.
            if (!System.IO.File.Exists(mysqlExePath)) return null;
            
            string mysqlParams = "--host=127.0.0.1 --port=53306 --default-character-set=utf8 -uroot"; // no password!
            
            Process mysqlProcess = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo(mysqlExePath, mysqlParams);
            
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;


            mysqlProcess.StartInfo = startInfo;
            mysqlProcess.Start();
            return mysqlProcess;
        }

        /// <summary>
        /// Pipes the SQL into the mysql client and returns its raw standard output. Returns "" when
        /// the client cannot be started. Error output is never read.
        /// </summary>
        public static String mysqlExecSQL(String sql)
        {
            return mysqlExecSQL(sql, true);
        }
        public static String mysqlExecSQL(String sql, bool autoStartMysql)
        {
            Process p = startMySQLInput(autoStartMysql);
            if (p == null) return "";

            // execute SQL statement
            p.StandardInput.Write(sql + ";\r\n"); 
            
            // close the input now, otherwise for some reason it continuously reads buffers out of this process one key at a time regardless of actual output.
            p.StandardInput.Close();

            // ReadToEnd blocks until the client closes its output, which happens only after it has
            // run all the input.
            string res = p.StandardOutput.ReadToEnd(); // results of the mysql 
            p.WaitForExit(1); // should come quickly ...
            p.Close();

            return res;
        }

        public static bool isNPDataBaseInstalled()
        {
            return isNPDataBaseInstalled(true);
        }
        /// <summary>
        /// Reports true when SHOW TABLES prints anything besides its header. Empty output, whether
        /// from a failed client or an empty schema, reports false.
        /// </summary>
        public static bool isNPDataBaseInstalled(bool autoStartMysql)
        {
            string sql = "USE LANSATIA; SHOW TABLES;";
            string mysqlResult = mysqlExecSQL(sql, autoStartMysql);
            // Removes only a CRLF-terminated header; a header ending in a bare LF would stay and
            // count as a table.
            mysqlResult = mysqlResult.Replace("Tables_in_lansatia\r\n", "");
            mysqlResult = mysqlResult.Trim(new char[] { '\n', '\r' });
            if (mysqlResult != "") return true;
            return false;
        }
        // Be careful, this function might return NULL!
        public static String getVersion()
        {
            String exeFilename = LansaTia.Installation.InstallationPath + "mariadb-10.4.12-win32\\" + "bin\\" + "mysqld.exe";
            if (!File.Exists(exeFilename)) // Binaries aren't installed (download in progress)
                return "";
            else
                return FileVersionInfo.GetVersionInfo(exeFilename).FileVersion;
        }
        /// <summary>
        /// In single mode, true only when a PID file in the data folder names a live process called
        /// "mysqld". In service mode, any state other than Stopped or StopPending counts as
        /// running.
        /// </summary>
        public static Boolean isMySQLRunning()
        {
            
            if (LansaTia.Installation.getInstallationMode() == "single")
            {
                // single / local data directory mode, spawn our own MariaDB process

                String ipath = LansaTia.Installation.InstallationPath;
                if (!Directory.Exists(ipath + "mariadb-10.4.12-win32")) return false; // no dice - not installed

                try
                {
                    // we can check for the mysqld.pid file, but also verify that the process exists
                    if (Directory.Exists(ipath + @"mariadb-10.4.12-win32\data"))
                    {
                        // we're looking for a process with an ID that exists
                        String[] PIDfiles = Directory.GetFiles(ipath + @"mariadb-10.4.12-win32\data", "*.pid");
                        foreach (String PIDfile in PIDfiles)
                        {
                            int PID;
                            if (int.TryParse(System.IO.File.ReadAllText(PIDfile).Trim(), out PID))
                            {
                                try
                                {
                                    try
                                    {
                                        Process process = Process.GetProcessById(PID);
                                        if ((process.ProcessName == "mysqld") && !process.HasExited)
                                            return true;
                                    }
                                    catch (ArgumentException) { } // invalid process id (a principle decendant of Exception)
                                    catch (InvalidOperationException) { } // no associated process found (a principle decendant of Exception)
                                    catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode == 5) LansaTia.Windows.ProcessAccessDenied = true; } // access denied // this is here only for completeness - we don't have any processes that aren't ours
                                }
                                catch (Exception) { }
                            }
                        }                        
                    }
                }
                catch (Exception){}

                // cannot find an existing process of MariaDB running
                return false;
            }

            {
                ServiceController service = getMySQLService();
                if (service == null) 
                    return false; // no dice - not installed
            
                if ((service.Status != ServiceControllerStatus.Stopped) && (service.Status != ServiceControllerStatus.StopPending)) return true;
                return false;
            }


        }
    }
}
