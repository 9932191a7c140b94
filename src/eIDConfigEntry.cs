/*
 * Entry point that renames the process and checks the joined command line against one pattern. It
 * then either prints help or version, or passes the remaining tokens to an external configuration
 * script and exits with the script's exit code. With no command, it starts D-Bus and Gtk and shows
 * the configuration window. Validation must run before parsing, because parsing forwards every
 * unrecognised token to the script.
 */
namespace eIDConfig {
    using System;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.Text;
    using System.Text.RegularExpressions;
    using Gtk;
    using NDesk.DBus;

    internal class eIDConfigEntry {
        /// <summary>
        /// Binds the C library's process-control call, which only SetProcessName uses.
        /// </summary>
        [DllImportAttribute("libc")]
        private static extern int prctl(int option, byte[] arg2, ulong arg3, ulong arg4, ulong arg5);
        
        static string PROGRAM_DESCRIPTION =
            "eIDconfig-belgium: Configuration toolkit for the Belgian eID middleware." + Environment.NewLine +
            "Copyright © 2006-2008 Novell Inc." + Environment.NewLine + Environment.NewLine;
        
        /// <summary>
        /// Printed by the help flags and also after an invalid argument list.
        /// </summary>
        static string PROGRAM_USAGE =  
            "Usage: eidconfig-belgium [options] [command]" + Environment.NewLine + Environment.NewLine + 
            "Commands:" + Environment.NewLine +
            "  -e <application>\t\tEnable application" + Environment.NewLine +
            "  -d <application>\t\tDisable application" + Environment.NewLine +
            "  -s\t\t\t\tShow all application statuses" + Environment.NewLine +
            "  -p <old PIN> -n <new PIN>\tChange PIN" + Environment.NewLine +
            "  -?, --help, --usage\t\tPrint this help message" + Environment.NewLine +
            "  --version\t\t\tShow version" + Environment.NewLine + Environment.NewLine +
            "Valid 'application' values:" + Environment.NewLine +
            "  Evolution" + Environment.NewLine +
            "  Firefox [-f <profile name>]" + Environment.NewLine +
            "  OpenOffice" + Environment.NewLine +
            "  Thunderbird [-f <profile name>]" + Environment.NewLine + Environment.NewLine +
            "Options:" + Environment.NewLine +
            "  --debug\t\t\tShow debug information" + Environment.NewLine;

        /// <summary>
        /// Validation and parsing can end the process, so they run before any D-Bus or Gtk
        /// initialization.
        /// </summary>
        public static void Main(string[] args) {
            Mono.Unix.Catalog.Init("eidconfig-belgium", "/usr/share/locale");
            SetProcessName("eidconfig-belgium"); 
            CheckForValidArguments(args);
            ParseArguments(args);
            BusG.Init();
            Application.Init(); 
            new EidConfigWindow();
            Application.Run();		
        }

        static void CheckForValidArguments(string[] args) {
            // Joins the arguments with single spaces. With no arguments the empty string matches,
            // because every group in the pattern is optional.
            int i = 0;
            string myArgs = string.Empty;
            if (args.Length > 0) {
                for (i = 0; i < args.Length-1; i++) {			
                    myArgs += args[i] + " ";
                }
                // After the loop, i is the last index, so the final argument is appended without a
                // trailing space.
                myArgs += args[i];
            }

            // Accepts at most one command, with --debug allowed before or after it. Both PINs must
            // be exactly four digits. A profile after -f needs a non-space character followed by
            // at least one more. For example, "-e Firefox -f default" matches but "-e Chrome" does
            // not.
            Regex regex = new Regex("^(--debug\\s+)?(--debug|-\\?|--help|--usage|--version|-s|-p [0-9][0-9][0-9][0-9]\\s+-n [0-9][0-9][0-9][0-9]|-e Firefox\\s+-f \\S.+|-e Thunderbird\\s+-f \\S.+|-e (Evolution|OpenOffice|Firefox|Thunderbird)|-d Firefox\\s+-f \\S.+|-d Thunderbird\\s+-f \\S.+|-d (Evolution|OpenOffice|Firefox|Thunderbird)|)?(\\s+--debug)?$");
            if (!regex.IsMatch(myArgs)) {
                Console.WriteLine("Invalid argument list. Please review the arguments and try again." + 
                Environment.NewLine + Environment.NewLine + 
                PROGRAM_USAGE);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Help and version exit as soon as they are reached. The other tokens are rebuilt into one
        /// space-separated string for the script.
        /// </summary>
        static void ParseArguments(string[] args) {
            int i = 0;
            string myArgs = string.Empty;
            for (i = 0; i < args.Length; i++) {
                switch (args[i]) {			
                case "--debug":
                    Debug.DebugMode = true;
                    break;                
                case "--version":
                    Console.WriteLine("eIDconfig-belgium 1.1.3");
                    Environment.Exit(0);
                    break;					
                case "-?":
                case "--help":
                case "--usage":
                    Console.WriteLine(PROGRAM_DESCRIPTION + PROGRAM_USAGE);
                    Environment.Exit(0);
                    break;
                default:
                    // A profile name is wrapped in quotes with backslashes and quotes escaped, so
                    // my "x" becomes "my \"x\"" and stays one argument.
                    if (i > 0 && ( args[i - 1] == "-f" ))
                        myArgs += "\"" + args[i].Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ";
                    else
                        myArgs += args[i] + " ";
                    break;
                }
            }

            // Any argument other than --debug, --version or help leaves text here, so the script
            // runs and the process exits with its exit code before the window opens; --debug
            // alone contributes nothing and still opens the window.
            if (myArgs.Length > 0) {
                Environment.Exit(RunEidScript(myArgs));
            }
        }

        /// <summary>
        /// Runs the script through shell execution and waits for it. It returns the script's exit
        /// code, or -1 if starting or waiting throws.
        /// </summary>
        static int RunEidScript(string args) {
            int returnValue = -1;
            string file = "/usr/lib64/eidconfig-belgium/eIDconfig-belgium.sh";
            // Replaces the four characters after -p and -n for logging only, so -p 1234 -n 5678 is
            // logged as -p xxxx -n xxxx.
            string debugArgs = Regex.Replace(args, "-p ....", "-p xxxx");
            debugArgs = Regex.Replace(debugArgs, "-n ....", "-n xxxx");
            Debug.LogDebugInfo("Main.RunEidScript(): Executing " + file  + " " + debugArgs);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = file;
            startInfo.Arguments = args;
            // Output redirection stays off, which shell execution requires.
            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = false;            
            try {
                Process cmd = Process.Start(startInfo);
                cmd.WaitForExit();				
                // Stays -1 when the start fails, so the process then exits with a failure.
                returnValue = cmd.ExitCode;
            } catch(Exception e) {
                Debug.LogDebugInfo("Main.RunEidScript(): Command: " + file + " " + debugArgs + " failed: " + e.Message);
            }
            file = string.Empty;
            args = string.Empty;
            return returnValue;
        }

        /// <summary>
        /// Sets the kernel's name for the process from a NUL-terminated ASCII string. The kernel
        /// keeps at most 15 characters, so the name here is shortened to eidconfig-belgi.
        /// </summary>
        static void SetProcessName(String name) {
            const int PR_SET_NAME = 15;
            byte[] sArgv0 = Encoding.ASCII.GetBytes(name + "\0");
            prctl(PR_SET_NAME, sArgv0, 0, 0, 0);
        }
    }
}
