// Stand-in for the maker's update server, which cannot be had here. A small HTTP server on
// 127.0.0.1 that answers every address of LansaTia.Core the installer calls, computing each answer
// from the payload folders it serves (built by build.sh into out/payload):
//   api.php?cmd=GetDepRequirements       the [SECTION] KEY=VALUE requirements text
//   api.php?cmd=UpdateFilesystem         compares the posted checksums with the payload and sends a
//                                        zip of what differs, in the STREAMSTATUS frame protocol
//   api.php?cmd=GetPHPVersionOptions     the PHP versions of the payloads' php\php.exe
//   api.php?cmd=GetInstallerVersion      the newest installer version (--installer-version, by
//                                        default the built installer's own version)
//   api.php?cmd=GetEULA, GetInstallerUpdateMessages, GetConfigurationInstructions,
//           DownloadCleanDatabase        eula.txt, messages.json, instructions.json, lansatia.sql
//   api.php?cmd=CheckLicense             always refuses
//   vc/vc_redist.x64.exe, vc/vc_redist.x86.exe, download/installer/...
// Usage: mono UpdateServer.exe [--port=18480] [--payload=DIR] [--installer=FILE] [--installer-version=V]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Main reads the options and sets the three static fields, which every handler afterwards only
/// reads. It then hands each request to Handle on a thread-pool thread. Handle picks the answer by
/// path and cmd, turns any exception into a 500 carrying the exception text, logs one line per
/// request and writes the body, ignoring failures while sending. For UpdateFilesystem, the posted
/// name and checksum records are matched case-insensitively against PayloadFiles, with each payload
/// file folded by Fold. The answer is built from Status frames (a length byte, then ASCII text) and
/// one Result frame (a zero byte, an 8-byte size, a 4-byte code and a 4-byte id). The zip of
/// changed files follows only when code 200 is sent.
/// </summary>
static class UpdateServer
{
    static string payload;
    static string installer;
    static string installerVersion;

    static void Main(string[] args)
    {
        string here = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        int port = 18480;
        payload = Path.Combine(here, "../payload");
        installer = Path.Combine(here, "../bin/LansaTia Windows Installer.exe");
        foreach (string arg in args)
        {
            string[] kv = arg.Split(new char[] { '=' }, 2);
            string value = kv.Length > 1 ? kv[1] : "";
            if (kv[0] == "--port") port = int.Parse(value);
            else if (kv[0] == "--payload") payload = value;
            else if (kv[0] == "--installer") installer = value;
            else if (kv[0] == "--installer-version") installerVersion = value;
        }
        if (installerVersion == null)
        {
            installerVersion = AssemblyName.GetAssemblyName(installer).Version.ToString();
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Update server stand-in on http://127.0.0.1:" + port + "/ serving " + Path.GetFullPath(payload));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = request.Url.AbsolutePath.TrimStart('/');
        string cmd = request.QueryString["cmd"] ?? "";
        string baseUrl = "http://" + request.Url.Authority + "/";
        int status = 200;
        byte[] body;
        try
        {
            if (path == "api.php" && cmd == "UpdateFilesystem")
            {
                body = UpdateFilesystem(request);
                response.AddHeader("STREAMSTATUS", "1");
            }
            else if (path == "api.php" && cmd == "GetDepRequirements") body = Text(Requirements(baseUrl));
            else if (path == "api.php" && cmd == "GetPHPVersionOptions") body = Text(PHPVersionOptions());
            else if (path == "api.php" && cmd == "GetInstallerVersion") body = Text(installerVersion);
            else if (path == "api.php" && cmd == "GetEULA") body = File.ReadAllBytes(Path.Combine(payload, "eula.txt"));
            else if (path == "api.php" && cmd == "GetInstallerUpdateMessages") body = File.ReadAllBytes(Path.Combine(payload, "messages.json"));
            else if (path == "api.php" && cmd == "GetConfigurationInstructions") body = File.ReadAllBytes(Path.Combine(payload, "instructions.json"));
            else if (path == "api.php" && cmd == "DownloadCleanDatabase") body = File.ReadAllBytes(Path.Combine(payload, "lansatia.sql"));
            else if (path == "api.php" && cmd == "CheckLicense")
            {
                status = 403;
                body = Text("This stand-in refuses every licence.");
            }
            else if (path.StartsWith("vc/") && File.Exists(Path.Combine(payload, path))) body = File.ReadAllBytes(Path.Combine(payload, path));
            else if (path.StartsWith("download/installer/")) body = File.ReadAllBytes(installer);
            else
            {
                status = 404;
                body = Text("Not found");
            }
        }
        catch (Exception ex)
        {
            status = 500;
            body = Text(ex.ToString());
        }
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status + " (" + body.Length + " bytes)");
        try
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
        catch (Exception) { }
    }

