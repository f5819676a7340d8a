/*
 * Finds the client executable, reports whether it is installed, launches it and closes its running
 * processes. FindExeFilename is the shared lookup: isInstalled and Start both rely on it, so its
 * search order decides which copy is launched and which folder's marker file is checked. Stop
 * works by process name only and does not depend on the path that was found.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace LansaTia
{
    public class Client
    {
        /// <summary>
        /// Checks candidates in order: the installation path, then AppData, Program Files and
        /// Program Files (x86) with the current file name, then those three folders with the older
        /// "client.exe" name, then paths relative to the working directory. The first existing file
        /// wins; null means none was found.
        /// </summary>
        public static string FindExeFilename()
        {
            String strLocation = LansaTia.Installation.InstallationPath + @"client\LansaTia Client.exe";
            if (!File.Exists(strLocation))
            {
                String appFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Norvofen\LansaTia\";
                strLocation = appFilesDir + @"client\LansaTia Client.exe";
                if (!File.Exists(strLocation))
                {
                    String programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Norvofen\LansaTia\";
                    strLocation = programFilesDir + @"client\LansaTia Client.exe";
                    if (!File.Exists(strLocation))
                    {
                        // Appends " (x86)" to the ProgramFiles folder name, e.g. C:\Program Files
                        // becomes C:\Program Files (x86).
                        String programFilesDir86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @" (x86)\Norvofen\LansaTia\";
                        strLocation = programFilesDir86 + @"client\LansaTia Client.exe";
                        if (!File.Exists(strLocation))
                        {
                            // transition from old style naming scheme
                            if (!File.Exists(strLocation))
                            {
                                strLocation = appFilesDir + @"client\client.exe";
                                if (!File.Exists(strLocation))
                                {
                                    strLocation = programFilesDir + @"client\client.exe";
                                    if (!File.Exists(strLocation))
                                    {
                                        strLocation = programFilesDir86 + @"client\client.exe";
                                        if (!File.Exists(strLocation))
                                        {

                                            // development environment guesses...
                                            strLocation = @"..\client\LansaTia Client.exe";
                                            if (!File.Exists(strLocation))
                                            {
                                                // These relative candidates resolve against the
                                                // current working directory, not the location of the
                                                // running program.
                                                strLocation = @"..\..\client\LansaTia Client.exe";
                                                if (!File.Exists(strLocation))
                                                {
                                                    strLocation = @"..\Client\LansaTia Client.exe";
                                                    if (!File.Exists(strLocation))
                                                    {
                                                        strLocation = @"..\..\Client\LansaTia Client.exe";
                                                        if (!File.Exists(strLocation))
                                                        {
                                                            strLocation = @"Client\LansaTia Client.exe";
                                                            if (!File.Exists(strLocation))
                                                            {
                                                                strLocation = @"client\LansaTia Client.exe";
                                                                if (!File.Exists(strLocation))
                                                                {
                                                                    // Reached only when every candidate is missing;
                                                                    // callers must check for null.
                                                                    strLocation = null;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return strLocation;
        }


        public static bool isInstalled()
        {
            try
            {
                // Any exception from the lookup or the file check is turned into "not installed".
                return isInstalled_Internal();
            }
            catch (Exception)
            {
                return false; // something went wrong...
            }
        }

        private static bool isInstalled_Internal()
        {
            String exe_filename = FindExeFilename();
            if ((exe_filename == null) || (exe_filename.Length == 0)) return false;

            // Keeps the found path's folder, up to its last backslash, for the new and the old
            // "client.exe" name alike.
            exe_filename = exe_filename.Substring(0, exe_filename.LastIndexOf('\\') + 1);
            // The marker sits in the client's folder: for C:\X\client\LansaTia Client.exe the
            // check is for C:\X\client\.installed.
            exe_filename += ".installed";

            return System.IO.File.Exists(exe_filename);
        }

        public static void Start()
        {
            // Starts the client with no arguments.
            Start("");
        }

        public static void Start(String args)
        {
            String strLocation = FindExeFilename();
            // When no executable is found, nothing is launched and no error is raised.
            if (strLocation != null)
            {
                LansaTia.Windows.RunEXE(strLocation, args);
            }
        }

        /// <summary>
        /// Tries to end every process named "LansaTia Client" and continues past failures. Only the
        /// last failure is rethrown, after all processes have been tried.
        /// </summary>
        public static void Stop()
        {
            Exception savedException = null;

            Process[] processes = Process.GetProcessesByName("LansaTia Client");
            foreach (Process proc in processes)
            {
                try
                {
                    // CloseMainWindow asks the client to close; the 500 ms wait applies even if it
                    // has no window to close.
                    proc.CloseMainWindow();
                    // Kill runs only when the process has not exited within 500 ms.
                    if (!proc.WaitForExit(500))
                        proc.Kill();
                }
                catch (Exception ex)
                {
                    savedException = ex;
                }
                finally
                {
                    // Each Process object is disposed even when closing or killing it failed.
                    proc.Dispose();
                }
            }

            if (savedException != null) throw savedException;
        }

    }
}
