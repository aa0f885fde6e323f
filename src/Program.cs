/*
 * Installs a driver package by unpacking files embedded in this executable's manifest resources
 * into the temp folder and running the unpacked dpinst.exe. Main reads flags from setup.ini, lets
 * command-line switches turn them on and choose a log file, then opens an append-mode log that
 * every later step writes to. It picks an x86 or x64 folder from the processor architecture and
 * copies matching resources there with CopyFile. It builds the dpinst switches, using
 * IsSupportedLocale to decide on an English fallback, runs dpinst through RunCommand, and deletes
 * the unpacked folder. Main returns 0, or dpinst's exit code when that code falls outside 0–255.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace driverInstall
{
    static class Program
    {
        /*
         * setup [/f2:log_filename] [/s] [/e]
         * /f2:filename   installation log file name
         * /s             silent install with dpinst.exe
         * /e             create ARP entry more info look at windows sdk or wdk
         */ 
        [STAThread]
        static int Main(string[] args)
        {
            // lfile stays at this default unless a /f2 switch names a log file in an existing
            // folder.
            string lfilepath = "", lfile = "caltavex.log", command_line = "";
            string logpath = Path.GetTempPath();
            string silent_install_param = "";
            int result;
            // For "/f2:c:\x.log" this matches argname "/f2" and argvalue "c"; only argname is
            // used, and the value is taken again by Substring below.
            string param_regex = @"(?<argname>/\w+):(?<argvalue>\w+)";
            Boolean silent_install = false;
            Boolean create_arp_entry = false;
            string inifile = @".\setup.ini";
            // The pattern can match anywhere in a line, so leading spaces or trailing text are
            // tolerated, but only the first key=value pair on a line counts.
            string keyvalue_regex = @"(?<argname>\w+)=(?<argvalue>\w+)";

            // The relative path resolves against the current working directory, not the
            // executable's folder.
            if (File.Exists(inifile))
            {
                StreamReader iniread = new StreamReader(inifile);
                while (iniread.Peek() >= 0)
                {
                    string line = iniread.ReadLine();
                    // Only lines whose very first character is ';' are skipped as comments.
                    if (line.StartsWith(";")) continue;

                    Match ini_m = Regex.Match(line, keyvalue_regex);
                    if (ini_m.Success)
                    {
                        string trueStr = "1";
                        switch (ini_m.Groups["argname"].Value)
                        {
                            case "CreateARP":
                                // Only the exact value "1" gives true, so "CreateARP=true" gives
                                // false; a later line with the same key overrides an earlier one.
                                create_arp_entry = trueStr.Equals(ini_m.Groups["argvalue"].Value) ? true : false;
                                break;
                            case "SilentInstall":
                                silent_install = trueStr.Equals(ini_m.Groups["argvalue"].Value) ? true : false;
                                break;
                            default:
                                break;
                        }
                    }
                }
                iniread.Close();
            }

            // Parse command line args
            if (args.Length > 0)
            {
                foreach (string s in args)
                {
                    // Switches can only set flags to true, so a value of 1 in setup.ini cannot be
                    // cleared from the command line.
                    if (s.Equals("/s", StringComparison.OrdinalIgnoreCase))
                        silent_install = true;        // set silent install with dpinst.exe
                    else
                        if (s.Equals("/e", StringComparison.OrdinalIgnoreCase))
                            create_arp_entry = true;    // create add/remove control panel entry

                    Match m = Regex.Match(s, param_regex);

                    if (m.Success)
                    {
                        switch (m.Groups["argname"].Value)
                        {
                            // The match is case-sensitive, so "/F2:..." is ignored.
                            case "/f2":		// example	/f2:c:\windows\temp\install.log
                                // write log file where you want, default to %temp%
                                lfilepath = s.Substring(4);
                                // Substring(4) assumes the prefix is exactly "/f2:". For
                                // "/f2:c:\logs\a.log" the folder is "c:\logs" and the file
                                // "a.log"; a bare "/f2:a.log" gives an empty folder, which
                                // Directory.Exists rejects, so the temp default is restored.
                                logpath = Path.GetDirectoryName(lfilepath);
                                lfile = Path.GetFileName(lfilepath);
                                // test if path exists, if not set to default %temp%\bcmwl.log
                                if (!Directory.Exists(logpath))
                                {
                                    logpath = Path.GetTempPath();
                                    lfile = "caltavex.log";
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                // Without a usable /f2 this gives the same temp\caltavex.log as the else branch.
                logpath = Path.Combine(logpath, lfile);
            }
            else
            {
                logpath = Path.GetTempPath();
                logpath = Path.Combine(logpath, "caltavex.log");
            }

            // Opened in append mode, so runs accumulate in one file; AutoFlush keeps earlier lines
            // on disk if a later step throws.
            StreamWriter log_file = new StreamWriter(logpath, true);
            log_file.AutoFlush = true;

            string workpath = Path.GetTempPath(); // where extract the files
            string full_exe_path = "";
            string os_ext_extract_path = "";
            string app_for_os_x86 = "i386"; // 32bit applications
            string app_for_os_amd64 = "amd64";
            string os_x = "x64"; // x86 or x64

            // get os information to select path
            os_x = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToString();


            DateTime dt = DateTime.Now;
            log_file.WriteLine(@"##################################################################");
            log_file.WriteLine("Installation started: " + dt);
            log_file.WriteLine("CreateARP: " + create_arp_entry);
            log_file.WriteLine("SilentInstall: " + silent_install);
            // 32 or 64 bit, select path
            if (os_x == "x86")
            {
                log_file.WriteLine("32 bit OS");
                // Any architecture other than "x86", for example AMD64, selects the x64 folder.
                os_ext_extract_path = "x86";
            }
            else
            {
                log_file.WriteLine("64 bit OS");
                os_ext_extract_path = "x64";
            }

            // create path on disk
            DirectoryInfo tmpdir = new DirectoryInfo(workpath + os_ext_extract_path);
            // GetTempPath ends with a separator, so plain concatenation yields paths such as
            // ...\Temp\x64\amd64.
            tmpdir.Create();
            DirectoryInfo tmpdir_x86 = new DirectoryInfo(workpath + os_ext_extract_path + "\\" + app_for_os_x86);
            tmpdir_x86.Create();
            DirectoryInfo tmpdir_amd64 = new DirectoryInfo(workpath + os_ext_extract_path + "\\" + app_for_os_amd64);
            tmpdir_amd64.Create();

            // Populate all files in filesystem
            string[] resArray = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string e in resArray)
            {
                // Characters 14–18 of each resource name must hold the folder segment; a name
                // shorter than 19 characters makes Substring throw, and Main has no handler. For a
                // segment "x86." the file name starts at index 18.
                if (new Regex(os_ext_extract_path).IsMatch(e.Substring(14, 5)))
                {
                    //os specific file
					string source_file = e;
					string target_file = workpath + os_ext_extract_path + "\\" + e.Substring(18);
					// CopyFile reports failures only by message box, so logging and the loop go
					// on.
					CopyFile(source_file, target_file);                  
					log_file.WriteLine("source file = " + source_file);
					log_file.WriteLine("target file = " + target_file);
                }
                else
                {
                    // "i386." is five characters, so the file name starts at 19; "amd64." starts
                    // it at 20. Resources matching none of the three, such as the other
                    // architecture's folder, are skipped.
                    if (new Regex(app_for_os_x86).IsMatch(e.Substring(14, 5)))
                    {
                        //os specific file
                        string source_file = e;
                        string target_file = workpath + os_ext_extract_path + "\\" + app_for_os_x86 + "\\" + e.Substring(19);
                        CopyFile(source_file, target_file);                 
                        log_file.WriteLine("source file = " + source_file);
						log_file.WriteLine("target file = " + target_file);
                    }
                    else
                    {
                        if (new Regex(app_for_os_amd64).IsMatch(e.Substring(14, 5)))
                        {
                            //os specific file
                            string source_file = e;
                            string target_file = workpath + os_ext_extract_path + "\\" + app_for_os_amd64 + "\\" + e.Substring(20);
                            CopyFile(source_file, target_file);
                            log_file.WriteLine("source file = " + source_file);
                            log_file.WriteLine("target file = " + target_file);
                        }
                    }
                }
            }

            // run from selected path
            full_exe_path = workpath + os_ext_extract_path + "\\dpinst.exe";

            string dpcat = workpath + os_ext_extract_path + "\\dpinst.xml";
            string dpinst_arg = "";

            // add parameters to command line
            if (silent_install)
                dpinst_arg = " /SW"; // silent install

            // /SA is passed whenever no Add/Remove Programs entry was requested.
            if (create_arp_entry == false)
                dpinst_arg += " /SA";

            // dpinst.xml must already be unpacked; if it cannot be read, IsSupportedLocale returns
            // true and no /l switch is added.
            if (!IsSupportedLocale(dpcat))
            {
                log_file.WriteLine("Locale not supporterd in the whitelist, fall back to en-us 0x0409");
                dpinst_arg += " /l 0x0409";
            }

            // command_line is only logged; RunCommand gets the path and arguments separately, and
            // dpinst_arg already begins with a space.
            command_line = full_exe_path + dpinst_arg;

            log_file.WriteLine(@"command name = " + command_line);

            // execut command
            result = RunCommand(full_exe_path, dpinst_arg);

            // Decode exit code from dpinst.exe
            int ret = 0; //return code for setup.exe end
            // Codes 0–255 pass the mask and leave ret at 0; -1 from RunCommand gives 255 after
            // masking, so it fails and is returned.
            if ((result & 0xff) == result)
                log_file.WriteLine("Installation was successfull. Resultcode = 0");
            else
            {
                log_file.WriteLine("Installation was not completely successfull. Resultcode = " + result);
                ret = result;
            }

            // cleanup temp files
            tmpdir.Delete(true); // recursive delete

            // The "\n" plus WriteLine's own newline leaves a blank line between runs in the
            // appended log.
            log_file.WriteLine("##################################################################\n");
            log_file.Close();

            // return errorcode
            return ret;
        }

        /// <summary>
        /// Starts cmdName with arg in a visible window, blocks until it exits and returns its exit
        /// code, or -1 if starting or waiting throws.
        /// </summary>
        private static int RunCommand(string cmdName, string arg)
        {
            Process cmd_Process = new Process();
            try
            {
                cmd_Process.StartInfo.CreateNoWindow = false;
                cmd_Process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;

                cmd_Process.StartInfo.FileName = cmdName;
                cmd_Process.StartInfo.Arguments = arg;
                cmd_Process.Start();

                // wait util process exits
                while (cmd_Process.HasExited == false)
                {
                    cmd_Process.Refresh();
                    // Polling every two seconds means the return can lag the process exit by up to
                    // that long.
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                // A start failure, such as a missing dpinst.exe, is shown to the user rather than
                // logged.
                MessageBox.Show(e.Message);
                return -1;
            }
            return cmd_Process.ExitCode;
        }

        /// <summary>
        /// Returns true when the current UI culture's LCID appears as a code attribute on a
        /// language element in the given XML file.
        /// </summary>
        private static Boolean IsSupportedLocale(string xmlName)
        {
            // Formats the LCID as four lowercase hex digits, so en-US (1033) becomes "0x0409".
            string os_locale = @"0x" + System.Globalization.CultureInfo.CurrentUICulture.LCID.ToString("x4");

            try
            {
                XmlTextReader xmlread = new XmlTextReader(xmlName);
                // With no resolver, external DTDs and entities are not fetched.
                xmlread.XmlResolver = null;

                //Loop through the XML file
                while (xmlread.Read())
                {
                    if (xmlread.NodeType == XmlNodeType.Element && (xmlread.Name == "language"))
                    {
                        //read the attribute and value
                        while (xmlread.MoveToNextAttribute())
                        {
                            // ToLower makes the match ignore case on the file side, so "0X0409"
                            // also matches.
                            if (xmlread.Name == "code" && (xmlread.Value.ToLower() == os_locale))
                            {
                                xmlread.Close();
                                return true;
                            }
                        }
                    }
                }

                xmlread.Close();
                return false;
            }
            catch (Exception)
            {
                // Any read or parse error counts as supported, so Main adds no language fallback.
                return true;
            }            
         }


        /// <summary>
        /// Writes one embedded resource to targetFile byte for byte; errors are shown in a message
        /// box and not passed to the caller.
        /// </summary>
        private static void CopyFile(string sourceName, string targetFile)
        {
            try
            {
                Assembly myAssembly = Assembly.GetExecutingAssembly();

                BinaryReader read = new BinaryReader(myAssembly.GetManifestResourceStream(sourceName));
                // FileMode.Create truncates a file that already exists at the target.
                FileStream output = File.Open(targetFile, FileMode.Create, FileAccess.Write);

                byte[] streamBytes = new byte[read.BaseStream.Length];
                // The whole resource is read into memory at once, and its length is cast to Int32.
                streamBytes = read.ReadBytes((Int32)read.BaseStream.Length);

                foreach (byte b in streamBytes) output.WriteByte(b);
                output.Close();
                read.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
    


   }
}
