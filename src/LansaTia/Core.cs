using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LansaTia
{
    /// <summary>
    /// Addresses of the maker's update server and the local servers, and the installer file names.
    /// The server addresses start from one base: the maker's site, or LANSATIA_SERVER_URL when it
    /// is set. CheckDependencies_Main replaces several of them with the values the server sends.
    /// </summary>
    public static class Core
    {
        private static readonly string SERVER_BASE_URL = GetServerBaseURL();

        // Callers append "?cmd=..." to the API address and "&..." to the addresses built on it.
        public static string API_URL = SERVER_BASE_URL + "api.php";
        public static string NORVOFEN_URL = SERVER_BASE_URL;
        public static string CLOUD_REGISTRATION_URL = SERVER_BASE_URL + "cloud/register";
        public static string INSTALLER_UPDATE_MESSAGE_URL = API_URL + "?cmd=GetInstallerUpdateMessages";
        public static string INSTALLER_CONFIGURATION_INSTRUCTIONS_URL = API_URL + "?cmd=GetConfigurationInstructions";
        public static string INSTALLER_EULA_URL = API_URL + "?cmd=GetEULA";
        public static string INSTALLER_CHECK_LICENSE_URL = API_URL + "?cmd=CheckLicense";
        public static string NPCLEAN_DOWNLOAD_URL = API_URL + "?cmd=DownloadCleanDatabase";

        // The local web server of a single-user or server installation (the client service is on
        // 50081, MariaDB on 53306).
        public static string LOCAL_NP_URL = "http://127.0.0.1:50080/";

        public static string VC32_DOWNLOAD_URL = "https://aka.ms/vs/17/release/vc_redist.x86.exe";
        public static string VC64_DOWNLOAD_URL = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

        // Callers append "?v=" to the download addresses and "&v=" to the version addresses.
        public static string SERVER_INSTALLER_URL = SERVER_BASE_URL + "download/installer/server";
        public static string SERVER_LICENSED_INSTALLER_URL = SERVER_BASE_URL + "download/installer/server-licensed";
        public static string CLIENT_INSTALLER_URL = SERVER_BASE_URL + "download/installer/client";
        public static string CLIENT_SERVICE_INSTALLER_URL = SERVER_BASE_URL + "download/installer/clientservice";
        public static string SERVER_INSTALLER_VERSION_URL = API_URL + "?cmd=GetInstallerVersion&subinstaller=server";
        public static string SERVER_LICENSED_INSTALLER_VERSION_URL = API_URL + "?cmd=GetInstallerVersion&subinstaller=server-licensed";
        public static string CLIENT_INSTALLER_VERSION_URL = API_URL + "?cmd=GetInstallerVersion&subinstaller=client";
        public static string CLIENT_SERVICE_INSTALLER_VERSION_URL = API_URL + "?cmd=GetInstallerVersion&subinstaller=clientservice";

        public static string SERVER_INSTALLER_EXE_NAME = "LansaTia Windows Installer.exe";
        public static string CLIENT_INSTALLER_EXE_NAME = "LansaTia Client Installer.exe";
        public static string CLIENT_SERVICE_INSTALLER_EXE_NAME = "LansaTia Client Service Installer.exe";

        private static readonly byte[] EncryptionKey = Encoding.ASCII.GetBytes("Norvofen-LansaTia-hw.info-v1-key");

        private static string GetServerBaseURL()
        {
            string url = Environment.GetEnvironmentVariable("LANSATIA_SERVER_URL");
            if (string.IsNullOrEmpty(url))
            {
                url = "https://www.norvofen.com/lansatia/";
            }
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// AES-256-CBC with the fixed key; the random IV comes first in the base64 output.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(text);
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }
}
