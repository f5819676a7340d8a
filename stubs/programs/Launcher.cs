// Stand-in for the executable file X.exe of a Windows program that the installer starts (see
// helper.c): a .NET program, so that it carries a file version the installer reads and runs under
// Mono without an exec bit. It gives the native helper X beside it the exec bit, which zip
// extraction does not keep, and execs it with the same arguments.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class Launcher
{
    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, uint mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    static int Main(string[] args)
    {
        string exe = Assembly.GetEntryAssembly().Location.Replace('\\', '/');
        string helper = exe.Substring(0, exe.Length - Path.GetExtension(exe).Length);
        chmod(helper, Convert.ToUInt32("755", 8));
        string[] argv = new string[args.Length + 2];
        argv[0] = helper;
        args.CopyTo(argv, 1);
        execv(helper, argv);
        Console.Error.WriteLine(helper + ": cannot be started (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
