// Stand-in for the Windows shell's ShellLink COM object, compiled instead of the COM declaration
// (src/PelraNix/ShellLink.cs) where the build is not on Windows: there is no COM under Mono.
// It takes the same IShellLink and IPersistFile calls and saves the shortcut as a small text file
// ("[Shortcut]" and Key=Value lines), creating a missing folder.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace PelraNix
{
    /// <summary>
    /// Keeps the values given through the setters in fields and hands them back through the
    /// getters. Save writes them out and records the file name that IsDirty and GetCurFile then
    /// report.
    /// </summary>
    internal class ShellLink : IShellLink, IPersistFile
    {
        private string path = "";
        private string description = "";
        private string workingDirectory = "";
        private string arguments = "";
        private string iconPath = "";
        private int iconIndex;
        private string savedFile;

        public void SetPath(string pszFile) { path = pszFile; }
        public void SetDescription(string pszName) { description = pszName; }
        public void SetWorkingDirectory(string pszDir) { workingDirectory = pszDir; }
        public void SetArguments(string pszArgs) { arguments = pszArgs; }
        public void SetIconLocation(string pszIconPath, int iIcon) { iconPath = pszIconPath; iconIndex = iIcon; }

        public void Save(string pszFileName, bool fRemember)
        {
            string folder = Path.GetDirectoryName(pszFileName);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(pszFileName, "[Shortcut]\nTarget=" + path + "\nArguments=" + arguments + "\nWorkingDirectory=" + workingDirectory + "\nDescription=" + description + "\nIcon=" + iconPath + "," + iconIndex + "\n");
            savedFile = pszFileName;
        }

        public void GetPath(StringBuilder pszFile, int cchMaxPath, out IntPtr pfd, int fFlags) { pszFile.Append(path); pfd = IntPtr.Zero; }
        public void GetDescription(StringBuilder pszName, int cchMaxName) { pszName.Append(description); }
        public void GetWorkingDirectory(StringBuilder pszDir, int cchMaxPath) { pszDir.Append(workingDirectory); }
        public void GetArguments(StringBuilder pszArgs, int cchMaxPath) { pszArgs.Append(arguments); }
        public void GetIconLocation(StringBuilder pszIconPath, int cchIconPath, out int piIcon) { pszIconPath.Append(iconPath); piIcon = iconIndex; }
        public void GetIDList(out IntPtr ppidl) { ppidl = IntPtr.Zero; }
        public void SetIDList(IntPtr pidl) { }
        public void GetHotkey(out short pwHotkey) { pwHotkey = 0; }
        public void SetHotkey(short wHotkey) { }
        public void GetShowCmd(out int piShowCmd) { piShowCmd = 1; }
        public void SetShowCmd(int iShowCmd) { }
        public void SetRelativePath(string pszPathRel, int dwReserved) { }
        public void Resolve(IntPtr hwnd, int fFlags) { }

        public void GetClassID(out Guid pClassID) { pClassID = new Guid("00021401-0000-0000-C000-000000000046"); }
        public int IsDirty() { return savedFile == null ? 0 : 1; }
        public void Load(string pszFileName, int dwMode) { throw new NotSupportedException("The shortcut stand-in only writes shortcuts."); }
        public void SaveCompleted(string pszFileName) { }
        public void GetCurFile(out string ppszFileName) { ppszFileName = savedFile; }
    }
}
