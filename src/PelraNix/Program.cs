using System;
using System.Windows.Forms;

namespace PelraNix
{
    static class Program
    {
        /// <summary>
        /// The command line decides what runs: help and version print and end at once (no form),
        /// every other action runs in the main form, unless it already ended (and closed the form)
        /// while it was started. The exit code is Environment.ExitCode.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            frmMain mainWindow = frmMain.GetCLILaunchedForm(args, Application_ApplicationExit);
            if (mainWindow != null && !mainWindow.IsDisposed)
            {
                Application.Run(mainWindow);
            }
        }

        /// <summary>
        /// Ends the console that a silent run opened.
        /// </summary>
        static void Application_ApplicationExit(object sender, EventArgs e)
        {
            LansaTia.Windows.ExitConsole();
        }
    }
}
