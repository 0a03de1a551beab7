/*
 * Locates a DevWeb installation through environment variables, reads its inspector host from
 * config.yml, and runs DevWeb.exe in inspect mode against a script. Iteration and pacing values
 * come from the script's default.usp. Output lines reach listeners through DataReceived with a
 * severity, and the process end reaches them through Exited. Stop ends the process by attaching to
 * its console and sending Ctrl+C. The single _process field blocks a second Start and is cleared
 * once the process is gone.
 */
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger;
using IXVEVO.LR.VuGen.DevWebIntegration.Common;
using System;
using System.Diagnostics;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// This class is used to manage the lifetime of the DevWeb process.
    /// </summary>
    class DevWebProcess
    {
        /// <summary>
        /// Raised with DevWeb's exit code once the process ends; it depends on EnableRaisingEvents,
        /// which Start sets.
        /// </summary>
        public event EventHandler<ExitEventArgs> Exited;
        /// <summary>
        /// Raised once per non-empty line of standard output or standard error.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public static string GetInspectorHost()
        {
            string configFile = string.Empty;
            // A missing install or config file throws a DevWebException with its own message.
            // Anything thrown while parsing the YAML is wrapped as a parse error naming the config
            // path.
            try
            {
                //find DevWeb main path
                var appFolder = GetAppFolder();

                //load config.yml from this folder
                configFile = System.IO.Path.Combine(appFolder, "config.yml");
                if (System.IO.File.Exists(configFile))
                {
                    //parse the yml file to get the host info
                    return DevWebConfigLoader.GetHost(configFile);
                }
                else
                    throw new DevWebException(string.Format(ReplayStrings.DevWeb_Config_Not_Found, configFile), null);
            }
            catch (DevWebException)
            {
                // A missing runner or config keeps its own message.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is a parse error for the config path.
                throw new DevWebException(string.Format(ReplayStrings.DevWeb_Config_Parse_Error, configFile), e);
            }

        }

        /// <summary>
        /// The full path to the vuser script folder of the DevWeb installation.
        /// </summary>
        /// <returns>The full path to the vuser script folder, or an empty string if it does not exist.</returns>
        public static string GetVuserScriptFolder()
        {
            // Unlike GetInspectorHost, this never throws: a missing install, a missing folder or
            // any other failure all give an empty string.
            try
            {
                var appFolder = GetAppFolder();
                var scriptFolder = System.IO.Path.Combine(appFolder, @"bin\jsrunner\vuser");
                if (!System.IO.Directory.Exists(scriptFolder))
                {
                    scriptFolder = string.Empty;
                }
                return scriptFolder;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string GetAppFolder()
        {
            // DEVWEB_PATH wins over VUGEN_PATH, and a variable counts only if DevWeb.exe exists
            // directly in the folder it names. If neither qualifies, a DevWebException is thrown.
            var appFolder = Environment.GetEnvironmentVariable("DEVWEB_PATH");
            if (!string.IsNullOrEmpty(appFolder) && System.IO.File.Exists(System.IO.Path.Combine(appFolder, DevWebExe)))
            {
                return appFolder;
            }

            appFolder = Environment.GetEnvironmentVariable("VUGEN_PATH");
            if (!string.IsNullOrEmpty(appFolder) && System.IO.File.Exists(System.IO.Path.Combine(appFolder, DevWebExe)))
            {
                return appFolder;
            }

            throw new DevWebException(ReplayStrings.DevWeb_Not_Found, null);
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        internal static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AttachConsole(uint dwProcessId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool FreeConsole();
        /// <summary>
        /// With a null handler and Add set to true, the calling process ignores Ctrl+C.
        /// TerminateProcess uses this so the Ctrl+C it sends does not stop this process too.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

        // Delegate type to be used as the Handler Routine for SCCH
        delegate Boolean ConsoleCtrlDelegate(UInt32 CtrlType);

        internal const int CTRL_C_EVENT = 0;
        /// <summary>
        /// Severity attached to forwarded output lines; the handlers in this class assign only
        /// Info, Warning and Error.
        /// </summary>
        internal enum DataType
        {
            Trace,
            Debug,
            Info,
            Warning,
            Error
        }
        internal class ExitEventArgs : EventArgs
        {
            public int ExitCode { get; private set; }

            public ExitEventArgs(int exitCode)
            {
                ExitCode = exitCode;
            }
        }

        internal class DataReceivedEventArgs : EventArgs
        {
            public string Data { get; private set; }
            public DataType Type { get; private set; }

            public DataReceivedEventArgs(string data, DataType type)
            {
                Data = data;
                Type = type;
            }
        }

        private const string DevWebExe = "DevWeb.exe";
        private Process _process;

        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnString, int nSize, string lpFilename);

        const string UspFileName = "default.usp";
        const string RunLogicSection = "RunLogicRunRoot";
        const string RunLogicKeyIterations = "RunLogicNumOfIterations";
        const string RunLogicKeyPaceType = "RunLogicPaceType";
        const string RunLogicKeyPacing = "RunLogicPaceConstAfterTime";

        /// <summary>
        /// Reads run logic from the script's default.usp INI file, with iterations defaulting to 1
        /// and pacing to 0. The result is false when a value that is read is unusable or an
        /// exception occurs.
        /// </summary>
        static bool GetRunLogicSetting(string scriptPath, out int iterations, out int pacing)
        {
            iterations = 1;
            pacing = 0;
            bool retVal = true;
            try
            {
                var usp = System.IO.Path.Combine(scriptPath, UspFileName);

                // The 255-character buffer is reused for each read. GetPrivateProfileString
                // returns the given default when the file or key is missing.
                var sb = new System.Text.StringBuilder(255);

                //iterations
                GetPrivateProfileString(RunLogicSection, RunLogicKeyIterations, "1", sb, sb.Capacity, usp);
                // A non-number, zero or negative count falls back to one iteration and marks the
                // read as failed.
                if(!int.TryParse(sb.ToString(), out iterations) || iterations < 1)
                {
                    iterations = 1;
                    retVal = false;
                }

                //pacing
                if (iterations > 1)
                {
                    // Pacing is read only with more than one iteration and a pace type of
                    // "ConstAfter" in any case. Iterations 3, type ConstAfter and pacing 5 give 3
                    // and 5 with true; any other type leaves pacing at 0.
                    GetPrivateProfileString(RunLogicSection, RunLogicKeyPaceType, "", sb, sb.Capacity, usp);

                    if(string.Equals(sb.ToString(), "ConstAfter", StringComparison.OrdinalIgnoreCase))
                    {
                        GetPrivateProfileString(RunLogicSection, RunLogicKeyPacing, "0", sb, sb.Capacity, usp);

                        // A pacing below one is reset to 0 and counts as a failure.
                        if (!int.TryParse(sb.ToString(), out pacing) || pacing < 1)
                        {
                            pacing = 0;
                            retVal = false;
                        }
                     }
                }
            }
            catch(Exception )
            {
                retVal = false;
            }
            return retVal;
        }

        // Quotes a command line argument so that embedded quotes and trailing backslashes are passed through unchanged
        static string QuoteArgument(string value)
        {
            // Follows the Windows command-line parsing rules: backslashes right before a quote are
            // doubled and the quote is escaped. Trailing backslashes are doubled so they do not
            // escape the closing quote. Thus a"b becomes "a\"b", C:\s\ becomes "C:\s\\", and null
            // becomes "".
            var escaped = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Starts the DevWeb process.
        /// </summary>
        /// <param name="scriptPath">vuser script path</param>
        /// <exception cref="DevWebException">In case the environment strings don't point to a location 
        /// containing the DevWeb binaries, the exception will be thrown.</exception>
        public bool Start(string scriptPath)
        {
            var success = false;
            try
            {
                //"<path_to_DevWeb>\DevWeb.exe" -inspect -ide vugen %TEST_PATH% <-iterations {number} -pacing {number}>
                var exe = System.IO.Path.Combine(GetAppFolder(), DevWebExe);

                int iterations, pacing;
                // Start uses whatever values come back, whatever the result, so unusable settings
                // run with 1 iteration or 0 pacing.
                GetRunLogicSetting(scriptPath, out iterations, out pacing);
                // The iteration and pacing flags are passed only when more than one iteration is
                // set. With 3 iterations, pacing 5 and script C:\s, the arguments are " -inspect
                // -ide vugen -iterations 3 -pacing 5 "C:\s"".
                var parameters = iterations == 1
                ? string.Format(" -inspect -ide vugen {0}", QuoteArgument(scriptPath))
                : string.Format(" -inspect -ide vugen -iterations {0} -pacing {1} {2}", iterations, pacing, QuoteArgument(scriptPath));

                ProcessStartInfo startInfo = new ProcessStartInfo(exe, parameters);
                startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
                // Redirecting output requires UseShellExecute to be false; CreateNoWindow keeps
                // DevWeb's console hidden.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                // The check comes after the command line is built. A second Start while _process
                // is set throws without touching the existing process, and only Stop clears the
                // field.
                if (_process != null)
                {
                    throw new DevWebException(ReplayStrings.DevWeb_Process_Already_Exists, null);
                }
                _process = new Process();
                _process.StartInfo = startInfo;
                _process.Exited += process_Exited;
                _process.OutputDataReceived += OnOutputDataReceived;
                _process.ErrorDataReceived += OnErrorDataReceived;

                _process.EnableRaisingEvents = true;
                success = _process.Start();

                if (success)
                {
                    // Asynchronous line reading begins only after a successful Start, and each
                    // line then arrives in the two handlers below.
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();
                }
            }
            catch (DevWebException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Clearing the field after any other failure lets a later Start try again.
                _process = null;
                throw new DevWebException(ReplayStrings.DevWeb_Start_Failed, e);
            }
            return success;
        }

        /// <summary>
        /// Returns true if process is running.
        /// </summary>
        public bool Started
        {
            get
            {
                return _process != null && !_process.HasExited;
            }
        }

        public static bool TerminateProcess(Process process)
        {
            var stopped = false;
            // If attaching to the process's console fails, nothing is sent and false is returned.
            if (process != null && AttachConsole((uint)process.Id))
            {
                //disable Control-C handling for our app
                SetConsoleCtrlHandler(null, true);
                try
                {
                    // Process group 0 sends the event to every process sharing the now-attached
                    // console, which is why this process ignores Ctrl+C first. The result is true
                    // only if DevWeb exits within 5000 ms.
                    if (GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0))
                    {
                        stopped = process.WaitForExit(5000);
                    }
                }
                finally
                {
                    // Runs even if the wait throws, detaching from DevWeb's console and turning
                    // this process's Ctrl+C handling back on.
                    FreeConsole();
                    SetConsoleCtrlHandler(null, false);
                }
            }
            return stopped;
        }

        /// <summary>
        /// Stops the DevWeb process. Make sure you call <see cref="System.Diagnostics.Process.WaitForExit"/> after this call.
        /// </summary>
        /// <returns>True if the process exited before any out of band kill might have been performed.</returns>
        /// <exception cref="DevWebException">Throws DevWebException in case the kill fails.</exception>
        public bool Stop()
        {
            bool exited = true;
            try
            {
                if (Started)
                {
                    // This is an assignment inside the condition. The field is disposed and
                    // cleared only when DevWeb exited in time; otherwise it is kept, Started stays
                    // true, and false is returned.
                    if(exited = TerminateProcess(_process))
                    {
                        _process.Dispose();
                        _process = null;
                    }
                }
                else
                {
                    // A process that has ended by itself is let go too, so Start can run again.
                    _process = null;
                }
            }
            catch (Exception e)
            {
                // Any exception here is wrapped as a stop failure.
                throw new DevWebException(ReplayStrings.DevWeb_Stop_Failed, e);
            }
            return exited;
        }

        private void OnOutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                DataType type;
                // Error is checked first, so a line containing both keywords is reported as Error;
                // lines with neither keyword are Info.
                if (e.Data.Contains(LogKeywords.Error))
                {
                    type = DataType.Error;
                } else if (e.Data.Contains(LogKeywords.Warning))
                {
                    type = DataType.Warning;
                } else
                {
                    type = DataType.Info;

                }
                // Turns the line back into bytes with Encoding.Default and reads them as UTF-8, so
                // the text changes only when Encoding.Default is not UTF-8.
                var byteArray = System.Text.Encoding.Default.GetBytes(e.Data);
                var data = System.Text.Encoding.UTF8.GetString(byteArray);
                DataReceived?.Invoke(this, new DataReceivedEventArgs(data, type));
            }
        }

        private void OnErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Standard error lines are always Error and are passed on without re-encoding. A null
            // line marks the end of the stream and is skipped.
            if (!string.IsNullOrEmpty(e.Data))
            {
                DataReceived?.Invoke(this, new DataReceivedEventArgs(e.Data, DataType.Error));
            }
        }

        private void process_Exited(object sender, EventArgs e)
        {
            // The sender is the Process, whose ExitCode is readable here because it has exited.
            ExitEventArgs args = new ExitEventArgs((sender as Process).ExitCode);
            Exited?.Invoke(this, args);
        }
    }
}
