using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace LansaTia
{
    public static class ClientService
    {
        /// <summary>
        /// Set at the start of switchNPClientInstallationMode so the mode switch runs at most once
        /// per process, including the nested call it triggers through startNPClientService.
        /// </summary>
        private static bool switchNPClientInstallationModeRanOnce;
        public const string CLIENT_SERVICE_HTTP_PREFIX = "http://127.0.0.1:50081/";

		/// <summary>
		/// Stops the helper whose id is in clientservice\process.pid, but only if that process has
		/// one of four accepted names, so a reused id held by an unrelated program is left alone.
		/// </summary>
		public static void stopNPClientService()
		{
			//kill process via pid file
			string filenamePid = Installation.InstallationPath + @"clientservice\process.pid";
			try
			{
				if (File.Exists(filenamePid))
				{
					int pid;
					if (Int32.TryParse(File.ReadAllText(filenamePid).Trim(), out pid))
					{
						try
						{
							var process = Process.GetProcessById(pid);
							// This list accepts four names, while isNPClientServiceActive
							// recognizes only the first two, so an instance under the last two
							// names can be stopped here but never counts as active.
							if ((process.ProcessName == "LansaTia Client Service")
							    || (process.ProcessName == "LansaTiaClientService")
									|| (process.ProcessName == "Client Service")
							    || (process.ProcessName == "ClientService")
								  )
							{
								// A close request comes first, with up to 1.5 s to exit; Kill
								// follows either way, and its exception is swallowed because the
								// process may already be gone.
								process.CloseMainWindow();
                                process.WaitForExit(1500);
								try { process.Kill(); }
								catch {}

								try { process.WaitForExit(1500); }
								catch {}
							}
						}
						catch (ArgumentException) { /*It is possibile that no process is running*/ return; }
            catch (Exception) { /*It is possibile that no process is running*/ return; }
					}
				}
			}
			catch { /*It is possibile that no process is running*/ }
		}

        /// <summary>
        /// Picks the long executable name, falls back to service.exe, and delegates to the overload
        /// with that path.
        /// </summary>
        public static void startNPClientService()
        {
            // Must run before starting, since it may move an older scheduled-task setup to the
            // startup shortcut.
            switchNPClientInstallationMode();

            string filename = Installation.InstallationPath + @"clientservice\LansaTia Client Service.exe";
            if (!File.Exists(filename))
                filename = Installation.InstallationPath + @"clientservice\service.exe";

            startNPClientService(filename);
        }
        /// <summary>
        /// All exceptions end in the outer empty catch, so the caller never learns whether the
        /// start worked and must check isNPClientServiceActive itself.
        /// </summary>
        public static void startNPClientService(string filename)
        {
            try
            {
                // installNPClientService removes the scheduled tasks and stops any instance
                // recorded in the default clientservice folder before recreating the shortcut, so
                // the active check below normally sees no running instance and starts a new one.
                installNPClientService(filename);

                if (!File.Exists(filename))
                    return;

                // The folder keeps a trailing backslash because isNPClientServiceActive appends
                // "process.pid" directly.
                string exepath = Path.GetDirectoryName(filename) + @"\";
                if (!isNPClientServiceActive(exepath)) {
					var service_process = new Process();

					var service_process_ssi = new ProcessStartInfo(filename);
					service_process_ssi.UseShellExecute = false;
					service_process_ssi.CreateNoWindow = true;
					service_process.StartInfo = service_process_ssi;
					
					// Impersonation is undone both when Start throws (before rethrowing) and after
					// it succeeds, so the two calls always stay paired.
					Windows.ImpersonatePowerUser();
					try {
						service_process.Start();
					} catch (Exception) {
						Windows.UndoImpersonatePowerUser();
						throw;
					}
					Windows.UndoImpersonatePowerUser();
					// Polls up to 30 times at 100 ms, about 3 s, for the new process to write its
					// pid file; it returns silently on timeout.
					for (int i = 0; i < 30 && !isNPClientServiceActive(exepath); i++)
						Thread.Sleep(100);
				}
            }
            catch (Exception) { } //ignore
        }

        public static bool isNPClientServiceActive()
        {
          return isNPClientServiceActive(Installation.InstallationPath + @"clientservice\");
        }

        /// <summary>
        /// exepath must end with a path separator. The result is true only when the pid file parses
        /// as an integer, a process with that id exists, and its name is one of the two current
        /// names. Any other outcome, including a missing file or a read error, gives false.
        /// </summary>
        public static bool isNPClientServiceActive(string exepath)
        {
						string filename = exepath + @"process.pid";
            if (File.Exists(filename))
            {
	              try
	              {
		              int pid;
		              if (Int32.TryParse(File.ReadAllText(filename).Trim(), out pid))
		              {
		              	try
		              	{
			                // GetProcessById throws ArgumentException when no process has this id;
			                // that catch lets control fall through to the final false.
			                var process = Process.GetProcessById(pid);
										    if (   (process.ProcessName == "LansaTia Client Service")
										        || (process.ProcessName == "LansaTiaClientService"))
										    {
													//the new client service writes here its process id
										    	return true;
										    }

			              }
		              	catch (ArgumentException) { /*It is possibile that no process is running*/ }
	              }
            	}
            	catch (Exception)
            	{
									return false;
            	}
            }
            return false;
        }

        /// <summary>
        /// Same executable choice as startNPClientService: the long name first, then service.exe.
        /// </summary>
        public static void installNPClientService()
        {
						string filename;

						filename = Installation.InstallationPath + @"clientservice\LansaTia Client Service.exe";
            if (!File.Exists(filename))
							filename = Installation.InstallationPath + @"clientservice\service.exe";

						installNPClientService(filename);
        }
        /// <summary>
        /// The task cleanup runs even when the executable is missing, so calling this with a wrong
        /// path still removes the task-based setup.
        /// </summary>
        public static void installNPClientService(string filename)
        {
            uninstallNPClientServiceTaskscheduled(); //remove obsolate installation type

            if (!File.Exists(filename))
                return;

            //create autostart item for current user
            try
            {
                // The Startup folder belongs to the current user, so the shortcut runs the helper
                // at that user's logon only; failures to create it are ignored.
                string startupFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
                Windows.createShortcut(filename, startupFolder + @"\LansaTia Client Service.lnk", "LansaTia Client Service");
            }
            catch (Exception) { } //ignore
        }

        /// <summary>
        /// Runs once per process, and after success once per installation, because the .schtasks_rm
        /// marker file suppresses later runs.
        /// </summary>
        public static void switchNPClientInstallationMode()
        {
            if (switchNPClientInstallationModeRanOnce)
                return;

            // The flag is set before any work, so the startNPClientService call below does not
            // re-enter this method.
            switchNPClientInstallationModeRanOnce = true;

            string filename = Installation.InstallationPath + @"clientservice\.schtasks_rm";
            if (!File.Exists(filename))
            {
                //switch from old task based installation mode to new autostart system, that can be installed without uac access.
                if (Windows.ExecRead(@"schtasks").Contains("LansaTia Client Service"))
                {
                    // Creating the shortcut also deletes the tasks and stops the task-launched
                    // instance, which is why the service is then started directly.
                    installNPClientService(); //installation
                    
                    //the autostart program is already active, BUT started by the scheduled task, so it will be terminated after boot/logout
                    //thus the client service should be started not via autostart
                    if (!isNPClientServiceActive()) //it is not running as schedule task
                        startNPClientService(); //start it manually
                }
                // schtasks is queried again after the removal; the marker is written only when no
                // task with this name remains, so a failed removal is retried next run.
                if (!Windows.ExecRead(@"schtasks").Contains("LansaTia Client Service"))
                {
                    try { File.WriteAllText(filename, "1"); } //do not execute this multiple times
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stops the running helper, retrying up to 50 times with a 100 ms pause, then deletes four
        /// scheduled-task names under both settings of Windows.AdminRunAsPowerUser.
        /// </summary>
        public static void uninstallNPClientServiceTaskscheduled()
        {
			//kill process
			for (int i = 0; i < 50 && isNPClientServiceActive(); i++)
			{
				ClientService.stopNPClientService();
				Thread.Sleep(100);
			}

            {// Remove old key
                // /f forces deletion without a prompt; an absent task makes schtasks fail, and
                // nothing here checks the result.
                string args1 = @"/delete /f /TN ""LansaTia Client Service - Idle""";
                string args2 = @"/delete /f /TN ""LansaTia Client Service""";

                string args3 = @"/delete /f /TN ""Cloud Accounting Client Service - Idle""";
                string args4 = @"/delete /f /TN ""Cloud Accounting Client Service""";

                // The original flag value is saved so it can be restored on both the normal and
                // the exception path.
                bool adminRunAsPowerUserBefore = Windows.AdminRunAsPowerUser;
                try
                {
                    Windows.ShellExec("schtasks", args1);
                    Windows.ShellExec("schtasks", args2);
                    Windows.ShellExec("schtasks", args3);
                    Windows.ShellExec("schtasks", args4);

                    // The same four deletions are repeated with the flag flipped, to reach tasks
                    // that only the other setting can remove.
                    Windows.AdminRunAsPowerUser = !Windows.AdminRunAsPowerUser;

                    Windows.ShellExec("schtasks", args1);
                    Windows.ShellExec("schtasks", args2);
                    Windows.ShellExec("schtasks", args3);
                    Windows.ShellExec("schtasks", args4);

                    Windows.AdminRunAsPowerUser = adminRunAsPowerUserBefore;
                }
                catch
                {
                    Windows.AdminRunAsPowerUser = adminRunAsPowerUserBefore;
                    throw;
                }
            }
        }
        /// <summary>
        /// Removes the shortcut before the tasks; it stops the process first, so the running
        /// instance is gone before its autostart entry disappears.
        /// </summary>
        public static void uninstallNPClientService()
        {
            stopNPClientService();

            //delete autostart menu item for current user
            string shortcutPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup) + @"\LansaTia Client Service.lnk";
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);

            uninstallNPClientServiceTaskscheduled();
        }

        /// <summary>
        /// Discards the success flag, so a failed request and an empty reply both appear as "".
        /// </summary>
        public static string Get(string uri)
        {
            bool success;
            return Get(uri, out success);
        }
        /// <summary>
        /// Starts the helper on demand and gives up with "" and success false if it is still not
        /// active after the start attempt. Network and HTTP errors are also caught and reported
        /// through success = false.
        /// </summary>
        public static string Get(string uri, out bool success)
        {
            try
            {
                if (!isNPClientServiceActive())
                {
                    startNPClientService();

                    if (!isNPClientServiceActive())
                    {
                        success = false;
                        return "";
                    }
                }

                // The uri is appended without encoding, so callers must pass a path already valid
                // in a URL.
                using (WebClient wc = new WebClient())
                {
                    string res = wc.DownloadString(CLIENT_SERVICE_HTTP_PREFIX + uri);
                    success = true;
                    return res;
                }
            }
            catch
            {
            }
            success = false;
            return "";
        }

        /// <summary>
        /// Checks only the long executable name, so an install that has only service.exe reports ""
        /// as if not installed.
        /// </summary>
        public static string getVersion()
        {
            string filename = Installation.InstallationPath + @"clientservice\LansaTia Client Service.exe";
            if (!File.Exists(filename))
                return ""; //not installed

            return FileVersionInfo.GetVersionInfo(filename).FileVersion;
        }
    }
}

#region Json_lib
namespace LansaTia.JSON
{
    /// <summary>
    /// Converts values to JSON text and back. Parsing yields JsonObject, JsonArray, string,
    /// decimal, bool or null.
    /// </summary>
    public abstract class JSON
    {
        /// <summary>
        /// Serializes recursively into one StringBuilder; unsupported types throw
        /// JsonStringifyException.
        /// </summary>
        public static string Stringify(object o)
        {
            StringBuilder sb = new StringBuilder();
            Stringify(o, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Branch order matters: arrays, generic IDictionary, generic IList, JsonObject, JsonArray,
        /// string or char, bool, then numbers. Non-generic collections such as ArrayList match none
        /// of these and throw.
        /// </summary>
        private static void Stringify(object obj, StringBuilder sb)
        {
            if (obj == null)
            {
                sb.Append("null");
                return;
            }

            //arrays
            var objtype = obj.GetType();
            if (objtype.IsArray)
            {
                sb.Append('[');

                int i = 0;
                foreach (var element in (Array)obj)
                {
                    if (i > 0)
                        sb.Append(',');
                    Stringify(element, sb);
                    ++i;
                }

                sb.Append(']');
                return;
            }

            //generic dictionaries
            if (obj is System.Collections.IDictionary && objtype.IsGenericType)
            {
                // Keys go through the same Stringify as values, so a string key is quoted while an
                // Int32 key 1 is written as 1.
                sb.Append('{');

                int i = 0;
                System.Collections.IEnumerable enumerableObj = obj as System.Collections.IEnumerable;
                if (!(obj is System.Collections.IEnumerable))
                    throw new InvalidOperationException("listData mist be enumerable");

								// The Key and Value properties are looked up on the type of the
								// first entry and reused for the rest, since a generic dictionary
								// enumerates one KeyValuePair type.
								Type kvpType = null;
                foreach (var element in enumerableObj.OfType<Object>()) {
									if(kvpType == null) kvpType = element.GetType();
                    var keyObj = kvpType.GetProperty("Key").GetValue(element, null);
                    var valueObj = kvpType.GetProperty("Value").GetValue(element, null);
                    if (i > 0)
                        sb.Append(',');
                    Stringify(keyObj, sb);
                    sb.Append(':');
                    Stringify(valueObj, sb);
                    ++i;
                }

                sb.Append('}');
                return;
            }

            //generic lists
            if (obj is System.Collections.IList && objtype.IsGenericType)
            {
                // A generic list is written like an array; JsonArray does not implement IList, so
                // it reaches its own branch further down.
                sb.Append('[');

                int i = 0;
                System.Collections.IEnumerable enumerableObj = obj as System.Collections.IEnumerable;
                if (!(obj is System.Collections.IEnumerable))
                    throw new InvalidOperationException("listData mist be enumerable");
                foreach (var element in enumerableObj.OfType<Object>())
                {
                    if (i > 0)
                        sb.Append(',');
                    Stringify(element, sb);
                    ++i;
                }

                sb.Append(']');
                return;
            }

            //JsonObject
            if (obj is JsonObject)
            {
                // JsonObject is not an IDictionary, which is why it needs this separate branch.
                var jsonObject = (JsonObject)obj;
                sb.Append('{');

                int i = 0;
                foreach (var key in jsonObject.Keys)
                {
                    if (i > 0)
                        sb.Append(',');
                    Stringify(key, sb);
                    sb.Append(':');
                    Stringify(jsonObject[key], sb);
                    ++i;
                }

                sb.Append('}');
                return;
            }

            //JsonArray
            if (obj is JsonArray)
            {
                var jsonArray = (JsonArray)obj;
                sb.Append('[');
                int i = 0;
                foreach (var element in jsonArray)
                {
                    if (i > 0)
                        sb.Append(',');
                    Stringify(element, sb);
                    ++i;
                }

                sb.Append(']');
                return;
            }

            //strings and chars
            if (obj is String || obj is Char)
            {
                var str = obj is Char ? ((Char)obj).ToString() : (String)obj;
                // The backslash is escaped first so the backslashes added by later replacements
                // are not doubled; a"b becomes "a\"b". Other control characters pass through
                // unescaped.
                sb.Append("\"" + str.Replace
                ("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t")
                .Replace("\v", "\\v")
                + "\"");
                return;
            }

            //boolean
            if (obj is Boolean)
            {
                sb.Append((Boolean)obj ? "true" : "false");
                return;
            }

            // Numbers are written with the invariant culture, so the decimal separator is always
            // a point.
            if(obj is Decimal)
            {
                sb.Append(((Decimal)obj).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            if(obj is Single)
            {
                sb.Append(((Single)obj).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            if(obj is Double)
            {
                sb.Append(((Double)obj).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            // Integer types are written with ToString() and no format, which gives plain digits.
            if (obj is Byte)
            {
                sb.Append(((Byte)obj).ToString());
                return;
            }

            if (obj is SByte)
            {
                sb.Append(((SByte)obj).ToString());
                return;
            }

            if (obj is Int16)
            {
                sb.Append(((Int16)obj).ToString());
                return;
            }

            if (obj is Int32)
            {
                sb.Append(((Int32)obj).ToString());
                return;
            }

            if (obj is Int64)
            {
                sb.Append(((Int64)obj).ToString());
                return;
            }

            if (obj is UInt16)
            {
                sb.Append(((UInt16)obj).ToString());
                return;
            }

            if (obj is UInt32)
            {
                sb.Append(((UInt32)obj).ToString());
                return;
            }

            if (obj is UInt64)
            {
                sb.Append(((UInt64)obj).ToString());
                return;
            }

            // Reached for any type without a branch above, such as DateTime or an enum.
            throw new JsonStringifyException("Was not able to confirm type '" + obj.GetType() + "' to string");
        }

        /// <summary>
        /// Reads one value from the start of s; text after that value is not examined, so "1 2"
        /// returns 1.
        /// </summary>
        public static object Parse(string s)
        {
            int voidpos = 0;
            return Parse(ref s, ref voidpos);
        }

        /// <summary>
        /// position is shared by all Parse_ helpers and always ends just past what they consumed.
        /// The first non-space character selects the reader, and anything unrecognized goes to
        /// Parse_Const.
        /// </summary>
        private static object Parse(ref string s, ref int position)
        {
            // Commas are skipped as if they were whitespace, which also makes separators optional:
            // [1 2] parses as two elements.
            Parse_MovePastWhiteSpace(ref s, ref position, true, false);

            if (s.Length <= position) throw new JsonParseException("Unexpected end of JSON string");
            char c = s[position];

            if (c == '[') return Parse_JsonArray(ref s, ref position);
            if (c == '{') return Parse_JsonObject(ref s, ref position);
            if (c == '\'') return Parse_SingleQuoteString(ref s, ref position);
            if (c == '"') return Parse_DoubleQuoteString(ref s, ref position);
            // Only '-' or a digit starts a number, so a leading '+' or '.' falls through to
            // Parse_Const and fails.
            if (c >= '0' && c <= '9' || c == '-') return Parse_Number(ref s, ref position);
            return Parse_Const(ref s, ref position);
        }

        private static void Parse_MovePastWhiteSpace(ref string s, ref int position, bool skipCommas, bool skipColons)
        {
            while (s.Length > position)
            {
                char c = s[position];
                if (c == ' ' || c == '\r' || c == '\n' || c == '\v' || c == '\t') position++;
                else if (skipColons && c == ':') position++;
                else if (skipCommas && c == ',') position++;
                else break;
            }
        }

        private static string Parse_GetCharFromEscapedChar(ref string s, ref int position)
        {
            char c = s[position++];
            switch (c)
            {
                case 'n': return "\n";
                case 'r': return "\r";
                case 't': return "\t";
                case 'v': return "\v";
                case 'u':
                    if (s.Length < position + 4)
                        throw new JsonParseException("Unexpected end of file while reading escaped string character");
                    // The four digits become two bytes in reversed order, which Encoding.Unicode
                    // (UTF-16 little-endian) decodes. For example, "0041" gives bytes 0x41,0x00,
                    // which decode to 'A'.
                    byte[] hex = StringToByteArray(s[position++].ToString() + s[position++].ToString() + s[position++].ToString() + s[position++].ToString());
                    return System.Text.Encoding.Unicode.GetString(hex);
                default: return c.ToString();
            }
        }
        
		/// <summary>
		/// Expects an even-length hex string and fills the array from the end, so byte order is the
		/// reverse of the text: "0041" gives { 0x41, 0x00 }.
		/// </summary>
		private static byte[] StringToByteArray(String hex)
		{
			int NumberChars = hex.Length / 2;
			byte[] ret = new byte[NumberChars];
			using (var sr = new System.IO.StringReader(hex))
			{
				for (int i = NumberChars - 1; i >= 0; --i)
				{
					ret[i] = Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
				}
			}
			return ret;
		}

        /// <summary>
        /// Reads key/value pairs until '}'. Commas and colons between them are skipped rather than
        /// required, and a duplicate key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private static JsonObject Parse_JsonObject(ref string s, ref int position)
        {
            char c = s[position++];
            if (c != '{') throw new Exception("Was expecting a '{' but got '" + c + "' instead at position " + position);

            JsonObject object_out = new JsonObject();

            while (s.Length > position)
            {
                Parse_MovePastWhiteSpace(ref s, ref position, true, false);
                if (s.Length <= position)
                    throw new Exception("Unexpected end of file while reading JSON object");
                if (s[position] == '}')
                {
                    position++;
                    break;
                }
                string key = Parse_ReadJsonObjectKey(ref s, ref position);
                // Colons are skipped only here, between key and value, so "a":1 and "a" 1 both
                // parse.
                Parse_MovePastWhiteSpace(ref s, ref position, true, true);
                object value = Parse(ref s, ref position);
                object_out.Add(key, value);
            }

            return object_out;
        }

        /// <summary>
        /// Reads values until ']'; leading commas are skipped, so [,1] yields a single element.
        /// </summary>
        private static JsonArray Parse_JsonArray(ref string s, ref int position)
        {
            char c = s[position++];
            if (c != '[') throw new Exception("Was expecting a '[' but got '" + c + "' instead at position " + position);

            JsonArray list = new JsonArray();
            while (s.Length > position)
            {
                Parse_MovePastWhiteSpace(ref s, ref position, true, false);
                if (s.Length <= position) throw new Exception("Unexpected end of file while reading JSON object");
                if (s[position] == ']')
                {
                    position++;
                    break;
                }
                list.Add(Parse(ref s, ref position));
            }

            return list;
        }

        /// <summary>
        /// Single-quoted strings are accepted as values and as keys, with the same escapes as
        /// double-quoted ones.
        /// </summary>
        private static string Parse_SingleQuoteString(ref string s, ref int position)
        {
            char c = s[position++];
            if (c != '\'') throw new Exception("Was expecting a single quote, got '" + c + "' instead at position " + position);
            string return_string = "";
            while (s.Length > position)
            {
                char c2 = s[position++];
                if (c2 == '\\') return_string += Parse_GetCharFromEscapedChar(ref s, ref position);
                else if (c2 == '\'') break;
                else return_string += c2;
            }
            return return_string;
        }

        private static string Parse_DoubleQuoteString(ref string s, ref int position)
        {
            char c = s[position++];
            if (c != '"') throw new Exception("Was expecting a double quote, got '" + c + "' instead at position " + position);
            StringBuilder return_string = new StringBuilder();
            while (s.Length > position)
            {
                char c2 = s[position++];
                if (c2 == '\\') return_string.Append(Parse_GetCharFromEscapedChar(ref s, ref position));
                else if (c2 == '"') break;
                else return_string.Append(c2);
            }
            return return_string.ToString();
        }

        /// <summary>
        /// Accepts an optional '-', digits, and at most one '.'. Scanning stops at anything else,
        /// including a second '.' or an exponent 'e', and leaves position on that character. For
        /// example, "-12.5," yields -12.5 with position on ','.
        /// </summary>
        private static decimal Parse_Number(ref string s, ref int position)
        {
            string return_string = "";
            if (s[position] == '-')
            {
                position++;
                return_string += "-";
            }
            bool has_decimal = false;

            while (s.Length > position)
            {
                char c = s[position++];
                if (!has_decimal && c == '.')
                {
                    has_decimal = true;
                    return_string += c;
                }
                else if (c >= '0' && c <= '9') return_string += c;
                else
                {
                    // Steps back so the stopping character stays available to the caller.
                    position--;
                    break;
                }
            }

            // A lone "-" or "." cannot be parsed, so TryParse fails and JsonParseException is
            // thrown.
            decimal number;
            // Parsed with the invariant culture, whose decimal point is the '.' that JSON uses.
            if (!decimal.TryParse(return_string, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number)) throw new JsonParseException("Error parsing decimal '" + return_string + "'");
            return number;
        }

        /// <summary>
        /// Reads a run of letters (and '@') case-insensitively, so True and NULL are accepted. An
        /// empty run, such as a '}' where a value was expected, throws with an empty value in the
        /// message.
        /// </summary>
        private static object Parse_Const(ref string s, ref int position)
        {
            string return_string = "";
            while (s.Length > position)
            {
                char c = s[position++];
                if (c >= '@' && c <= 'Z' || c >= 'a' && c <= 'z') return_string += c; //also accepts '@'
                else
                {
                    position--;
                    break;
                }
            }

            return_string = return_string.ToUpper(); //also lower case
            switch (return_string)
            {
                case "NULL": return null;
                case "FALSE": return false;
                case "TRUE": return true;
                default: throw new JsonParseException("Invalid const value of '" + return_string + "' at position " + position);
            }
        }

        /// <summary>
        /// Quoted keys use the string readers. An unquoted key runs until a space, colon, or other
        /// whitespace, so commas and braces become part of it.
        /// </summary>
        private static string Parse_ReadJsonObjectKey(ref string s, ref int position)
        {
            char s_at_pos = s[position];
            if (s_at_pos == '\'') return Parse_SingleQuoteString(ref s, ref position);
            else if (s_at_pos == '"') return Parse_DoubleQuoteString(ref s, ref position);
            else
            {
                string return_string = "";
                while (s.Length > position)
                {
                    char c = s[position++];
                    if (c == ' ' || c == ':' || c == '\n' || c == '\r' || c == '\t' || c == '\v')
                    {
                        position--;
                        break;
                    }
                    else return_string += c.ToString();
                }
                return return_string;
            }
        }
    }

    /// <summary>
    /// List-backed JSON array; ToString serializes it, and the indexer throws for indexes outside
    /// 0..Length-1.
    /// </summary>
    public class JsonArray : JSON, System.Collections.IEnumerable
    {
        private List<object> items = new List<object>();

        public int Length { get { return items.Count; } }
        public object this[int i] { get { return items[i]; } set { items[i] = value; } }

        public override string ToString()
        {
            return Stringify(this);
        }

        public void Add(object value)
        {
            items.Add(value);
        }
        public void RemoveAt(int i)
        {
            items.RemoveAt(i);
        }

        /// <summary>
        /// Exposed only through the non-generic interface, which is enough for the foreach loops in
        /// Stringify.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// Dictionary-backed JSON object keyed by string. Enumerating it yields KeyValuePair&lt;string,
    /// object&gt; entries.
    /// </summary>
    public class JsonObject : JSON, System.Collections.IEnumerable
    {
        private Dictionary<string, object> items = new Dictionary<string, object>();

        public JsonObject() { }
        /// <summary>
        /// Uses the given dictionary as its storage rather than copying it, so later changes
        /// through either reference are visible to both.
        /// </summary>
        public JsonObject(Dictionary<string, object> items) { this.items = items; }

        public int Length { get { return items.Count; } }
        public Dictionary<string, object>.KeyCollection Keys { get { return items.Keys; } }
        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key, and the setter adds or
        /// overwrites; check with ContainsKey first.
        /// </summary>
        public object this[string s] { get { return items[s]; } set { items[s] = value; } }

        public bool ContainsKey(string key) { return items.ContainsKey(key); }

        /// <summary>
        /// Throws ArgumentException for a key already present; Parse_JsonObject relies on this for
        /// duplicates.
        /// </summary>
        public void Add(string key, object value) { items.Add(key, value); }
        public void Remove(string key) { items.Remove(key); }

        public override string ToString()
        {
            return Stringify(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// Thrown by the parser for bad constants, numbers and escapes; other parser errors use plain
    /// Exception.
    /// </summary>
    class JsonParseException : Exception
    {
        public JsonParseException(string message) : base(message) { }
        public JsonParseException(string message, Exception innerException) : base(message, innerException) { }
    }
	/// <summary>
	/// Thrown by Stringify when a value's type has no JSON form.
	/// </summary>
	class JsonStringifyException : Exception
	{
		public JsonStringifyException(string message) : base(message) { }
		public JsonStringifyException(string message, Exception innerException) : base(message, innerException) { }
	}
}
#endregion

//copied from DotNetZip
namespace Ionic.Zip
{
    enum AddOrUpdateAction { AddOnly, AddOrUpdate }
    /// <summary>
    /// The numeric values are the compression-method codes used in the ZIP format.
    /// </summary>
    public enum CompressionMethod
    {
        None = 0,
        Deflate = 8,
    }
    /// <summary>
    /// Takes an entry name and the stream associated with it.
    /// </summary>
    public delegate void CloseDelegate(string entryName, System.IO.Stream stream);
}
namespace Ionic
{
    using System;
    using C = System.ComponentModel.DescriptionAttribute;

    enum LogicalConjunction
    {
        NONE,
        AND,
        OR,
        XOR
    }

    enum WhichTime
    {
        atime,
        mtime,
        ctime,
    }

    /// <summary>
    /// Each member carries its operator symbol through DescriptionAttribute, imported under the
    /// alias C.
    /// </summary>
    enum ComparisonOperator
    {
        [C(">")]
        GreaterThan,

        [C(">=")]
        GreaterThanOrEqualTo,

        [C("<")]
        LesserThan,

        [C("<=")]
        LesserThanOrEqualTo,

        [C("=")]
        EqualTo,

        [C("!=")]
        NotEqualTo
    }
}
