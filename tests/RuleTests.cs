/*
 * Calls the installer's building blocks directly from this process: the JSON parser and writer,
 * file checksums and their cache file, config path rewriting, path containment checks, argument
 * preservation, stored installation settings and backup archive import. xUnit creates a new class
 * instance for each test, so each test gets its own TempHome. The constructor points LansaTia at
 * that home through UseInThisProcess, so Installation and FileChecksum read and write there, and
 * Dispose removes the home. Private members of frmMain are reached through Private.Call, often on
 * a form whose constructor never ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.IO.Compression;
using System.Threading;
using LansaTia.JSON;
using PelraNix;
using Xunit;

namespace LansaTia.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    [Collection("Installer")]
    public class RuleTests : IDisposable
    {
        private readonly TempHome home = new TempHome();

        public RuleTests()
        {
            home.UseInThisProcess();
        }

        public void Dispose()
        {
            home.Dispose();
        }

        /// <summary>
        /// GetUninitializedObject skips every constructor, so no window or controls exist and every
        /// field holds its default value.
        /// </summary>
        private static frmMain UninitializedForm()
        {
            return (frmMain)FormatterServices.GetUninitializedObject(typeof(frmMain));
        }

        [Fact]
        public void Json_ParsesObjectsArraysConstantsAndEscapes()
        {
            // The input mixes double- and single-quoted strings with an unquoted key (mysqli), and
            // all three forms must parse.
            JsonObject parsed = (JsonObject)JSON.JSON.Parse("{\"ready\": true, 'extensions': {mysqli: false, \"json\":null}, \"ids\": [1, -2.5, 'x'], \"text\": \"a\\\"b\\\\c\\n\\u00e9\"}");

            Assert.Equal(true, parsed["ready"]);
            JsonObject extensions = (JsonObject)parsed["extensions"];
            Assert.Equal(false, extensions["mysqli"]);
            Assert.Null(extensions["json"]);
            JsonArray ids = (JsonArray)parsed["ids"];
            Assert.Equal(3, ids.Length);
            // Numbers come back as decimal, so 1 is read as 1m and -2.5 as -2.5m.
            Assert.Equal(1m, ids[0]);
            Assert.Equal(-2.5m, ids[1]);
            Assert.Equal("x", ids[2]);
            Assert.Equal("a\"b\\c\n\u00e9", parsed["text"]);
        }

        [Fact]
        public void Json_StringifyEscapesStrings_AndParsesBackTheSame()
        {
            JsonObject message = new JsonObject();
            message.Add("text", "line 1\r\n\"quoted\"\t\\path");
            message.Add("list", new List<object> { 1, true, "x" });
            // An int, a long, a List and a Dictionary are all accepted as values; they are written
            // as numbers, an array and an object.
            message.Add("map", new Dictionary<string, object> { { "id", 7L } });

            string json = message.ToString();

            // Keys keep their insertion order and no whitespace is written. CR, LF, tab, quote and
            // backslash each become a two-character escape.
            Assert.Equal("{\"text\":\"line 1\\r\\n\\\"quoted\\\"\\t\\\\path\",\"list\":[1,true,\"x\"],\"map\":{\"id\":7}}", json);
            Assert.Equal("line 1\r\n\"quoted\"\t\\path", ((JsonObject)JSON.JSON.Parse(json))["text"]);

            // Under a culture with a decimal comma, numbers are still written and read with a point.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE formats 1.5 as 1,5, which would break a JSON array. The finally block restores
            // the culture so later code on this thread is not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // A double and a decimal are both written with a point.
                Assert.Equal("[1.5,-2.25]", JSON.JSON.Stringify(new object[] { 1.5, -2.25m }));
                Assert.Equal(-2.5m, ((JsonArray)JSON.JSON.Parse("[-2.5]"))[0]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Json_RejectsBadConstantsTruncatedInputAndUnknownTypes()
        {
            // The cases are a misspelled constant, input with only whitespace, a minus sign with
            // no digits after it, and an object cut off after a colon.
            Assert.Throws<JsonParseException>(() => JSON.JSON.Parse("[1, tru]"));
            Assert.Throws<JsonParseException>(() => JSON.JSON.Parse("   "));
            Assert.Throws<JsonParseException>(() => JSON.JSON.Parse("{\"a\": -}"));
            Assert.Throws<JsonParseException>(() => JSON.JSON.Parse("{\"a\": "));
            // Uri is not a type Stringify writes, so it throws instead of producing output.
            Assert.Throws<JsonStringifyException>(() => JSON.JSON.Stringify(new Uri("http://x/")));
        }

        [Fact]
        public void FileChecksum_XorFoldsEveryEightBytes()
        {
            string file = Path.Combine(home.Dir, "data.bin");
            // With nine bytes, the ninth byte (9) is XORed into the first position: 1 ^ 9 = 8.
            // Positions 2 to 8 keep their own bytes.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });

            FileChecksum checksum = new FileChecksum(file, home.Dir + "/");

            Assert.Equal("8, 2, 3, 4, 5, 6, 7, 8", checksum.checksum_debug_string);
        }

        [Fact]
        public void FileChecksum_CacheFile_KeepsChecksumsOfUnchangedFiles()
        {
            Directory.CreateDirectory(home.InstallDir);
            string file = home.InstallFile("cached.txt");
            // A fixed write time lets the later rewrite reproduce both the same size and the same
            // time.
            DateTime written = new DateTime(2026, 1, 2, 3, 4, 5);
            File.WriteAllText(file, "AAAAAAAA");
            File.SetLastWriteTime(file, written);
            string first = new FileChecksum(file, home.InstallDir + "/").checksum;
            FileChecksum.WriteCacheFile();

            // Same size and time: the checksum read back from the cache file is used.
            File.WriteAllText(file, "BBBBBBBB");
            File.SetLastWriteTime(file, written);
            // The cache is read back from its file. Since size and time still match, the saved
            // checksum is used and the new BBBBBBBB content is never read.
            FileChecksum.ReadCacheFile();
            Assert.Equal(first, new FileChecksum(file, home.InstallDir + "/").checksum);

            // Another time: the file is read again.
            File.SetLastWriteTime(file, written.AddMinutes(1));
            Assert.NotEqual(first, new FileChecksum(file, home.InstallDir + "/").checksum);

            // A file that cannot be read gives zeros, which are not cached: once it can be read, it is.
            string zeros = "0, 0, 0, 0, 0, 0, 0, 0";
            File.WriteAllText(file, "CCCCCCCC");
            // Opening the file with FileShare.None stops other opens from reading it while this
            // stream stays open.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(zeros, new FileChecksum(file, home.InstallDir + "/").checksum_debug_string);
            }
            // 'C' is byte 67. Eight bytes fill exactly the eight positions with nothing left to
            // fold, so every position is 67.
            Assert.Equal("67, 67, 67, 67, 67, 67, 67, 67", new FileChecksum(file, home.InstallDir + "/").checksum_debug_string);

            // A cached file that is gone is read again, and gives zeros.
            File.Delete(file);
            Assert.Equal(zeros, new FileChecksum(file, home.InstallDir + "/").checksum_debug_string);

            // A cache file cut short is discarded.
            FileChecksum.WriteCacheFile();
            string cacheFile = home.InstallFile("filechecksumcache.bin");
            byte[] cache = File.ReadAllBytes(cacheFile);
            // Dropping the last three bytes leaves a truncated record, and ReadCacheFile must get
            // through it without throwing.
            Array.Resize(ref cache, cache.Length - 3);
            File.WriteAllBytes(cacheFile, cache);
            FileChecksum.ReadCacheFile();
        }

        [Fact]
        public void FileChecksum_KeysTheLastDatabaseUpdateAsDbupdateSql()
        {
            // Only the name mapping is checked here: a trailing .last on dbupdate.sql is dropped
            // from filename, while realfilename keeps the path as given.
            FileChecksum last = new FileChecksum(@"C:\LansaTia-key-test\www\dbupdate.sql.last", @"C:\LansaTia-key-test\");
            FileChecksum other = new FileChecksum(@"C:\LansaTia-key-test\www\other.sql.last", @"C:\LansaTia-key-test\");

            Assert.Equal(@"C:\LansaTia-key-test\www\dbupdate.sql", last.filename);
            Assert.Equal(@"C:\LansaTia-key-test\www\dbupdate.sql.last", last.realfilename);
            Assert.Equal(other.realfilename, other.filename);
        }

        [Fact]
        public void ConfigFiles_AreRewrittenBetweenLocalPathsAndRemotePlaceholders()
        {
            string remote = "ServerRoot \"${SRVROOT}\"\nDocumentRoot \"${DOCUMENTROOT}\"\nbasedir=${INSTALLPATH}\\mariadb";
            // The local rewrite takes the path with doubled backslashes and writes single ones:
            // ${SRVROOT} becomes C:\Apps\LansaTia\httpd, ${DOCUMENTROOT} becomes ...\www, and
            // ${INSTALLPATH} becomes the path without its trailing separator.
            string local = (string)Private.Call(UninitializedForm(), "UpdateFileSystem_RewriteConfigFileSetAsLocal", remote, @"C:\\Apps\\LansaTia\\");

            Assert.Equal("ServerRoot \"C:\\Apps\\LansaTia\\httpd\"\nDocumentRoot \"C:\\Apps\\LansaTia\\www\"\nbasedir=C:\\Apps\\LansaTia\\mariadb", local);
            // The remote rewrite is public and static and takes the plain path. Going local and
            // back gives the original text unchanged.
            Assert.Equal(remote, frmMain.UpdateFileSystem_RewriteConfigFileSetAsRemote(local, @"C:\Apps\LansaTia\"));
        }

        [Fact]
        public void IsPathInsideFolder_RejectsNamesThatLeaveTheFolder()
        {
            string folder = home.Dir + "/install/";

            // Passing a Type to Private.Call invokes the static method with no target.
            Assert.Equal(true, Private.Call(typeof(frmMain), "IsPathInsideFolder", folder, "www/index.php"));
            Assert.Equal(false, Private.Call(typeof(frmMain), "IsPathInsideFolder", folder, "../evil.php"));
            Assert.Equal(false, Private.Call(typeof(frmMain), "IsPathInsideFolder", folder, "www/../../evil.php"));
            // This name resolves to a sibling folder whose path begins with the same characters as
            // install, and it must still count as outside.
            Assert.Equal(false, Private.Call(typeof(frmMain), "IsPathInsideFolder", folder, "../install-other/x"));
        }

        [Fact]
        public void AppendPreservedArgs_AddsTheRunsStateUnlessTheCallerGaveIt()
        {
            frmMain form = UninitializedForm();
            form.userAgreedToEULA = true;
            form.subinstaller = frmMain.SubInstallerMode.Client;
            form.setReleaseChannelOnCreate = "nightly";
            form.installAsLicense = "ab\"c";
            form.nodepcheck = true;

            // Each set field adds its argument after the given ones, in the order --accept-eula,
            // --subinstaller, --release-channel, --license, --no-dep-check. The license value is
            // quoted, with its inner quote escaped.
            Assert.Equal("--uninstall --accept-eula --subinstaller=client --release-channel=nightly --license=\"ab\\\"c\" --no-dep-check",
                Private.Call(form, "AppendPreservedArgs", "--uninstall"));
            // Arguments the caller already gave are not added again, and they keep their given
            // order.
            Assert.Equal("--subinstaller=server --release-channel=stable --accept-eula --license=\"ab\\\"c\" --no-dep-check",
                Private.Call(form, "AppendPreservedArgs", "--subinstaller=server --release-channel=stable"));

            form = UninitializedForm();
            // The cast to object makes params pass an array holding one null rather than a null
            // array. With default fields, only the server subinstaller and the Stable channel come
            // back.
            Assert.Equal("--subinstaller=server --release-channel=Stable", Private.Call(form, "AppendPreservedArgs", (object)null));
        }

        [Fact]
        public void Installation_StoresTheReleaseChannelPHPVersionAndReadMessages()
        {
            // In an empty home the channel defaults to Stable and the selected PHP version to the
            // empty string.
            Assert.Equal("Stable", Installation.getReleasechannel());
            Assert.Equal("", Installation.getUserSelectedPHPVersion());

            Installation.setReleasechannel("nightly");
            Installation.setPHPVersionSetting("8.2");
            Installation.setUpdateMessageAsRead(12);
            // Marking message 12 a second time must leave one entry, as the file content {12}
            // shows.
            Installation.setUpdateMessageAsRead(12);

            Assert.Equal("nightly", Installation.getReleasechannel());
            Assert.Equal("8.2", Installation.getUserSelectedPHPVersion());
            Assert.True(Installation.isUpdateMessageMarkedAsRead(12));
            Assert.False(Installation.isUpdateMessageMarkedAsRead(1));
            Assert.Equal("{12}", File.ReadAllText(home.InstallFile("www/uploads/installerReadUpdateMessages.bin")));

            // A releasechannel.php that sets no channel gives the default Stable again.
            File.WriteAllText(home.InstallFile("www/uploads/releasechannel.php"), "<?php // empty");
            Assert.Equal("Stable", Installation.getReleasechannel());
        }

        [Fact]
        public void PrepareImportArchive_NeedsExactlyOneDatabase_AndKeepsUploadsInsideTheirFolder()
        {
            frmMain form = new frmMain();
            string twoDatabases = Path.Combine(home.Dir, "two.zip");
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry("a.sql", "SELECT 1;");
                zip.AddEntry("b.sql", "SELECT 2;");
                zip.Save(twoDatabases);
            }
            // ThrowsAny accepts any exception type. Private.Call unwraps
            // TargetInvocationException, so the message checked is the method's own.
            Exception error = Assert.ThrowsAny<Exception>(() => Private.Call(form, "PrepareImportArchive", twoDatabases));
            Assert.StartsWith("The backup archive contains 2 .sql files.", error.Message);

            string backup = Path.Combine(home.Dir, "backup.zip");
            // This archive holds a .sql file inside a folder, one upload, and an upload entry
            // whose name climbs out of uploads.
            using (ZipArchive zip = ZipFile.Open(backup, ZipArchiveMode.Create))
            {
                foreach (string[] entry in new[] { new[] { "db/backup.sql", "SELECT 3;" }, new[] { "uploads/docs/a.txt", "a" }, new[] { "uploads/../../escaped.txt", "x" } })
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry[0]).Open())) writer.Write(entry[1]);
                }
            }
            // The result is the path of the extracted SQL file.
            string sql = (string)Private.Call(form, "PrepareImportArchive", backup);

            Assert.Equal("SELECT 3;", File.ReadAllText(sql));
            Assert.Equal("a", File.ReadAllText(home.InstallFile("www/uploads/docs/a.txt")));
            // The climbing entry must not be written anywhere under the home.
            Assert.Empty(Directory.GetFiles(home.Dir, "escaped.txt", SearchOption.AllDirectories));
            File.Delete(sql);
        }
    }
}
