/*
 * Installs or updates the application folder by sending a server every local file with its
 * checksum, downloading a zip of changed files in reply, and applying that zip.
 * UpdateFileSystem_Main runs the whole sequence on one thread. It builds checksums backed by the
 * FileChecksum cache, uploads them, parses the streamed reply and extracts the files. It then
 * restarts services whose configuration changed and installs or updates the database through the
 * local web installer or dbupdate.php. Each stage is recorded in the installProgressStep_* fields,
 * and killUpdateThread is polled between stages so that a cancel takes effect at the next check.
 * isInstallUpdateMethodActive stays true for the run and is cleared before each return, while
 * IsPathInsideFolder keeps zip entries and delete-list lines inside the install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Management;
using Ionic.Zip;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Collections.Specialized;
using System.Threading;

namespace PelraNix
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Runs one full install or update pass. Passing false for checkForUpdateMessages skips the
        /// server message check and the preinstall, prestart and postinstall
        /// configuration-instruction calls, which are also skipped whenever silent is set. Several
        /// outcomes end the process instead of returning: updateCheckOnly runs exit with the
        /// server's code, so callers cannot rely on control coming back in that mode.
        /// </summary>
        private void UpdateFileSystem_Main(bool checkForUpdateMessages)
        {
            // Shared run state is reset first so that values left over from an earlier pass in the
            // same process do not leak into this one.
            installerProgressMessageQueue = "";
            isInstallUpdateMethodActive = true;
            lastUpdateFileSystemException = null;
            wasApacheFoundRunning = 0;
            wasClientServiceFoundRunning = 0;
            wasMySQLFoundRunning = 0;
            wasAppSchemaFoundInstalled = 0;

            // Step fields use 0 for not reached, 1 for started, 2 for finished, 3 for the
            // message-check failure, 4 for cancelled and -1 for a bad server reply. The progress
            // listener reads these values, so each stage sets 1 on entry and 2 on exit.
            installProgressStep_Init = 0;
            installProgressStep_CloneInstaller = 0;
            installProgressStep_FixDBLastFileName = 0;
            installProgressStep_CheckForUpdateMessages = 0;
            installProgressStep_FilesystemChecksum = 0;
            installProgressStep_ProcessChecksumFilenames = 0;
            installProgressStep_FilesystemChecksumWriteCache = 0;
            installProgressStep_BuildTempFileForUpdateRequest = 0;
            installProgressStep_UploadUpdateRequest = 0;
            installProgressStep_WaitingForUpdateRequestResponse = 0;
            installProgressStep_DownloadUpdateRequestResponse = 0;
            installProgressStep_ExtractUpdateFiles = 0;
            installProgressStep_ProcessFileDeleteList = 0;
            installProgressStep_RemoveInstallPHPFile = 0;
            installProgressStep_ResetInstallFilePerms = 0;
            installProgressStep_RestartClientServiceStop = 0;
            installProgressStep_RestartClientServiceStart = 0;
            installProgressStep_WriteClientInstallationFlagFile = 0;
            installProgressStep_RemoveUpdateTempDownloadFile = 0;
            installProgressStep_CreateDesktopShortcut = 0;
            installProgressStep_RegisterInstalledApp = 0;
            installProgressStep_FinalChecksumCacheFlush = 0;
            installProgressStep_ExecAfterUpdateCompleteWithChanges = 0;
            installProgressStep_RestartApacheStop = 0;
            installProgressStep_RestartApacheStart = 0;
            installProgressStep_DBInstall = 0;
            installProgressStep_DBUpdate = 0;

            // The request ID is taken from a Random seeded with the current ticks divided by the
            // previous ID, or by 1 when there is none yet, so the divisor is never zero. The long
            // quotient is narrowed to int by the cast. The resulting ID is sent as reqid on the
            // update request and on every local installer page call, which ties them to this run.
            installerClientRequestID = new Random((int)(DateTime.Now.Ticks / (installerClientRequestID == 0 ? 1 : installerClientRequestID))).Next();
            // The user's chosen mode is pushed into the installation layer before any of its
            // getters are used later in the run.
            LansaTia.Installation._setInstallationModeOverride = userSelectedInstallationMode;

            // Server installs need elevation. When RequireAdminRights returns false, this run ends
            // here and the work is left to the relaunched process, which is started with
            // --install-server.
            if (userSelectedInstallationMode == "server")
            {
                ConsoleWriteLine("Relauching LansaTia " + subinstaller + " As Admin For Install...");
                if (!RequireAdminRights("--install-server"))
                {
                    isInstallUpdateMethodActive = false;
                    return;
                }
            }

            // The progress listener is started only when enableInstallerProgress is set. Each
            // later early return stops it under the same condition.
            if (enableInstallerProgress)
            {
                ConsoleWrite("Starting Progress Server...");
                StartInstallerProgressListener();
                ConsoleWriteLine(" ready");
            }
            // The bottom bar counts whole stages. New installs skip one, so its maximum is 4
            // rather than 5, and each later stage value is reduced by one: a new install shows
            // 0,1,2,3 where an update shows 1,2,3,4.
            setPBUpdateTopValue(0);
            setPBUpdateBottomValue(0);
            setPBUpdateTopMax(0);
            setPBUpdateBottomMax(4);

            setLblUpdateTop("...");
            setLblUpdateBottom("Getting installation path...");
            ConsoleWriteLine("Getting installation path...");
            installProgressStep_Init = 1;
            string selectedInstallationPath = getUserSelectedInstallationPath();
            // A missing www\index.php is what marks the run as a new install. That flag drives the
            // bar offsets, the browser launch, the clean database download, the install.php copy
            // and the shortcut choice.
            bool isNewInstall = !File.Exists(selectedInstallationPath + "\\www\\index.php");
            ConsoleWriteLine((isNewInstall ? "Installing" : "Updating") + " LansaTia " + subinstaller.ToString() + "...");
            installProgressStep_Init = 2;


            setPBUpdateBottomMax(isNewInstall ? 4 : 5);
            installProgressStep_CloneInstaller = 1;
            // The running installer copies itself into the install folder unless it is already
            // running from there or is a launcher task. An existing copy is deleted first, and any
            // error from that delete is ignored, since the copy below overwrites it anyway.
            if(!isLauncherTask){
                ConsoleWriteLine("Cloning installer exe...");
                string curProcessPath = Process.GetCurrentProcess().MainModule.FileName;
                if (curProcessPath != (selectedInstallationPath + LansaTia.Core.SERVER_INSTALLER_EXE_NAME))
                {
                    if (File.Exists(selectedInstallationPath + LansaTia.Core.SERVER_INSTALLER_EXE_NAME))
                    {
                        try{ File.Delete(selectedInstallationPath + LansaTia.Core.SERVER_INSTALLER_EXE_NAME); }catch{}
                    }
                    // The install folder may not exist yet on a first install, and File.Copy needs
                    // the target directory in place.
                    if (!Directory.Exists(selectedInstallationPath)){
                        LansaTia.Windows.CreateDirectory(selectedInstallationPath);
                    }
                    File.Copy(curProcessPath, selectedInstallationPath + LansaTia.Core.SERVER_INSTALLER_EXE_NAME, true);
                }
            }
            installProgressStep_CloneInstaller = 2;

            installProgressStep_FixDBLastFileName = 1;
            // A file whose name transposes the letters of dbupdate.sql.last is corrected here. It
            // is renamed to the proper name, or simply deleted when the properly named file
            // already exists. A failure only shows a dialog and the run carries on.
            string badDbUpdateFilename = selectedInstallationPath + "www\\dbudpate.sql.last";
            if (File.Exists(badDbUpdateFilename)){
                string goodDbUpdateFilename = selectedInstallationPath + "www\\dbupdate.sql.last";
                try{
                    if(File.Exists(goodDbUpdateFilename)){ File.Delete(badDbUpdateFilename); }
                    else{ File.Move(badDbUpdateFilename, goodDbUpdateFilename); }
                }catch(Exception ex){ showErrorDialog(ex, "Failed to correct bad file name 'dbudpate.sql.last'!\n\nPlease manually delete this file and then update LansaTia.\n\nInternal Error Message: "+ex.Message); }
            }
            installProgressStep_FixDBLastFileName = 2;


            //#region Check update messages
            try
            {
                installProgressStep_CheckForUpdateMessages = 1;
                // The single & evaluates both operands, but the result equals &&. A true return
                // from UpdateFileSystem_CheckForMessages ends the run before any file work, with
                // step 2 recorded and the listener stopped.
                if ((!silent) & checkForUpdateMessages && UpdateFileSystem_CheckForMessages()) { 
                    installProgressStep_CheckForUpdateMessages = 2;
                    if (enableInstallerProgress)
                    {
                        StopInstallerProgressListener();
                    }
                    isInstallUpdateMethodActive = false;
                    return; 
                }
                installProgressStep_CheckForUpdateMessages = 2;
            }
            catch (Exception ex2)
            {
                // A failed message download is fatal both ways. Interactive runs show a dialog and
                // return, while silent runs rethrow so their caller sees the exception.
                installProgressStep_CheckForUpdateMessages = 3;
                string errorStr = "Failed to download update messages.\n\nInternal Error Message: " + ex2.Message;
                ConsoleWriteLine(errorStr);
                if (!silent)
                {
                    showErrorDialog(ex2, errorStr);
                    if (enableInstallerProgress)
                    {
                        StopInstallerProgressListener();
                    }
                    isInstallUpdateMethodActive = false;
                    return;
                }
                else
                {
                    throw ex2;
                }
            }
            // The preinstall hook runs under the same condition as the message check, and before
            // any checksum is read.
            if ((!silent) & checkForUpdateMessages)
            {
                UpdateFileSystem_CheckForSystemConfigurationInstructions("preinstall");
            }
            //#endregion


            //#region Get File CheckSums
            installProgressStep_FilesystemChecksum = 1;
            setLblUpdateTop("Reading File List...");
            setLblUpdateBottom("Building Checksums...");
            ConsoleWriteLine("Reading Filesystem Checksums...");
            List<FileChecksum> fileChecksums = new List<FileChecksum>();
            setPBUpdateTopValue(0);
            // The top bar's maximum is only the UpdateFileSystem_EstNumberOfFiles estimate, so the
            // bar can end before or after the real count.
            setPBUpdateTopMax(UpdateFileSystem_EstNumberOfFiles);
            int currentFileNumber = 0;
            // The checksum cache must be loaded before the walk so that unchanged files can reuse
            // stored values. It is written back only when the walk changed it.
            FileChecksum.ReadCacheFile();
            // The walk fills fileChecksums with full paths under selectedInstallationPath and
            // advances currentFileNumber for progress. Passing the path twice gives the recursion
            // both its root and its current folder.
            UpdateFileSystem_BuildFileCheckSums(ref fileChecksums, selectedInstallationPath, selectedInstallationPath, ref currentFileNumber);
            if (FileChecksum.CacheWasModified)
            {
                FileChecksum.WriteCacheFile();
            }
            installProgressStep_FilesystemChecksum = 2;
            //#endregion


            //#region Format Filenames
            installProgressStep_ProcessChecksumFilenames = 1;
            ConsoleWriteLine("Processing Filesystem List...");
            setLblUpdateTop("Processing Filesystem List...");
            for (int fileChecksumIndex = 0; fileChecksumIndex < fileChecksums.Count; fileChecksumIndex++)
            {
                // Cancel is checked once per entry. It leaves the step at 4 and resets the view
                // before returning.
                if (killUpdateThread) { installProgressStep_ProcessChecksumFilenames = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                // The install-path prefix is cut off each name, so the server sees relative paths.
                // For example, with a root of C:\X\, the name C:\X\www\a.php becomes www\a.php.
                fileChecksums[fileChecksumIndex].filename = fileChecksums[fileChecksumIndex].filename.Substring(selectedInstallationPath.Length);
            }
            installProgressStep_ProcessChecksumFilenames = 2;
            //#endregion


            //#region Process Data
            installProgressStep_FilesystemChecksumWriteCache = 1;
            setLblUpdateBottom("Building Filesystem List and Checksum Data...");
            // The request body is a flat sequence of records. Each record holds a 4-byte name
            // length in the machine's byte order, the ASCII name, and 8 checksum bytes. For
            // example, www\index.php (13 characters) takes 4 + 13 + 8 = 25 bytes.
            MemoryStream sendDataStream = new MemoryStream();
            foreach (FileChecksum currFileChecksum in fileChecksums)
            {
                byte[] tmpLenBytes = BitConverter.GetBytes(currFileChecksum.filename.Length);
                byte[] tmpFilenameBytes = Encoding.ASCII.GetBytes(currFileChecksum.filename);
                // Only the first eight checksum elements are sent, each narrowed to a byte by the
                // cast, so the checksum must hold at least eight elements.
                byte[] tmpChecksumBytes = new byte[] { (byte)currFileChecksum.checksum[0],(byte)currFileChecksum.checksum[1],(byte)currFileChecksum.checksum[2],(byte)currFileChecksum.checksum[3],
                                                       (byte)currFileChecksum.checksum[4],(byte)currFileChecksum.checksum[5],(byte)currFileChecksum.checksum[6],(byte)currFileChecksum.checksum[7]};
                // BitConverter.GetBytes on an int always yields 4 bytes and the literal array
                // always has 8. These checks guard the fixed record layout the server parses.
                if (tmpLenBytes.Length != 4)
                {
                    throw new Exception("Generated bad int->bin value! [E2354659054682563]");
                }
                if (tmpChecksumBytes.Length != 8)
                {
                    throw new Exception("Generated bad checksum value! [E07482639078263]");
                }
                sendDataStream.Write(tmpLenBytes, 0, tmpLenBytes.Length);
                sendDataStream.Write(tmpFilenameBytes, 0, tmpFilenameBytes.Length);
                sendDataStream.Write(tmpChecksumBytes, 0, tmpChecksumBytes.Length);
            }
            // The whole body is held in memory as one array, because its length has to be known up
            // front for ContentLength.
            byte[] request_bytes = sendDataStream.ToArray();
            sendDataStream.Close();
            installProgressStep_FilesystemChecksumWriteCache = 2;
            //#endregion



            //#region Build Request
            installProgressStep_BuildTempFileForUpdateRequest = 1;
            bool isCachedMD5Present = false;
            // Downloaded update zips are kept in a per-user cache folder under ApplicationData.
            // Each subinstaller has its own zip name, built from its lowercased name.
            string tmpCacheDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Norvofen\\LansaTia\\cache";
            string licCacheDesignator = "";
            string cachedMD5 = null;
            if (!Directory.Exists(tmpCacheDir))
            {
                LansaTia.Windows.CreateDirectory(tmpCacheDir);
            }
            string tmpCacheFile = tmpCacheDir + "\\install."+subinstaller.ToString().ToLower()+licCacheDesignator+".cache.zip";
            // When a cached zip exists, its MD5 is sent in the CACHEDMD5 header. The server can
            // then answer with a 304 frame, master ID 2, to have this zip reused instead of
            // downloaded again.
            if (File.Exists(tmpCacheFile))
            {
                cachedMD5 = LansaTia.Windows.GetFileMD5(tmpCacheFile);
            }
            installProgressStep_BuildTempFileForUpdateRequest = 2;
            //#endregion




            //#region Contact NP Servers and Fetch File List
            installProgressStep_UploadUpdateRequest = 1;
            setPBUpdateTopValue(0);
            // Bottom stage 1 for updates and 0 for new installs, following the offset scheme set
            // above.
            setPBUpdateBottomValue(1 - (isNewInstall ? 1 : 0));
            setLblUpdateTop("Connecting...");
            ConsoleWriteLine("Requesting File System Updated Information...");
            setLblUpdateBottom("Requesting File System Updated Information...");

            string nplic = getNPLic();
            // The single | evaluates both sides. A blank licence or a new install, in an
            // interactive run that is not the client-app subprocess, flags the browser to open
            // after the next system check.
            if ((nplic == "" | isNewInstall) && !isRunningAsClientAppSubProcess && !silent){
                launchNPInBrowserAfterNextSystemCheck = true;
            }

            if (killUpdateThread) { installProgressStep_UploadUpdateRequest = 4; setLblUpdateBottom("Canceled!"); setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
            // Launcher tasks and updateCheckOnly runs add checkonly=1, so the server is asked only
            // whether an update exists. The values added to the query are escaped with
            // Uri.EscapeUriString.
            string url = LansaTia.Core.API_URL + "?cmd=UpdateFilesystem&nplic="+Uri.EscapeUriString(nplic)+"&os="+Uri.EscapeUriString(Environment.OSVersion.Version.ToString()) + ((isLauncherTask || updateCheckOnly)?"&checkonly=1":"");
            url += "&npbuild=" + Uri.EscapeUriString(LansaTia.Installation.getNPBuild());
            url += "&channel=" + Uri.EscapeUriString(LansaTia.Installation.getReleasechannel());
            url += "&userphpversion=" + Uri.EscapeUriString(LansaTia.Installation.getUserSelectedPHPVersion());
            url += "&phpversion=" + Uri.EscapeUriString(LansaTia.Installation.getPHPVersion());
            url += "&exclude_client=" + (isRunningAsClientAppSubProcess?"1":"0");
            url += "&caller=windowsinstaller-" + VersionNumber.ToString();
            url += "&subinstaller=" + subinstaller.ToString().ToLower();
            url += "&reqid=" + installerClientRequestID.ToString();
            url += "&hcuid=600468329";
            // Extra query text is appended with a single leading & or ? dropped, so "?foo=1" and
            // "&foo=1" both end up as "&foo=1" on the URL.
            if(appendUpdateRequestURL != null && appendUpdateRequestURL != ""){
                url += "&" + (appendUpdateRequestURL.Substring(0,1) == "&" || appendUpdateRequestURL.Substring(0,1) == "?" ? appendUpdateRequestURL.Substring(1) : appendUpdateRequestURL);
            }
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must match the bytes written to the request stream below, which is the
            // full request_bytes array.
            webRequest.ContentLength = request_bytes.Length;
            webRequest.Timeout = 480 * 1000; // 8 minutes
            // Headers.Add accepts the "NAME: value" form and splits it on the colon.
            if (cachedMD5 != null)
            {
                webRequest.Headers.Add("CACHEDMD5: "+cachedMD5);

            }
            // STREAMSTATUS asks for a framed reply. A leading 0 byte introduces a binary header,
            // and any other byte n precedes n bytes of status text. The parser below depends on
            // this.
            webRequest.Headers.Add("STREAMSTATUS: 1");// Causes all the responses to stream byte[]={0/1}
            DateTime startTime = DateTime.Now;
            DateTime lastTime = DateTime.Now;
            long lastNumBytesRead = 0;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                if (killUpdateThread) { installProgressStep_UploadUpdateRequest = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                int pos = 0;
                // The body is written in 1024-byte chunks so the label and bar can update during a
                // slow upload.
                int sendBytesByteSize = 1024; // Only send data in chunks of 1024 bytes
                setPBUpdateTopMax(request_bytes.Length);
                while (pos < request_bytes.Length)
                {
                    int numBytesRead = request_bytes.Length - pos;
                    if (numBytesRead > sendBytesByteSize) { numBytesRead = sendBytesByteSize; }
                    requestStream.Write(request_bytes, pos, numBytesRead);
                    lastNumBytesRead += numBytesRead;
                    DateTime curTime = DateTime.Now;
                    TimeSpan dts = curTime.Subtract(startTime);
                    // Speed is measured over windows of at least 0.2 seconds. For example, 51,200
                    // bytes in 0.2 s is 256,000 bytes/s, which shows as 250.00 KB/s. The console
                    // line is rate-limited to once every 3 seconds.
                    if (dts.TotalSeconds >= 0.2)
                    {
                        startTime = curTime;
                        double downTotalKiloBytePerSec = (lastNumBytesRead / dts.TotalSeconds) / 1024;
                        lastNumBytesRead = 0;
                        // The percentage uses pos before it advances, so it shows how far the
                        // chunk just written starts. For a 10,240-byte body, the chunk at pos 5120
                        // shows 50.00%.
                        string dataStr = "Request: " + downTotalKiloBytePerSec.ToString("#0.00") + " KB/s (" + ((pos / (double)request_bytes.Length) * 100).ToString("#0.00") + "%)";
                        setLblUpdateTop(dataStr);
                        setPBUpdateTopValue(pos);

                        TimeSpan ldts = curTime.Subtract(lastTime);
                        if (ldts.TotalSeconds >= 3)
                        {
                            lastTime = curTime;
                            ConsoleWriteLine(dataStr);
                        }
                    }
                    // pos advances by the full chunk size even after a short final chunk. For a
                    // 2,500-byte body the writes are 1024, 1024 and 452, and pos reaches 3072,
                    // which ends the loop.
                    pos += sendBytesByteSize;
                }
            }
            installProgressStep_UploadUpdateRequest = 2;
            installProgressStep_WaitingForUpdateRequestResponse = 1;
            setLblUpdateTop("Waiting...");
            ConsoleWriteLine("Waiting on server response...");
            setLblUpdateBottom("Waiting on response...");
            setPBUpdateTopMax(0);
            HttpWebResponse webResponse;
            try
            {
                // The request is exposed through activeUpdateWebRequest only while the response is
                // awaited, and the finally block clears it again whether or not the wait fails.
                activeUpdateWebRequest = webRequest;
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch(WebException ex){
                // A WebException while killUpdateThread is set is treated as a cancel rather than
                // an error.
                if(killUpdateThread){ installProgressStep_WaitingForUpdateRequestResponse = 4; setLblUpdateBottom("Canceled!"); setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                // HttpWebRequest throws for error statuses. When a response came with the error,
                // it is used anyway so its status code reaches the branches below, and any other
                // failure is rethrown.
                if (ex.Response == null || ex.Status != WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
                webResponse = (HttpWebResponse)ex.Response;
            }
            finally
            {
                activeUpdateWebRequest = null;
            }
            installProgressStep_WaitingForUpdateRequestResponse = 2;



            // The loop runs the branch for respCode once. The only repeat is when a stream header
            // frame carries a different code, so a 200 reply whose frame says 304 with master ID
            // 3, for example, is handled by the 304 branch on the second pass.
            int respCode = (int)webResponse.StatusCode;
            int respMasterID = 0;
            while (true)
            {

                if (respCode == 200)
                {
                    installProgressStep_DownloadUpdateRequestResponse = 1;
                    // The reply is read as frames only when the server echoed a non-empty
                    // STREAMSTATUS header. Otherwise the body is taken as the raw zip.
                    bool isStreamStatusPresent = webResponse.GetResponseHeader("STREAMSTATUS") != "";
                    Stream streamResponse = webResponse.GetResponseStream();
                    // ContentLength is -1 when the server sends no length, so the bar maximum is
                    // set only for positive sizes.
                    long responseSize = webResponse.ContentLength;
                    if (responseSize > 0)
                    {
                        setPBUpdateTopMax((int)responseSize);
                    }
                    ConsoleWriteLine("Downloading...");
                    setLblUpdateTop("Downloading...");
                    setPBUpdateBottomValue(2 - (isNewInstall ? 1 : 0));
                    setLblUpdateBottom("Downloading New Files...");
                    // The cache zip is created empty if missing so FileInfo can mark it Temporary.
                    // The Create opens below then truncate it before the download is written.
                    if (!File.Exists(tmpCacheFile))
                    {
                        File.WriteAllText(tmpCacheFile, "");
                    }
                    FileInfo fi = new FileInfo(tmpCacheFile);
                    fi.Attributes = FileAttributes.Temporary;
                    FileStream f = null;
                    long lastBytesRead = 0;
                    startTime = DateTime.Now;
                    lastTime = DateTime.Now;
                    lastNumBytesRead = 0;
                    bool useCachedFile = false;
                    bool recheckResponseCode = false;
                    // Without framing there is no header to say the cache is reusable, so download
                    // straight to the cache file. Launcher tasks never open the file, since they
                    // return before the download.
                    if (!isStreamStatusPresent)
                    {
                        if (!isLauncherTask)
                        {
                            f = File.Open(tmpCacheFile, FileMode.Create, FileAccess.ReadWrite);
                        }
                    }
                    else
                    {
                        // ReadBytes reads until it has the count or the stream ends, since a
                        // network stream may hand a frame over in parts.
                        BinaryReader frameReader = new BinaryReader(streamResponse);
                        while (true)
                        {
                            if (killUpdateThread) { installProgressStep_DownloadUpdateRequestResponse = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            // ReadBytes(1) returns an empty array at end of stream, and that is
                            // turned into an error because the header frame was never seen.
                            byte[] buf = frameReader.ReadBytes(1);
                            if (buf.Length != 1) { throw new Exception("Unexpected End Of Download! [E26344062754]"); }
                            int streamByte = buf[0];
                            // A 0 byte starts the header frame: 8 bytes of size as Int64, 4 bytes
                            // of response code and 4 of master ID, 17 bytes in all with the
                            // marker.
                            if (streamByte == 0)
                            {
                                buf = frameReader.ReadBytes(8);
                                if (buf.Length != 8) { throw new Exception("Unexpected End Of Download! [E43604824549]"); }
                                // The header's size replaces ContentLength for progress. It is
                                // cast to int for the bar, so only sizes that fit in an int keep
                                // the bar exact.
                                responseSize = BitConverter.ToInt64(buf, 0);
                                if (responseSize > 0)
                                {
                                    setPBUpdateTopMax((int)responseSize);
                                }
                                buf = frameReader.ReadBytes(4);
                                if (buf.Length != 4) { throw new Exception("Unexpected End Of Download! [E23462180573]"); }
                                respCode = BitConverter.ToInt32(buf, 0);
                                buf = frameReader.ReadBytes(4);
                                if (buf.Length != 4) { throw new Exception("Unexpected End Of Download! [E34760843566]"); }
                                respMasterID = BitConverter.ToInt32(buf, 0);
                                // Code 304 with master ID 2 means the cached zip matches what the
                                // server would send. Extraction then reads the existing file and
                                // skips the download.
                                if (respCode == 304 && respMasterID == 2) // Use cached file! :)
                                {
                                    setLblUpdateTop("Reading from installer cache...");
                                    ConsoleWriteLine("Reading from installer cache...");
                                    setPBUpdateTopValue(0);
                                    setPBUpdateTopMax(1);
                                    setPBUpdateTopValue(1);
                                    useCachedFile = true;
                                    break;
                                }
                                else if (respCode == 200)
                                {
                                    break;
                                }
                                else
                                {
                                    // Any other header code leaves this loop and re-runs the outer
                                    // switch with that code, which sends 304, 302, 403 or anything
                                    // else to its own branch.
                                    recheckResponseCode = true;
                                    break;
                                }
                            }
                            else
                            {
                                // A non-zero byte n is followed by n bytes of ASCII status text.
                                // Blank text after trimming is skipped. Text that is not blank is
                                // shown on the top label and logged.
                                buf = frameReader.ReadBytes(streamByte);
                                int numBytesRead = buf.Length;
                                string status_str = Encoding.ASCII.GetString(buf);
                                if (numBytesRead != streamByte) { throw new Exception("Unexpected End Of Download! [E4632063586]"); }
                                status_str = status_str.Trim();
                                if (status_str != "")
                                {
                                    setLblUpdateTop(status_str);
                                    ConsoleWriteLine(status_str);
                                }
                            }
                        }
                        if (recheckResponseCode)
                        {
                            continue;
                        }
                        // After a 200 header the zip bytes follow on the same stream, so the cache
                        // file is opened only now.
                        if(!isLauncherTask && !useCachedFile){
                            f = File.Open(tmpCacheFile, FileMode.Create, FileAccess.ReadWrite);
                        }
                    }
                    if (!useCachedFile)
                    {
                        // onUpdateFound fires once real update data is coming. It does not fire
                        // when the cached zip is reused.
                        if (onUpdateFound != null)
                        {
                            onUpdateFound(this, null);
                        }
                        // Launcher tasks only need to know an update exists. They close the
                        // response and return without downloading or installing.
                        if (isLauncherTask)
                        {
                            installProgressStep_DownloadUpdateRequestResponse = 2;
                            webResponse.Close();
                            if (enableInstallerProgress)
                            {
                                StopInstallerProgressListener();
                            }
                            isInstallUpdateMethodActive = false;
                            return;
                        }
                        // Check-only runs print a marker line and exit the process with code 200.
                        // KillAll runs first, before the process exits.
                        if (updateCheckOnly)
                        {
                            ConsoleWriteLine("IS_SOFTWARE_UPDATE_AVAILABLE:TRUE");
                            Environment.ExitCode = 200;
                            isInstallUpdateMethodActive = false;
                            KillAll();
                            Environment.Exit(Environment.ExitCode);
                            return;
                        }
                        while (true)
                        {
                            if (killUpdateThread) { f.Close(); streamResponse.Close(); installProgressStep_DownloadUpdateRequestResponse = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            byte[] buf = new byte[10240];
                            // A Read returning 0 marks the end of the body. Progress updates per
                            // chunk only when a size is known.
                            int bytesRead = streamResponse.Read(buf, 0, 10240);
                            if (bytesRead == 0)
                            {
                                break;
                            }
                            f.Write(buf, 0, bytesRead);
                            if (responseSize > 0)
                            {
                                setPBUpdateTopValue((int)f.Position);
                            }
                            lastNumBytesRead += bytesRead;
                            DateTime curTime = DateTime.Now;
                            TimeSpan dts = curTime.Subtract(startTime);
                            // Sizes show in megabytes. For example, 5,242,880 bytes shows as
                            // "5.00".
                            string totalMBSize = ((float)responseSize / 1024 / 1024).ToString("#0.00");
                            if (dts.TotalSeconds >= 0.2)
                            {
                                startTime = curTime;
                                double downTotalKiloBytePerSec = (lastNumBytesRead / dts.TotalSeconds) / 1024;
                                lastNumBytesRead = 0;
                                string curMBSize = ((float)f.Position / 1024 / 1024).ToString("#0.00");
                                // lastBytesRead stays 0 here, so the percentage is the file
                                // position over responseSize. For example, 2,621,440 of 5,242,880
                                // shows 50.00%.
                                string dataStr = "Downloaded " + curMBSize + "/" + totalMBSize + "MB  @ " + downTotalKiloBytePerSec.ToString("#0.00") + " KB/s (" + (((f.Position - lastBytesRead) / (double)responseSize) * 100).ToString("#0.00") + "%)";
                                
                                TimeSpan ldts = curTime.Subtract(lastTime);
                                if (ldts.TotalSeconds >= 3)
                                {
                                    lastTime = curTime;
                                    ConsoleWriteLine(dataStr);
                                }
                                setLblUpdateTop(dataStr);
                                setPBUpdateTopValue((int)(f.Position - lastBytesRead));
                            }
                        }
                        ConsoleWriteLine("Download Complete");
                    }
                    // f is null when the cached zip is reused, because it was never opened on that
                    // path.
                    if (f != null)
                    {
                        f.Close();
                    }
                    streamResponse.Close();
                    


                    //#region Installation Procedures
                    //#region Install Files

                    //#region Setup Vars and Open Zip
                    installProgressStep_DownloadUpdateRequestResponse = 2;
                    installProgressStep_ExtractUpdateFiles = 1;
                    setPBUpdateBottomValue(3 - (isNewInstall ? 1 : 0));
                    setLblUpdateBottom("Extracting New Files...");


                    // The client app is stopped unless this process is its own subprocess, and the
                    // client service is always stopped, before files are overwritten.
                    if (!isRunningAsClientAppSubProcess)
                    {
                        LansaTia.Client.Stop();
                    }
                    LansaTia.ClientService.stopNPClientService();
                    if (killUpdateThread) { setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                    // These flags collect what extraction changed. They decide later which
                    // services restart and whether a dbupdate.sql is needed.
                    bool tFlagRestartApache = false;
                    bool tFlagRestartMySQL = false;
                    bool tFlagAddDBUpdateScriptNextSave = false;

                    // Opens whatever is in the cache file: either the zip just downloaded or the
                    // reused one.
                    using (ZipFile zip = new ZipFile(tmpCacheFile))
                    {

                        ConsoleWriteLine("Extracting...");
                        setLblUpdateTop("Extracting...");
                        setPBUpdateTopValue(0);
                        setPBUpdateTopMax(zip.Count);
                        int i = 0;
                        foreach (ZipEntry zf in zip)
                        {
                            if (killUpdateThread) { installProgressStep_ExtractUpdateFiles = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            // Each entry name must resolve inside the install folder. One bad
                            // entry aborts the whole extraction by throwing, with any earlier
                            // entries already written.
                            if (!IsPathInsideFolder(selectedInstallationPath, zf.FileName))
                            {
                                throw new Exception("Update package contains an invalid file path: " + zf.FileName);
                            }
                            // Any entry under www/uploads/db_updates/ sets the flag once. It
                            // causes an empty dbupdate.sql to be created later, which in turn
                            // triggers the database update step.
                            if (!tFlagAddDBUpdateScriptNextSave && zf.FileName.IndexOf("www/uploads/db_updates/") == 0)
                            {
                                tFlagAddDBUpdateScriptNextSave = true;
                            }
                            setPBUpdateTopValue(i++);
                            try
                            {
                                // Existing files are overwritten without prompting. A locked file
                                // raises UnauthorizedAccessException, handled below.
                                zf.Extract(selectedInstallationPath, ExtractExistingFileAction.OverwriteSilently);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // On a locked file, the services that may hold it open are
                                // stopped. For server installs Apache and MariaDB are stopped too,
                                // and both are marked for restart.
                                LansaTia.ClientService.stopNPClientService();
                                if (subinstaller == SubInstallerMode.Server)
                                {
                                    LansaTia.Apache.stopApache();
                                    LansaTia.MariaDB.stopMySQL();
                                    tFlagRestartMySQL = true;
                                    tFlagRestartApache = true;
                                }
                                // After the first failure, up to 11 more tries are made one second
                                // apart. extFailCount runs 0 to 10, and the failure at 10 is
                                // rethrown, so the wait is at most 10 seconds.
                                for (int extFailCount = 0; true; extFailCount++)
                                {
                                    try
                                    {
                                        zf.Extract(selectedInstallationPath, ExtractExistingFileAction.OverwriteSilently);
                                        break;
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        if (extFailCount >= 10) { throw; }
                                        System.Threading.Thread.Sleep(1000);
                                        continue;
                                    }
                                }
                            }
                            if (!zf.IsDirectory)
                            {
                                if (subinstaller == SubInstallerMode.Server)
                                {
                                    // Both dbupdate.sql and lansatia.sql are copied to
                                    // dbupdate.sql.last, replacing any older copy, and the copy is
                                    // stamped with the current UTC time.
                                    if ((zf.FileName == "www/dbupdate.sql") || (zf.FileName == "www/lansatia.sql"))
                                    {
                                        if (File.Exists(selectedInstallationPath + "www\\dbupdate.sql.last"))
                                        {
                                            File.Delete(selectedInstallationPath + "www\\dbupdate.sql.last");
                                        }
                                        File.Copy(selectedInstallationPath + zf.FileName, selectedInstallationPath + "www\\dbupdate.sql.last");
                                        File.SetLastWriteTimeUtc(selectedInstallationPath + "www\\dbupdate.sql.last", DateTime.UtcNow);
                                    }
                                    // Changes under httpd/conf/ or php/ mark Apache for restart,
                                    // and the my.ini path marks MariaDB.
                                    if (zf.FileName.IndexOf("httpd/conf/") == 0 || zf.FileName.IndexOf("php/") == 0 || zf.FileName.IndexOf("mariadb-10.4.12-win32/bin/my.ini") == 0)
                                    {
                                        if (zf.FileName.IndexOf("mariadb-10.4.12-win32/bin/my.ini") != 0)
                                        {
                                            tFlagRestartApache = true;
                                        }
                                        else
                                        {
                                            tFlagRestartMySQL = true;
                                        }
                                        // Only text files are rewritten. Certificates, keys,
                                        // executables and other binary extensions are left as
                                        // extracted.
                                        if (!zf.FileName.EndsWith("."+"crt") && !zf.FileName.EndsWith("."+"ca-bundle") && !zf.FileName.EndsWith("."+"pem") && !zf.FileName.EndsWith("."+"key") && !zf.FileName.EndsWith("."+"exe") && !zf.FileName.EndsWith("."+"dll") && !zf.FileName.EndsWith("."+"obj") && !zf.FileName.EndsWith("."+"bin"))
                                        {
                                            string filedat = File.ReadAllText(selectedInstallationPath + zf.FileName);
                                            // Config text goes through
                                            // UpdateFileSystem_RewriteConfigFileSetAsLocal with
                                            // the install path, and the file is written back only
                                            // if the text changed.
                                            string newFileDat = UpdateFileSystem_RewriteConfigFileSetAsLocal(filedat, selectedInstallationPath);
                                            if (newFileDat != filedat)
                                            {
                                                File.WriteAllText(selectedInstallationPath + zf.FileName, newFileDat);
                                            }
                                        }
                                    }
                                }
                                if (File.Exists(selectedInstallationPath + zf.FileName))
                                {
                                    // Extracted files get the current time as their write time.
                                    File.SetLastWriteTimeUtc(selectedInstallationPath + zf.FileName, DateTime.UtcNow);
                                }
                                // Zip names use forward slashes. They are turned into Windows
                                // separators and doubled separators are collapsed, so C:\X\ plus
                                // www/a.php becomes C:\X\www\a.php, matching the cache keys.
                                string tmpNewFileName = (selectedInstallationPath + zf.FileName).Replace("/", "\\").Replace("\\\\","\\");
                                // The stale checksum entry is dropped first, then a FileChecksum
                                // is constructed for the file's new content.
                                FileChecksum.DeleteCache(tmpNewFileName);
                                new FileChecksum(tmpNewFileName, selectedInstallationPath);
                            }
                        }
                    }
                    //#endregion


                    installProgressStep_ExtractUpdateFiles = 2;


                    //#region Build Folders
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads"))
                    {
                        // The uploads tree and httpd\logs are created if absent. Zips need not
                        // contain empty folders, and the web app and Apache write into these.
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\cache"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\cache");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\conf"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\conf");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\cron"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\cron");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\db_cache"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\db_cache");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\db_updates"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\db_updates");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\log"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\log");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\settings"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\settings");
                    }
                    if (!Directory.Exists(selectedInstallationPath + "www\\uploads\\temp"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "www\\uploads\\temp");
                    }
                    
                    // A licence given for this install is written behind a PHP die() prefix, which
                    // stops execution before the licence text is reached when the file is run
                    // through PHP.
                    if (installAsLicense != "")
                    {
                        File.WriteAllText(selectedInstallationPath + "www\\uploads\\conf\\install.lic.php", "<?php die(); ?>" + installAsLicense);
                    }

                    if (!Directory.Exists(selectedInstallationPath + "httpd\\logs"))
                    {
                        Directory.CreateDirectory(selectedInstallationPath + "httpd\\logs");
                    }
                    //#endregion



                    //#region Delete Orphaned Files
                    if(File.Exists(selectedInstallationPath + "files.del")){
                        installProgressStep_ProcessFileDeleteList = 1;
                        // files.del lists relative paths to remove. Each line is trimmed. Blank
                        // lines, lines starting with # and lines containing a .. segment are
                        // skipped, and any other line must resolve inside the folder and exist
                        // before it is deleted.
                        string[] deleteList = File.ReadAllLines(selectedInstallationPath + "files.del");
                        foreach(string delpath in deleteList){
                            string delpath2 = delpath.Trim();
                            if(!(
                                delpath2.Length == 0 || delpath2.StartsWith("#") ||
                                delpath2.Contains("../") || delpath2.Contains("..\\") || delpath2.Contains("\\..") || delpath2.Contains("/..")
                            ) && IsPathInsideFolder(selectedInstallationPath, delpath2) && File.Exists(selectedInstallationPath + delpath2)){
                                File.Delete(selectedInstallationPath + delpath2);
                            }
                        }
                        
                    }
                    installProgressStep_ProcessFileDeleteList = 2;
                    //#endregion


                    if (subinstaller == SubInstallerMode.Server)
                    {
                        //#region Remove Install.php
                        installProgressStep_RemoveInstallPHPFile = 1;
                        // install.php is removed only when the flag asks for it, and the flag is
                        // cleared either way so it applies to a single update.
                        if (deleteInstallPHPAfterNextUpdate && File.Exists(selectedInstallationPath + "www\\install.php"))
                        {
                            File.Delete(selectedInstallationPath + "www\\install.php");
                        }
                        deleteInstallPHPAfterNextUpdate = false;
                        // An empty dbupdate.sql is enough for the database update step below to
                        // run dbupdate.php.
                        if (tFlagAddDBUpdateScriptNextSave)
                        {
                            string dbUpdatePath = selectedInstallationPath + "\\www\\dbupdate.sql";
                            if (!File.Exists(dbUpdatePath))
                            {
                                File.WriteAllText(dbUpdatePath, "");
                            }
                        }
                        //#endregion
                    }




                    //#region Add Sample My_Defines
                    installProgressStep_RemoveInstallPHPFile = 2;
                    // A local my_defines.php is created from the default once and never
                    // overwritten afterwards.
                    if (!File.Exists(selectedInstallationPath + "www\\includes\\my_defines.php") && File.Exists(selectedInstallationPath + "www\\includes\\my_defines.default.php"))
                    {
                        ConsoleWriteLine("Creating includes\\my_defines.php from includes\\my_defines.default.php");
                        File.Copy(selectedInstallationPath + "www\\includes\\my_defines.default.php", selectedInstallationPath + "www\\includes\\my_defines.php");
                    }
                    //#endregion




                    //#region Set File Permisions
                    installProgressStep_ResetInstallFilePerms = 1;
                    if (killUpdateThread) { installProgressStep_ResetInstallFilePerms = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                    // Permissions are reset after all files are written and before services start
                    // again.
                    UpdateFileSystem_ResetFilePermissions();
                    installProgressStep_ResetInstallFilePerms = 2;
                    //#endregion


                    //#endregion

                    if ((!silent) & checkForUpdateMessages)
                    {
                        // The prestart hook runs after the files are in place and before any
                        // service restarts.
                        UpdateFileSystem_CheckForSystemConfigurationInstructions("prestart");
                    }


                    //#region Reregister firewall rules
                    if(subinstaller == SubInstallerMode.Server){
                        // Firewall rules are registered again on every server pass, using the
                        // install path.
                        RegisterFirewallRules(selectedInstallationPath);
                    }
                    //#endregion



                    //#region Restart Services


                    if (subinstaller == SubInstallerMode.Server)
                    {
                        //#region Restart HTTPD

                        if (tFlagRestartApache)
                        {
                            // Apache restarts only when a config file under httpd/conf/ or php/
                            // changed, or when a locked file forced it to stop.
                            if (killUpdateThread) { installProgressStep_RestartApacheStop = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            ConsoleWriteLine("Restarting HTTPD...  (stopping)");
                            setLblUpdateTop("Restarting HTTPD...  (stopping)");
                            LansaTia.Apache.stopApache();
                            installProgressStep_RestartApacheStop = 2;
                            installProgressStep_RestartApacheStart = 1;
                            if (killUpdateThread) { installProgressStep_RestartApacheStart = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            ConsoleWriteLine("Restarting HTTPD...  (starting)");
                            setLblUpdateTop("Restarting HTTPD...  (starting)");
                            // Outside single mode Apache runs as a service. If no service is
                            // found, it is installed before starting.
                            if (LansaTia.Installation.getInstallationMode() != "single" && LansaTia.Apache.getApacheService() == null)
                            {
                                LansaTia.Apache.installApache();
                            }
                            LansaTia.Apache.startApache();
                        }
                        else
                        {
                            // A skipped restart is still marked done, so the progress listener
                            // sees the step as complete.
                            installProgressStep_RestartApacheStop = 2;
                            installProgressStep_RestartApacheStart = 2;
                        }
                        //#endregion


                        //#region Restart Database Server

                        if (tFlagRestartMySQL)
                        {
                            installProgressStep_RestartMariaDBStop = 1;
                            if (killUpdateThread) { installProgressStep_RestartMariaDBStop = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            ConsoleWriteLine("Restarting MySQLD...  (stopping)");
                            setLblUpdateTop("Restarting MySQLD...  (stopping)");
                            LansaTia.MariaDB.stopMySQL();
                            installProgressStep_RestartMariaDBStop = 2;
                            installProgressStep_RestartMariaDBStart = 1;
                            if (killUpdateThread) { installProgressStep_RestartMariaDBStart = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            ConsoleWriteLine("Restarting MySQLD...  (starting)");
                            setLblUpdateTop("Restarting MySQLD...  (starting)");
                            LansaTia.MariaDB.startMySQL();
                            installProgressStep_RestartMariaDBStart = 2;
                        }
                        else
                        {
                            installProgressStep_RestartMariaDBStop = 2;
                            installProgressStep_RestartMariaDBStart = 2;
                        }
                        //#endregion

                    }
                    else
                    {
                        // Client installs have no Apache or MariaDB, so those steps are marked
                        // done.
                        installProgressStep_RestartApacheStop = 2;
                        installProgressStep_RestartApacheStart = 2;
                        installProgressStep_RestartMariaDBStop = 2;
                        installProgressStep_RestartMariaDBStart = 2;
                    }

                    //#region Restart NPClientService

                    installProgressStep_RestartClientServiceStop = 1;
                    // The client service was stopped before extraction. It is stopped again and
                    // started here, so it runs the new files.
                    LansaTia.ClientService.stopNPClientService();
                    installProgressStep_RestartClientServiceStop = 2;

                    installProgressStep_RestartClientServiceStart = 1;
                    LansaTia.ClientService.startNPClientService();
                    installProgressStep_RestartClientServiceStart = 2;


                    installProgressStep_WriteClientInstallationFlagFile = 1;
                    // Client installs leave a client\.installed marker file.
                    if (subinstaller == SubInstallerMode.Client)
                    {
                        File.WriteAllText(selectedInstallationPath + "\\client\\.installed", "");
                    }
                    installProgressStep_WriteClientInstallationFlagFile = 2;

                    //#endregion


                    //#region Delete Update Temp File

                    installProgressStep_RemoveUpdateTempDownloadFile = 1;
                    // The cache zip is deleted at this point, once its files have been extracted.
                    if (!isCachedMD5Present)
                    {
                        File.Delete(tmpCacheFile);
                    }
                    installProgressStep_RemoveUpdateTempDownloadFile = 2;

                    //#endregion


                    //#region Download lansatia.sql if new install
                    if (isNewInstall && !File.Exists(selectedInstallationPath + "www\\lansatia.sql"))
                    {
                        // A new install without lansatia.sql fetches the clean database script.
                        // The GET is sent with the licence and OS version. A non-200 reply is
                        // logged and the run continues without it.
                        ConsoleWriteLine("Download clean database...");
                        string requestUrl = LansaTia.Core.NPCLEAN_DOWNLOAD_URL + "&nplic=" + Uri.EscapeUriString(nplic);
                        requestUrl += "&os=" + Uri.EscapeUriString(Environment.OSVersion.Version.ToString());
                        requestUrl += "&caller=windowsinstaller-" + VersionNumber.ToString();
                        requestUrl += "&subinstaller=" + subinstaller.ToString().ToLower();
                        requestUrl += "&isNewInstall=" + (isNewInstall ? "1":"0");
                        HttpWebResponse webResponse2;
                        HttpWebRequest req2 = (HttpWebRequest)WebRequest.Create(requestUrl);
                        req2.Method = "GET";
                        req2.Timeout = 480 * 1000; // 8 minutes
                        try
                        {
                            // Modern TLS is enabled before this GET.
                            LansaTia.Network.EnableModernTls();
                            webResponse2 = (HttpWebResponse)req2.GetResponse();
                        }
                        catch (WebException ex)
                        {
                            if (ex.Response == null || ex.Status != WebExceptionStatus.ProtocolError)
                            {
                                throw;
                            }
                            webResponse2 = (HttpWebResponse)ex.Response;
                        }
                        // An error status taken from the WebException is closed and only logged,
                        // so it does not stop the install.
                        if (webResponse2.StatusCode != HttpStatusCode.OK)
                        {
                            webResponse2.Close();
                            ConsoleWriteLine("Download clean database failed!");
                        }
                        else
                        {
                            StreamReader sr = new StreamReader(webResponse2.GetResponseStream());
                            string cleanSQLData = sr.ReadToEnd();
                            sr.Close();
                            File.WriteAllText(selectedInstallationPath + "www\\lansatia.sql", cleanSQLData);
                        }
                    }
                    //#endregion
                    //#region Copy install.php from np_install.php (new install, else assume file present and up to date
                    if (isNewInstall && !File.Exists(selectedInstallationPath + "www\\install.php") && File.Exists(selectedInstallationPath + "www\\np_install.php"))
                    {
                        // New installs get install.php from np_install.php when it is present and
                        // install.php is not.
                        File.Copy(selectedInstallationPath + "www\\np_install.php", selectedInstallationPath + "www\\install.php");
                    }
                    //#endregion



                    //#region Install DB
                    setPBUpdateTopValue(0);
                    setPBUpdateBottomValue(4 - (isNewInstall ? 1 : 0));
                    // A fresh database install needs both lansatia.sql and install.php. An update
                    // needs only dbupdate.sql, which may be the empty one created above.
                    bool isFreshWebInstallRunNeeded = File.Exists(selectedInstallationPath + "www\\lansatia.sql") && File.Exists(selectedInstallationPath + "www\\install.php");
                    bool isUpdateWebInstallRunNeeded = File.Exists(selectedInstallationPath + "www\\dbupdate.sql");
                    if (isFreshWebInstallRunNeeded || isUpdateWebInstallRunNeeded)
                    {
                        setLblUpdateBottom("Database Maintenance");
                        try
                        {
                            // Outside single mode on a server, missing Apache or MariaDB services
                            // are installed and started before the database step.
                            if (LansaTia.Installation.getInstallationMode() != "single" && subinstaller == SubInstallerMode.Server)
                            {
                                if (LansaTia.Apache.getApacheService() == null)
                                {
                                    LansaTia.Apache.installApache();
                                    LansaTia.Apache.startApache();
                                }
                                if (LansaTia.MariaDB.getMySQLService() == null)
                                {
                                    LansaTia.MariaDB.installMySQL();
                                    LansaTia.MariaDB.startMySQL();
                                }
                            }
                            if (!LansaTia.Apache.isApacheRunning())
                            {
                                setLblUpdateTop("Starting Apache...");
                                ConsoleWriteLine("Apache not running. Starting...");
                                LansaTia.Apache.startApache();
                                ConsoleWriteLine("Waiting for Apache to start...");
                                setLblUpdateTop("Waiting for Apache to start...");
                                // Each service gets up to 30 checks 100 ms apart, about 3 seconds
                                // in all. Only a warning is logged if it still is not running.
                                for (int attempt = 0; attempt < 30 && !LansaTia.Apache.isApacheRunning(); attempt++)
                                {
                                    System.Threading.Thread.Sleep(100);
                                }
                                if (!LansaTia.Apache.isApacheRunning())
                                {
                                    ConsoleWriteLine("WARNING: Apache does not appear to be running!");
                                }
                            }
                            if (!LansaTia.MariaDB.isMySQLRunning())
                            {
                                setLblUpdateTop("Starting MariaDB...");
                                ConsoleWriteLine("MariaDB not running. Starting...");
                                LansaTia.MariaDB.startMySQL();
                                ConsoleWriteLine("Waiting for MariaDB to start...");
                                setLblUpdateTop("Waiting for MariaDB to start...");
                                for (int attempt = 0; attempt < 30 && !LansaTia.MariaDB.isMySQLRunning(); attempt++)
                                {
                                    System.Threading.Thread.Sleep(100);
                                }
                                if (!LansaTia.MariaDB.isMySQLRunning())
                                {
                                    ConsoleWriteLine("WARNING: MariaDB does not appear to be running!");
                                }
                            }
                        }
                        catch (Exception ex0)
                        {
                            // A failure starting services is shown in a dialog with type, message
                            // and stack trace. The database steps are still attempted.
                            string err = "";
                            err += "An error occurred while starting core system services in preparation to install, or update, the database!\n";
                            err += "Type: " + ex0.GetType().FullName + "\n";
                            err += "Message: " + ex0.Message + "\n";
                            err += "StackTrace: \n" + ex0.StackTrace;
                            showErrorDialog(ex0, err);
                        }
                        
                    }
                    installProgressStep_DBInstall = 1;
                    if (isFreshWebInstallRunNeeded)
                    {

                        if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                        // mysqlExecSQL returns query output as text. Blank output for the zones
                        // count is what triggers the schema install, so an existing schema is left
                        // alone.
                        if (LansaTia.MariaDB.mysqlExecSQL("SELECT COUNT(*) FROM lansatia.zones").Trim() == "")
                        {
                            if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            setPBUpdateTopValue(0);
                            ConsoleWriteLine("Executing Schema Installation Script...");
                            setLblUpdateTop("Installing Database Schema...");

                            try
                            {
                                // The schema is created before the web installer runs, so later
                                // phases have a database to connect to.
                                LansaTia.MariaDB.mysqlExecSQL("CREATE SCHEMA IF NOT EXISTS `lansatia`");
                                WebSessionConnection webSessionClient = new PelraNix.WebSessionConnection(LansaTia.Core.LOCAL_NP_URL);
                                setLblUpdateTop("Connecting...");
                                string webSessionClient_pageHtml = "";
                                bool didStartApacheForInstall = false;
                                // The first page fetch gets up to 9 tries, i from 8 down to 0, one
                                // second apart. A 500 reply ends the loop without error, and a
                                // failure on the last try is rethrown.
                                for (int i = 8; i >= 0; i--)
                                {
                                    try
                                    {
                                        webSessionClient_pageHtml = webSessionClient.Get("?hcuid=5629809782134690&reqid=" + installerClientRequestID.ToString());
                                        break;
                                    }
                                    catch (WebException ex)
                                    {
                                        if (ex.Message.Contains("(500) Internal Server Error")) { break; }
                                        if (i == 0) { throw ex; }
                                        // Apache is started at most once during these retries,
                                        // only when it is found stopped.
                                        if (!didStartApacheForInstall && !LansaTia.Apache.isApacheRunning())
                                        {
                                            didStartApacheForInstall = true;
                                            setLblUpdateTop("Starting Apache...");
                                            ConsoleWriteLine("Apache not running. Starting...");
                                            LansaTia.Apache.startApache();
                                            ConsoleWriteLine("Waiting for Apache to start...");
                                            setLblUpdateTop("Waiting for Apache to start...");
                                            for (int attempt = 0; attempt < 30 && !LansaTia.Apache.isApacheRunning(); attempt++)
                                            {
                                                System.Threading.Thread.Sleep(100);
                                            }
                                            if (!LansaTia.Apache.isApacheRunning())
                                            {
                                                ConsoleWriteLine("WARNING: Apache does not appear to be running!");
                                            }
                                        }
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }

                                if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }

                                setLblUpdateTop("Verifying PHP Components...");
                                string dependencyCheckStatus;
                                // PHP dependencies must be ready before the installer phases. On a
                                // first run the user is asked to restart and the run stops.
                                if (!WaitForPHPDependenciesReady(webSessionClient, out dependencyCheckStatus))
                                {
                                    if (!isResumeRun)
                                    {
                                        ConsoleWriteLine("PHP components not ready (" + dependencyCheckStatus + "). Requesting a restart.");
                                        PromptRestartToFinishInstall(dependencyCheckStatus);
                                        installProgressStep_DBInstall = 4;
                                        setUpdateViewAsDone();
                                        if (enableInstallerProgress) { StopInstallerProgressListener(); }
                                        isInstallUpdateMethodActive = false;
                                        return;
                                    }

                                    // A resumed run that is still not ready reports failure and
                                    // stops. Silent runs also set exit code 28.
                                    ConsoleWriteLine("PHP components still not ready after resume (" + dependencyCheckStatus + "). Stopping.");
                                    PromptDependenciesFailed(dependencyCheckStatus);
                                    if (silent) { Environment.ExitCode = 28; }
                                    installProgressStep_DBInstall = 4;
                                    setUpdateViewAsDone();
                                    if (enableInstallerProgress) { StopInstallerProgressListener(); }
                                    isInstallUpdateMethodActive = false;
                                    return;
                                }

                                setLblUpdateTop("Starting Session...");
                                // A session is opened through index.php first, so the install.php
                                // phases run as a logged-in user.
                                NameValueCollection vars = new NameValueCollection();
                                vars.Add("logoutothers", "1");
                                vars.Add("logincompanyid", "0");
                                vars.Add("entered_login", "admin");
                                vars.Add("entered_password", "pass");
                                webSessionClient_pageHtml = webSessionClient.Post("index.php?ajax=1&tmpl=json&isNPInstaller=1&hcuid=785123097256&reqid=" + installerClientRequestID.ToString(), vars);
                                
                                if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                                setLblUpdateTop("Verifying Requirements...");
                                NameValueCollection vars2 = new NameValueCollection();
                                vars2.Add("phase", "1");
                                // install.php phases 1 to 4 run in order on the same session:
                                // requirements, connection check, writing the config, then the
                                // schema. Cancel is checked between phases.
                                webSessionClient_pageHtml = webSessionClient.Post("install.php?phase=1&ajax=1&tmpl=json&isNPInstaller=1&hcuid=537284234&reqid=" + installerClientRequestID.ToString(), vars2);


                                if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                                setLblUpdateTop("Checking Database Connection...");
                                NameValueCollection vars3 = new NameValueCollection();
                                vars3.Add("phase", "2");
                                webSessionClient_pageHtml = webSessionClient.Post("install.php?phase=2&ajax=1&tmpl=json&isNPInstaller=1&hcuid=53834786546&reqid=" + installerClientRequestID.ToString(), vars3);
                                

                                if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                                setLblUpdateTop("Writing Database Configuration...");
                                NameValueCollection vars4 = new NameValueCollection();
                                vars4.Add("phase", "3");
                                vars4.Add("np_host", "p:127.0.0.1");
                                vars4.Add("np_user", "root");
                                vars4.Add("np_pass", "");
                                vars4.Add("np_db", "lansatia");
                                webSessionClient_pageHtml = webSessionClient.Post("install.php?phase=3&ajax=1&tmpl=json&isNPInstaller=1&hcuid=6835903863456&reqid=" + installerClientRequestID.ToString(), vars4);
                                

                                if (killUpdateThread) { installProgressStep_DBInstall = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                                setLblUpdateTop("Writing Database Schema...");
                                NameValueCollection vars5 = new NameValueCollection();
                                vars5.Add("phase", "4");
                                // Phase 4 repeats phase 3's connection values, read back from
                                // vars4 so the two cannot differ.
                                vars5.Add("np_host", vars4["np_host"]);
                                vars5.Add("np_user", vars4["np_user"]);
                                vars5.Add("np_pass", vars4["np_pass"]);
                                vars5.Add("np_db", "lansatia");
                                webSessionClient_pageHtml = webSessionClient.Post("install.php?phase=4&ajax=1&tmpl=json&isNPInstaller=1&hcuid=87073865615&reqid=" + installerClientRequestID.ToString(), vars5);
                                // Phase 4's page is checked for the unresolved-requirements text.
                                // If it is found, an exception is thrown so the failure reaches
                                // the dialog below rather than passing silently.
                                if (webSessionClient_pageHtml != null && webSessionClient_pageHtml.IndexOf("You must resolve the issues marked in red") != -1)
                                {
                                    throw new Exception("The LansaTia setup page reported unresolved system requirements, so the database schema was not installed.");
                                }
                            }
                            catch (Exception ex1)
                            {

                                // Schema install errors only show a dialog. The run continues to
                                // the update step and completion.
                                string err = "";
                                err += "An error occurred while processing the database schema installation!\n\n";
                                err += ex1.Message;
                                showErrorDialog(ex1, err);
                            }
                        }
                    }
                    installProgressStep_DBInstall = 2;
                    installProgressStep_DBUpdate = 1;
                    if (isUpdateWebInstallRunNeeded)
                    {
                        if (killUpdateThread) { installProgressStep_DBUpdate = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                        setPBUpdateTopValue(0);
                        ConsoleWriteLine("Updating Database...");
                        setLblUpdateTop("Updating Database...");
                        setLblUpdateBottom("Database Update Script");
                        try
                        {
                            if (killUpdateThread) { installProgressStep_DBUpdate = 4; setUpdateViewAsDone(); if (enableInstallerProgress) { StopInstallerProgressListener(); } isInstallUpdateMethodActive = false; return; }
                            byte[] authRandomBytes = new byte[4];
                            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                            {
                                rng.GetBytes(authRandomBytes);
                            }
                            // Four random bytes become a non-negative int by masking off the sign
                            // bit. For example, bytes reading -5 become 2147483643. The number is
                            // passed to dbupdate.php, and its MD5 is left in a key file for the
                            // script to compare against.
                            int numForAuthCS = BitConverter.ToInt32(authRandomBytes, 0) & int.MaxValue;
                            // Create MD5 authCheck to authorize the database update script.
                            using (MD5 md5 = MD5.Create())
                            {
                                byte[] hashBytes;
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // The byte count is the string length, which matches because
                                    // each decimal digit is one ASCII byte.
                                    ms.Write(Encoding.ASCII.GetBytes(numForAuthCS.ToString()), 0, numForAuthCS.ToString().Length);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    hashBytes = md5.ComputeHash(ms);
                                    ms.Close();
                                }
                                // The hash is written as uppercase hex pairs and lowercased before
                                // saving, giving 32 lowercase characters behind a PHP die()
                                // prefix.
                                StringBuilder sb = new StringBuilder();
                                for (int x = 0; x < hashBytes.Length; x++)
                                {
                                    sb.Append(hashBytes[x].ToString("X2"));
                                }
                                string checksum = sb.ToString();
                                File.WriteAllText(selectedInstallationPath + "www\\uploads\\temp\\dbupdate.authkey.php", "<?php die(); ?>" + checksum.ToLower());
                            }
                            // dbupdate.php runs with www as its working folder, which is why the
                            // PHP path is relative to it. The key file is deleted once the call
                            // returns.
                            LansaTia.Windows.Exec("..\\php\\php.exe dbupdate.php --auth-key " + numForAuthCS.ToString(), selectedInstallationPath + "\\www");
                            File.Delete(selectedInstallationPath + "www\\uploads\\temp\\dbupdate.authkey.php");
                        }
                        catch (Exception ex)
                        {



                            // Update failures only show a dialog. The key file may remain when an
                            // exception is thrown before the delete.
                            string err = "";
                            err += "An error occurred while processing the database update!\n\n";
                            err += "Message: " + ex.Message + "\n";
                            showErrorDialog(ex, err);

                        }
                    }
                    installProgressStep_DBUpdate = 2;
                    //#endregion
                    //#endregion


                    //#region Done Installing or Updating
                    setPBUpdateTopValue(1);
                    // Both bars are set to full and the label reports install or update complete.
                    setPBUpdateBottomValue(1);
                    setPBUpdateTopMax(1);
                    setPBUpdateBottomMax(1);
                    setLblUpdateTop("Cleaning Up...");
                    if (isNewInstall)
                    {
                        setLblUpdateBottom("Installation Complete!");
                    }
                    else
                    {
                        setLblUpdateBottom("Update Complete!");
                    }
                    //#endregion


                }
                else if (respCode == 304)
                {
                    // 304 means nothing changed. The run still continues to shortcuts,
                    // registration and the after-update hook unless it is check-only.
                    installProgressStep_DownloadUpdateRequestResponse = 2;
                    ConsoleWriteLine("No New Updates Found");
                    setPBUpdateTopValue(1);
                    setPBUpdateTopMax(1);
                    setPBUpdateBottomValue(1);
                    setPBUpdateBottomMax(1);
                    setLblUpdateTop("Done!");
                    setLblUpdateBottom("No Update!");
                    if (onUpdateNotFound != null)
                    {
                        onUpdateNotFound(this, null);
                    }
                    // Check-only runs exit with code 304 after a FALSE marker line.
                    if (updateCheckOnly)
                    {
                        ConsoleWriteLine("IS_SOFTWARE_UPDATE_AVAILABLE:FALSE");
                        isInstallUpdateMethodActive = false;
                        Environment.ExitCode = 304;
                        KillAll();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                }
                else if (respCode == 302)
                {
                    // 302 reports an update without a file body. Check-only runs exit with code
                    // 302.
                    installProgressStep_DownloadUpdateRequestResponse = 2;
                    ConsoleWriteLine("New Updates Found");
                    setPBUpdateTopValue(1);
                    setPBUpdateTopMax(1);
                    setPBUpdateBottomValue(1);
                    setPBUpdateBottomMax(1);
                    setLblUpdateTop("Done!");
                    setLblUpdateBottom("Update Found!");
                    if (onUpdateFound != null)
                    {
                        onUpdateFound(this, null);
                    }
                    if (updateCheckOnly)
                    {
                        ConsoleWriteLine("IS_SOFTWARE_UPDATE_AVAILABLE:TRUE");
                        Environment.ExitCode = 302;
                        isInstallUpdateMethodActive = false;
                        KillAll();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                }
                else if (respCode == 403)
                {
                    // 403 is treated like no update for the events, and check-only runs exit with
                    // code 403.
                    installProgressStep_DownloadUpdateRequestResponse = 2;
                    ConsoleWriteLine("Update Not Allowed");
                    setPBUpdateTopValue(1);
                    setPBUpdateTopMax(1);
                    setPBUpdateBottomValue(1);
                    setPBUpdateBottomMax(1);
                    setLblUpdateTop("Done!");
                    setLblUpdateBottom("Update Not Allowed");
                    if (onUpdateNotFound != null)
                    {
                        onUpdateNotFound(this, null);
                    }
                    if (updateCheckOnly)
                    {
                        ConsoleWriteLine("IS_SOFTWARE_UPDATE_AVAILABLE:FALSE");
                        isInstallUpdateMethodActive = false;
                        Environment.ExitCode = 403;
                        KillAll();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                }
                else
                {
                    // Any other code is an error. The checksum cache is flushed first, so the
                    // checksum work done in this run is kept.
                    installProgressStep_DownloadUpdateRequestResponse = -1;
                    ConsoleWriteLine("Server Error - Reponse Code: " + respCode + "-" + respMasterID);
                    if (FileChecksum.CacheWasModified)
                    {
                        FileChecksum.WriteCacheFile();
                    }
                    setPBUpdateTopValue(0);
                    setPBUpdateBottomValue(0);
                    setLblUpdateTop("Error!");
                    setLblUpdateBottom("Error!");
                    if (updateCheckOnly)
                    {
                        ConsoleWriteLine("IS_SOFTWARE_UPDATE_AVAILABLE:ERROR");
                        Environment.ExitCode = 500;
                        isInstallUpdateMethodActive = false;
                        KillAll();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                    if (onUpdateNotFound != null)
                    {
                        onUpdateNotFound(this, null);
                    }
                    isInstallUpdateMethodActive = false;
                    // Non-check-only runs throw after firing onUpdateNotFound, with the code and
                    // master ID in the message.
                    throw new Exception("Bad reponse code when requesting cmd=UpdateFilesystem from API: " + respCode + "-" + respMasterID);
                }
                // Every branch except the rechecked header ends the loop after one pass.
                break;
            }
            //#endregion


            //#region Create Desktop Shortcut


            if (!noDesktopShortcutInstall && !updateCheckOnly)
            {
                // Shortcuts are skipped for check-only runs or when noDesktopShortcutInstall is
                // set.
                installProgressStep_CreateDesktopShortcut = 1;
                if (subinstaller == SubInstallerMode.Client)
                {
                    ConsoleWriteLine("Creating Client Desktop Shortcut...");
                    // The shortcut is built through the shell's COM link object and saved through
                    // its IPersistFile interface.
                    IShellLink link = (IShellLink)new ShellLink();
                    link.SetDescription("LansaTia");
                    link.SetPath(selectedInstallationPath + @"client/LansaTia Client.exe");
                    System.Runtime.InteropServices.ComTypes.IPersistFile file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // The client shortcut is written only if LansaTia.lnk does not exist on the
                    // desktop yet.
                    if (!File.Exists(Path.Combine(desktopPath, "LansaTia.lnk")))
                    {
                        file.Save(Path.Combine(desktopPath, "LansaTia.lnk"), false);
                    }
                }
                else if (subinstaller == SubInstallerMode.Server && ((nplic == "")|isNewInstall))
                {
                    // The server launcher shortcut is saved when the licence is blank or the
                    // install is new, overwriting any existing LansaTia.lnk.
                    ConsoleWriteLine("Creating Launcher Desktop Shortcut...");
                    IShellLink link = (IShellLink)new ShellLink();
                    link.SetDescription("LansaTia");
                    link.SetPath(selectedInstallationPath + "LansaTia Launcher.exe");
                    System.Runtime.InteropServices.ComTypes.IPersistFile file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    file.Save(Path.Combine(desktopPath, "LansaTia.lnk"), false);
                }
                installProgressStep_CreateDesktopShortcut = 2;
            }
            if (!updateCheckOnly)
            {
                // Windows registration and the Start menu shortcut run on every non-check-only
                // pass, including ones with no update.
                installProgressStep_RegisterInstalledApp = 1;
                RegisterInstallationWithWindows(selectedInstallationPath);
                CreateStartMenuShortcut(selectedInstallationPath);
                installProgressStep_RegisterInstalledApp = 2;
            }
            //#endregion





            installProgressStep_FinalChecksumCacheFlush = 1;
            // The final flush saves checksums recomputed during extraction.
            if (FileChecksum.CacheWasModified)
            {
                FileChecksum.WriteCacheFile();
            }
            installProgressStep_FinalChecksumCacheFlush = 2;


            // The postinstall hook runs after registration and the cache flush.
            if((!silent) & checkForUpdateMessages){
                UpdateFileSystem_CheckForSystemConfigurationInstructions("postinstall");
            }



            installProgressStep_ExecAfterUpdateCompleteWithChanges = 1;
            // Interactive runs pause one second before the after-update hook. Launcher tasks and
            // silent runs do not.
            if (!isLauncherTask && !silent)
            {
                System.Threading.Thread.Sleep(1000);
            }
            // This hook is reached on every path that gets this far, including the 304 path with
            // no changes.
            afterUpdateCompletedWithChanges();
            installProgressStep_ExecAfterUpdateCompleteWithChanges = 2;

            try{
                string hw = LansaTia.Windows.getHardwareInfo();
                File.WriteAllText(selectedInstallationPath + "www\\uploads\\hw.info", LansaTia.Core.Encrypt(hw));
            }catch(Exception){}


            // Reached only after all steps. Early exits clear the flag themselves.
            isInstallUpdateMethodActive = false;
        }

        /// <summary>
        /// Tells whether a name joined to a base folder still resolves inside that folder. It
        /// returns false on any path error instead of throwing.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string relativeName)
        {
            try
            {
                // An empty or null base means the current directory.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator stops a sibling from matching. Without it, base C:\App
                // would also accept C:\Apples\x.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // GetFullPath resolves .. and mixed separators. For example, base C:\X\ with
                // ../other.txt gives C:\other.txt, which fails the check.
                string targetPath = Path.GetFullPath(basePath + relativeName);
                // The comparison ignores case, matching Windows paths.
                return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // An invalid path, such as one with bad characters, counts as outside.
                return false;
            }
        }
    }
}
