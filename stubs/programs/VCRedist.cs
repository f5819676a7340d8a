// Stand-in for the Microsoft Visual C++ Redistributable installers that the installer downloads
// from Core.VC32_DOWNLOAD_URL and VC64_DOWNLOAD_URL and runs with "/install /quiet /norestart".
// Built once for x86 (-define:X86) and once for x64; installing registers the Uninstall entry whose
// DisplayName Windows.IsVCInstalled matches, machine-wide as the real one does (Mono keeps the
// machine's registry in MONO_REGISTRY_PATH).
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyFileVersion("14.38.33135.0")]

static class VCRedist
{
#if X86
    const string Arch = "x86";
#else
    const string Arch = "x64";
#endif

    static int Main(string[] args)
    {
        if (!args.Any(a => a.ToLowerInvariant() == "/install"))
        {
            Console.WriteLine("Usage: vc_redist." + Arch + ".exe /install [/quiet] [/norestart]");
            return 1;
        }
        string version = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VCRedist." + Arch))
        {
            key.SetValue("DisplayName", "Microsoft Visual C++ 2015-2022 Redistributable (" + Arch + ") - " + version.Substring(0, version.LastIndexOf('.')));
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Visual C++ stand-in");
        }
        return 0;
    }
}
