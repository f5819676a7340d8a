/*
 * Computes an eight-byte XOR checksum for installation files, held as an eight-character string
 * with one byte value per character, and memoises results in a static dictionary keyed by the
 * normalised filename. Constructing a FileChecksum first tries the cache. It accepts an entry only
 * if the file on disk still has the recorded length and last write time; otherwise it reads the
 * file, folds it and stores a fresh entry through SetCache. Selected configuration files are
 * checksummed as ASCII text after frmMain.UpdateFileSystem_RewriteConfigFileSetAsRemote rewrites
 * them, and everything else as raw bytes. ReadCacheFile replaces the whole cache from
 * filechecksumcache.bin under the installation path, and WriteCacheFile prunes entries for
 * vanished files and saves it, so loading belongs before the first checksum and saving after the
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using LansaTia;

namespace PelraNix
{
    /// <summary>
    /// Each instance does all its work in the constructor; filename is the cache key and
    /// realfilename is the path whose size and time are checked.
    /// </summary>
    class FileChecksum
    {
        public string filename;
        //get rid of 'dbupdate.sql.last' and instead point to 'dbupdate.sql' file, so that when that file is removed it will trigger a new install
        public string realfilename;
        public const string fileheader = "FILECACHECHECKSUMSv1";
        /// <summary>
        /// Shared by all instances and the static methods; each value carries both names, so
        /// DeleteCache can find an entry by its real path although the dictionary is keyed by the
        /// remapped one.
        /// </summary>
        private static Dictionary<string, CachedDataObj> Cache = new Dictionary<string, CachedDataObj>();
        /// <summary>
        /// Set whenever an entry is added, replaced or dropped, and cleared by ReadCacheFile and at
        /// the start of WriteCacheFile; nothing in this class reads it.
        /// </summary>
        public static bool CacheWasModified = false;
        public string checksum = "\x00\x00\x00\x00\x00\x00\x00\x00";
        /// <summary>
        /// Renders each character's low byte as a decimal joined by commas, e.g. bytes 8, 2 and 3
        /// give "8, 2, 3"; an untouched checksum gives eight zeros.
        /// </summary>
        public string checksum_debug_string
        {
            get
            {
                string v = "";
                for (int i = 0; i < checksum.Length; i++)
                {
                    if (v != "") v = v + ", ";
                    v = v + ((byte)checksum[i]).ToString();
                }
                return v;
            }
        }
        public FileChecksum(string filename, string installPath)
        {
            // Turns forward slashes into backslashes, then collapses doubled backslashes in a
            // single pass, so "www//a" becomes "www\a" but a run of three separators still leaves
            // two.
            this.filename = filename.Replace("/", "\\").Replace("\\\\", "\\");
            realfilename = this.filename;
            // The remap fires only when installPath uses backslashes and ends with a separator,
            // because the test is a plain string comparison; afterwards the cache key names
            // dbupdate.sql while the size and time checks keep using the .last file.
            if (this.filename == installPath + "www\\dbupdate.sql.last")
            {
                this.filename = installPath + "www\\dbupdate.sql";
            }

            bool doStandardChecksum = true;
            // The lookup uses the remapped key, but the size and time check reads realfilename, so
            // a hit needs the same pairing of the two names as when the entry was stored.
            if(Cache.ContainsKey(this.filename)){
                CachedDataObj cacheItem = Cache[this.filename];
                FileInfo info = new FileInfo(realfilename);
                // A cache hit needs an existing file with both the exact length and the exact last
                // write time; any mismatch drops the entry and recomputes.
                if (info.Exists && info.Length == cacheItem.filesize && info.LastWriteTime == cacheItem.mtime)
                {
                    checksum = cacheItem.checksum;
                    doStandardChecksum = false;
                }
                else
                {
                    // The stale entry is dropped here; the recomputation below puts a new one back
                    // unless the raw read fails.
                    Cache.Remove(this.filename);
                    CacheWasModified = true;
                }
            }

            if (doStandardChecksum)
            {
                MemoryStream dataStream;
                bool unreadable = false;
                // Text handling applies when the argument as passed, before slash normalisation,
                // starts with the httpd conf, php.ini or php extras prefix and lacks every listed
                // suffix, or when it ends in php.ini or .htaccess in any directory; && binds
                // tighter than ||, so the suffix list only filters the prefix cases.
                if (
                        (filename.IndexOf(installPath + "httpd\\conf\\") == 0
                        || filename.IndexOf(installPath + "php\\php.ini") == 0
                        || filename.IndexOf(installPath + "php\\extras\\") == 0)
                        && (!filename.EndsWith(".crt")
                                && !filename.EndsWith(".ca-bundle")
                                && !filename.EndsWith(".pem")
                                && !filename.EndsWith(".key")
                                && !filename.EndsWith(".exe")
                                && !filename.EndsWith("rfclist")
                                && !filename.EndsWith(".diff")
                                && !filename.EndsWith(".mibs")
                                && !filename.EndsWith(".bin")
                                && !filename.EndsWith(".ttf")
                                && !filename.EndsWith(".fft")
                                && !filename.EndsWith(".fdb")
                        ) || (
                                filename.EndsWith("\\php.ini") || filename.EndsWith("\\.htaccess")
                        )

                    )
                {
                    // Unlike the raw branch, a read failure here is not caught and leaves the
                    // constructor as an exception. The checksum covers the rewritten text, so one
                    // file can give different values for different installPath arguments, and
                    // ASCII decoding turns bytes above 127 into '?' before folding.
                    string fileContents = File.ReadAllText(realfilename, System.Text.Encoding.ASCII);
                    fileContents = frmMain.UpdateFileSystem_RewriteConfigFileSetAsRemote(fileContents, installPath);
                    byte[] asciiBytes;
                    try
                    {
                        asciiBytes = System.Text.Encoding.ASCII.GetBytes(fileContents);
                    }
                    catch (Exception)
                    {
                        // An encoding failure yields an empty stream and so an all-zero checksum,
                        // which, unlike an unreadable file, is still cached.
                        asciiBytes = new byte[]{};
                    }
                    dataStream = new MemoryStream(asciiBytes);
                }
                else
                {
                    byte[] bytes;
                    try
                    {
                        // The raw branch reads the given filename, not realfilename. An unreadable
                        // file gives an empty byte array and so the all-zero checksum, which is not
                        // cached.
                        bytes = File.ReadAllBytes(filename);
                    }
                    catch (Exception)
                    {
                        bytes = new byte[] { };
                        unreadable = true;
                    }
                    dataStream = new MemoryStream(bytes);
                }

                // Every eight-byte block is XORed into positions 0 to 7, and a short final block
                // only touches its first positions. For the nine bytes 1 to 9 the first block sets
                // positions to 1 through 8, then byte 9 turns position 0 into 1^9 = 8, giving 8,
                // 2, 3, 4, 5, 6, 7, 8. Empty input leaves all zeros.
                StringBuilder checksumStringBuilder = new StringBuilder("\x00\x00\x00\x00\x00\x00\x00\x00");

                while (dataStream.Position < dataStream.Length)
                {
                    byte[] checksumBytes = new byte[8];
                    int checksumBytesSucessLen = dataStream.Read(checksumBytes, 0, 8);
                    for (int i = 0; i < checksumBytesSucessLen; i++)
                    {
                        checksumStringBuilder[i] = (char)((byte)checksumStringBuilder[i] ^ checksumBytes[i]);
                    }
                }

                dataStream.Close();
                checksum = checksumStringBuilder.ToString();
                // SetCache snapshots the current size and last write time of realfilename, which
                // later lookups compare against.
                if (!unreadable) SetCache(this);
            }
        }

        /// <summary>
        /// Adds or overwrites the entry under the instance's filename; the CachedDataObj
        /// constructor reads the file's size and time at this moment, not when the checksum was
        /// computed.
        /// </summary>
        public static void SetCache(FileChecksum fileChecksum)
        {
            CacheWasModified = true;
            if (Cache.ContainsKey(fileChecksum.filename)) Cache[fileChecksum.filename] = new CachedDataObj(fileChecksum);
            else Cache.Add(fileChecksum.filename, new CachedDataObj(fileChecksum));
        }

        /// <summary>
        /// Removes the first entry whose realfilename matches exactly, with no slash normalisation,
        /// found by a linear scan over the values; an unknown path changes nothing and leaves
        /// CacheWasModified alone.
        /// </summary>
        public static void DeleteCache(string realfilename)
        {
            string cacheKeyFileName = "";
            foreach (CachedDataObj cacheItem in Cache.Values)
            {
                if (cacheItem.realfilename != realfilename) continue;
                cacheKeyFileName = cacheItem.filename;
                break;
            }
            if (cacheKeyFileName == "") return;
            CacheWasModified = true;
            Cache.Remove(cacheKeyFileName);
        }

        public static void WriteCacheFile()
        {
            string installPath = Installation.InstallationPath;
            if (!Directory.Exists("cacheDir")) Directory.CreateDirectory(installPath); // incase, during the installation, the directory is created for the cache
            string path = installPath + @"\filechecksumcache.bin";

            // remove deleted files before write
            CacheWasModified = false;
            // Keys are gathered first and removed in a second loop because a Dictionary cannot be
            // changed while its Values are being enumerated.
            List<string> RemoveList = new List<string>();
            foreach (CachedDataObj cacheItem in Cache.Values)
            {
                if (!File.Exists(cacheItem.realfilename))
                {
                    RemoveList.Add(cacheItem.filename);
                }
            }
            foreach (string key in RemoveList)
            {
                if(key != null) Cache.Remove(key);
            }
            // done removing deleted files

            FileStream fileStream;
            try
            {
                // FileMode.Create truncates an existing file; if the file cannot be opened the
                // method returns quietly and the in-memory cache remains as pruned.
                fileStream = File.Open(path, FileMode.Create, FileAccess.Write);
            }
            catch (Exception)
            {
                return;
            }
            BinaryWriter writer = new BinaryWriter(fileStream);
            // Layout read back by ReadCacheFile: the header string and an Int32 count, then for
            // each entry filename, realfilename and checksum as length-prefixed strings, the last
            // write time as Int64 ticks and the size as Int64. BinaryWriter stores strings as
            // UTF-8, so checksum characters above 127 take two bytes yet read back as the same
            // characters.
            writer.Write(FileChecksum.fileheader);
            writer.Write(Cache.Count);
            foreach (CachedDataObj cacheItem in Cache.Values)
            {
                writer.Write(cacheItem.filename);
                writer.Write(cacheItem.realfilename);
                writer.Write(cacheItem.checksum);
                // Ticks keep full precision, so the exact equality test in the constructor still
                // passes after a reload; the DateTime Kind is not stored, and DateTime equality
                // compares ticks only.
                writer.Write(cacheItem.mtime.Ticks);
                writer.Write(cacheItem.filesize);
            }
            writer.Close();
            fileStream.Close();

            try
            {
                // Add an Access Control Entry (ACE) that allows the current user account (also when running without elevation) to open and write the file.
                System.Security.AccessControl.FileSecurity fileSecurity = File.GetAccessControl(path);
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                File.SetAccessControl(path, fileSecurity);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public static void ReadCacheFile()
        {
            CacheWasModified = false;
            // The cache is replaced before any check, so a missing, unopenable or mismatching file
            // leaves it empty and discards entries computed earlier in the run.
            Cache = new Dictionary<string, CachedDataObj>();
            string path = LansaTia.Installation.InstallationPath + @"\filechecksumcache.bin";
            if (!File.Exists(path)) return;
            FileStream fileStream;
            try
            {
                fileStream = File.Open(path, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                return;
            }

            BinaryReader reader = new BinaryReader(fileStream);
            try
            {
                if (reader.ReadString() != FileChecksum.fileheader)
                {
                    reader.Close();
                    fileStream.Close();
                    return;
                }
                int entries = reader.ReadInt32();
                // A negative count reads nothing; a count larger than the data runs out of input
                // and lands in the catch below.
                for (int i = 0; i < entries; i++)
                {
                    CachedDataObj cacheItem;
                    cacheItem.filename = reader.ReadString();
                    cacheItem.realfilename = reader.ReadString();
                    cacheItem.checksum = reader.ReadString();
                    // Tick values outside DateTime's range throw and so discard the whole file
                    // too.
                    cacheItem.mtime = new DateTime(reader.ReadInt64());
                    cacheItem.filesize = reader.ReadInt64();
                    // For a duplicated key the first entry read wins.
                    if(!Cache.ContainsKey(cacheItem.filename)) Cache.Add(cacheItem.filename, cacheItem);
                }
            }
            catch (Exception)
            {
                // A truncated or corrupt file is discarded as a whole, as a header mismatch is.
                Cache = new Dictionary<string, CachedDataObj>();
            }
            reader.Close();
            fileStream.Close();
        }
    }
    /// <summary>
    /// Snapshot of one cached result, with the size and last write time that must still match for
    /// the checksum to be reused.
    /// </summary>
    struct CachedDataObj
    {
        public string filename;
        // get rid of 'dbupdate.sql.last' and instead point to 'dbupdate.sql' file, so that when that file is removed it will trigger a new install
        public string realfilename;

        public string checksum;
        public DateTime mtime;
        public long filesize;
        public CachedDataObj(FileChecksum fromFileChecksum)
        {
            filename = fromFileChecksum.filename;
            realfilename = fromFileChecksum.realfilename;
            checksum = fromFileChecksum.checksum;

            FileInfo finfo = new FileInfo(fromFileChecksum.realfilename);
            if (finfo.Exists)
            {
                mtime = finfo.LastWriteTime;
                filesize = finfo.Length;
            }
            else
            {
                // A file missing at snapshot time gets size -1, which no existing file's length
                // can equal, so such an entry never produces a hit.
                mtime = DateTime.FromBinary(0);
                filesize = -1;
            }
        }
    }
}