    static byte[] Text(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    static string Requirements(string baseUrl)
    {
        Version version = new Version(installerVersion);
        StringBuilder text = new StringBuilder();
        foreach (string arch in new string[] { "64", "32" })
        {
            string file = "vc/vc_redist.x" + (arch == "64" ? "64" : "86") + ".exe";
            string vcMajor = FileVersionInfo.GetVersionInfo(Path.Combine(payload, file)).FileMajorPart.ToString();
            text.Append("[VC" + arch + "]\nURL=" + baseUrl + file + "\n");
            text.Append("VERSION_MATCH=^Microsoft Visual C\\+\\+ 2015-2022 Redistributable \\(x" + (arch == "64" ? "64" : "86") + "\\) - " + vcMajor + "\\.\n");
        }
        string[,] installers = { { "SERVER", "server", "LansaTia Windows Installer.exe" }, { "CLIENT", "client", "LansaTia Client Installer.exe" }, { "SERVICE", "clientservice", "LansaTia Client Service Installer.exe" } };
        for (int i = 0; i < installers.GetLength(0); i++)
        {
            text.Append("[" + installers[i, 0] + "]\nVERSION_MATCH=^" + version.Major + "\\.\n");
            text.Append("INSTALLER_EXE_NAME=" + installers[i, 2] + "\n");
            text.Append("INSTALLER_URL=" + baseUrl + "download/installer/" + installers[i, 1] + "\n");
            text.Append("INSTALLER_VERSION_URL=" + baseUrl + "api.php?cmd=GetInstallerVersion&subinstaller=" + installers[i, 1] + "\n");
        }
        text.Append("[CORE]\nAPI_URL=" + baseUrl + "api.php\nNORVOFEN_URL=" + baseUrl + "\n");
        text.Append("UPDATE_MESSAGE_URL=" + baseUrl + "api.php?cmd=GetInstallerUpdateMessages\n");
        return text.ToString();
    }

    static string PHPVersionOptions()
    {
        SortedDictionary<string, string> options = new SortedDictionary<string, string>();
        foreach (string folder in Directory.GetDirectories(payload))
        {
            string php = Path.Combine(folder, "php/php.exe");
            if (!File.Exists(php)) continue;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(php);
            options[info.FileMajorPart + "." + info.FileMinorPart] = "PHP " + info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
        }
        return "{" + string.Join(",", options.Select(o => "\"" + o.Key + "\":\"" + o.Value + "\"")) + "}";
    }

    /// <summary>
    /// The payload of a subinstaller, with the nightly overlay laid over it on that channel:
    /// relative path with '/' to file.
    /// </summary>
    static SortedDictionary<string, string> PayloadFiles(string subinstaller, string channel)
    {
        SortedDictionary<string, string> files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        List<string> folders = new List<string> { Path.Combine(payload, subinstaller) };
        if (channel == "nightly") folders.Add(Path.Combine(payload, subinstaller + "-nightly"));
        foreach (string folder in folders.Where(Directory.Exists))
        {
            string prefix = Path.GetFullPath(folder).TrimEnd('/') + "/";
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                files[Path.GetFullPath(file).Substring(prefix.Length)] = file;
            }
        }
        return files;
    }

