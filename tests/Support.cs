using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelraNix;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// Every test shares the update server stand-in and the fixed ports of the installed servers,
    /// so they all run in one collection, one after another.
    /// </summary>
    [CollectionDefinition("Installer")]
    public class InstallerCollection : ICollectionFixture<Stage>
    {
    }

    /// <summary>
    /// The built installer and the update server stand-in, started once on a port of its own. It
    /// reports a newer installer version than the built one, so the self-update check has
    /// something to find.
    /// </summary>
    public class Stage : IDisposable
    {
        public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public static readonly string Installer = Path.Combine(Out, "bin", "LansaTia Windows Installer.exe");
        public const int ServerPort = 18490;
        public static readonly string ServerUrl = "http://127.0.0.1:" + ServerPort + "/";
        public static readonly Version NewerInstallerVersion = new Version(1, 0, 1, 0);

        private static readonly StringBuilder serverLog = new StringBuilder();
        private readonly Process server;

        public Stage()
        {
            // Core reads it when it is first used, in this process and in every installer run.
            Environment.SetEnvironmentVariable("LANSATIA_SERVER_URL", ServerUrl);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "updateserver", "UpdateServer.exe") + "\" --port=" + ServerPort + " --installer-version=" + NewerInstallerVersion);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            Assert.True(Wait.Until(() => Ports.Open(ServerPort), 20000), "the update server stand-in did not start");
        }

        /// <summary>The requests the update server stand-in has logged so far.</summary>
        public static string ServerLog
        {
            get { lock (serverLog) return serverLog.ToString(); }
        }

        public void Dispose()
        {
            try { server.Kill(); } catch (Exception) { }
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    public static class Ports
    {
        public const int Apache = 50080, MariaDB = 53306, ClientService = 50081, InstallerProgress = 18847;

        public static bool Open(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public class RunResult
    {
        public int ExitCode;
        public string Output;

        public override string ToString()
        {
            return "exit code " + ExitCode + ":\n" + Output;
        }
    }

    /// <summary>
    /// An empty home folder, with a machine registry of its own, to run the installer in as a user
    /// would (README's start command). Whatever the installer started from its installation folder
    /// there is stopped at the end.
    /// </summary>
    public sealed class TempHome : IDisposable
    {
        public readonly string Dir;

        public TempHome()
        {
            Dir = Path.Combine(Path.GetTempPath(), "lansatia-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
        }

        public string ConfigDir { get { return Path.Combine(Dir, ".config"); } }
        public string InstallDir { get { return Path.Combine(ConfigDir, "Norvofen", "LansaTia"); } }
        public string InstallFile(string relative) { return Path.Combine(InstallDir, relative); }

        /// <summary>
        /// Runs the installer with the arguments (a shell-quoted command line) and waits for it.
        /// </summary>
        public RunResult Run(string arguments, int timeoutMs = 180000, Dictionary<string, string> environment = null)
        {
            using (Process process = Start(arguments, environment))
            {
                StringBuilder output = new StringBuilder();
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch (Exception) { }
                    lock (output) Assert.Fail("'" + arguments + "' did not end within " + timeoutMs + " ms:\n" + output);
                }
                process.WaitForExit();
                lock (output) return new RunResult { ExitCode = process.ExitCode, Output = output.ToString() };
            }
        }

        public Process Start(string arguments, Dictionary<string, string> environment = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "'" + Stage.Installer + "' " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Dir;
            start.EnvironmentVariables["HOME"] = Dir;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigDir;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "machine-registry");
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return Process.Start(start);
        }

        /// <summary>Runs SQL with Debian's client against the installed MariaDB; tab-separated rows.</summary>
        public static string Sql(string sql)
        {
            ProcessStartInfo start = new ProcessStartInfo("mariadb", "--host=127.0.0.1 --port=" + Ports.MariaDB + " -uroot -N");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(sql);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
                return output.Trim();
            }
        }

        /// <summary>
        /// Points this test process's own calls into LansaTia (Installation, MariaDB, frmMain)
        /// at this home's installation.
        /// </summary>
        public void UseInThisProcess()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            Installation.ResetInstallationPath();
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern long readlink(string path, byte[] buffer, ulong size);

        /// <summary>The target of a symbolic link, or null.</summary>
        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            long length = readlink(path, buffer, (ulong)buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        public void Dispose()
        {
            string prefix = Dir + "/";
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid)) continue;
                try
                {
                    string exe = ReadLink(proc + "/exe");
                    if (exe != null && exe.StartsWith(prefix)) Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
            // The servers' own children end with them; their ports are free once they have.
            Wait.Until(() => !Ports.Open(Ports.Apache) && !Ports.Open(Ports.MariaDB) && !Ports.Open(Ports.ClientService), 20000);
            try { Directory.Delete(Dir, true); } catch (Exception) { }
            // Mono has no Startup folder, so the client service's autostart shortcut lands in "/".
            string autostart = "/LansaTia Client Service.lnk";
            try { if (File.ReadAllText(autostart).Contains(Dir)) File.Delete(autostart); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The main form in this test process, on a UI thread of its own, driven the way its buttons
    /// drive it.
    /// </summary>
    public sealed class FormHost : IDisposable
    {
        private readonly Thread thread;
        public frmMain Form { get; private set; }

        public FormHost(Action<frmMain> setup = null)
        {
            Exception error = null;
            ManualResetEvent created = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                try
                {
                    Form = new frmMain();
                    if (setup != null) setup(Form);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                created.Set();
                if (error == null) Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            created.WaitOne();
            if (error != null) throw error;
            Assert.True(Wait.Until(() => Form.IsHandleCreated, 10000), "the form was not shown");
        }

        public T Field<T>(string name)
        {
            return (T)typeof(frmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public T OnUI<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public void OnUI(Action a)
        {
            Form.Invoke(a);
        }

        public void Click(string button)
        {
            OnUI(() => Field<Button>(button).PerformClick());
        }

        public void Dispose()
        {
            try { OnUI(() => Form.Close()); } catch (Exception) { }
            thread.Join(10000);
        }
    }

    public static class Private
    {
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo info = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            try
            {
                return info.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