    /// <summary>
    /// The installer's XOR fold (PelraNix.FileChecksum): every 8-byte block XORed into 8 bytes.
    /// </summary>
    static byte[] Fold(byte[] data)
    {
        byte[] sum = new byte[8];
        for (int i = 0; i < data.Length; i++) sum[i % 8] ^= data[i];
        return sum;
    }

    static byte[] UpdateFilesystem(HttpListenerRequest request)
    {
        string subinstaller = (request.QueryString["subinstaller"] ?? "server").ToLowerInvariant();
        string channel = (request.QueryString["channel"] ?? "").ToLowerInvariant();
        bool checkOnly = request.QueryString["checkonly"] == "1";
        bool excludeClient = request.QueryString["exclude_client"] == "1";

        // The posted records: int32 name length, the ASCII name, 8 checksum bytes.
        Dictionary<string, byte[]> client = new Dictionary<string, byte[]>();
        using (BinaryReader reader = new BinaryReader(request.InputStream))
        {
            while (true)
            {
                byte[] lengthBytes = reader.ReadBytes(4);
                if (lengthBytes.Length < 4) break;
                string name = Encoding.ASCII.GetString(reader.ReadBytes(BitConverter.ToInt32(lengthBytes, 0)));
                client[name.Replace('\\', '/').ToLowerInvariant()] = reader.ReadBytes(8);
            }
        }

        SortedDictionary<string, string> files = PayloadFiles(subinstaller, channel);
        List<KeyValuePair<string, string>> changed = new List<KeyValuePair<string, string>>();
        foreach (KeyValuePair<string, string> file in files)
        {
            if (excludeClient && file.Key.StartsWith("client/")) continue;
            byte[] sum;
            if (!client.TryGetValue(file.Key.ToLowerInvariant(), out sum) || !sum.SequenceEqual(Fold(File.ReadAllBytes(file.Value))))
            {
                changed.Add(file);
            }
        }

        MemoryStream output = new MemoryStream();
        Status(output, "Compared " + client.Count + " files with " + files.Count + " of the " + subinstaller + " " + (channel == "" ? "stable" : channel) + " release.");
        if (changed.Count == 0)
        {
            Result(output, 0, 304, 0);
            return output.ToArray();
        }
        if (checkOnly)
        {
            Result(output, 0, 302, 0);
            return output.ToArray();
        }
        Status(output, "Packing " + changed.Count + " files...");
        byte[] zip = Zip(changed);
        string md5;
        using (MD5 hash = MD5.Create())
        {
            md5 = BitConverter.ToString(hash.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
        }
        if ((request.Headers["CACHEDMD5"] ?? "").ToLowerInvariant() == md5)
        {
            Result(output, 0, 304, 2);
            return output.ToArray();
        }
        Result(output, zip.Length, 200, 1);
        output.Write(zip, 0, zip.Length);
        return output.ToArray();
    }

    static void Status(Stream output, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text.Length > 255 ? text.Substring(0, 255) : text);
        output.WriteByte((byte)bytes.Length);
        output.Write(bytes, 0, bytes.Length);
    }

    static void Result(Stream output, long size, int code, int masterId)
    {
        output.WriteByte(0);
        output.Write(BitConverter.GetBytes(size), 0, 8);
        output.Write(BitConverter.GetBytes(code), 0, 4);
        output.Write(BitConverter.GetBytes(masterId), 0, 4);
    }

    static byte[] Zip(List<KeyValuePair<string, string>> files)
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (KeyValuePair<string, string> file in files)
            {
                ZipArchiveEntry entry = archive.CreateEntry(file.Key);
                entry.LastWriteTime = File.GetLastWriteTime(file.Value);
                using (Stream stream = entry.Open())
                {
                    byte[] data = File.ReadAllBytes(file.Value);
                    stream.Write(data, 0, data.Length);
                }
            }
        }
        return zip.ToArray();
    }
}
