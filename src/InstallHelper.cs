/*
 * Installs downloaded update packages from the user's temp folder and turns each installer's exit
 * code into a result on the Update object. InstallSoftpaq keeps the machine awake, derives the
 * executable name if needed, and picks one of two paths. The silent path extracts the package with
 * Extract.exe into a swsetup folder and runs the program named in SilentInstallString. The direct
 * path launches the package itself, brings its window forward and follows its chain of child
 * processes until the last one exits. Both paths check the package signature first and pass exit
 * codes to SetMappingInstallationResult, while CheckFullScreen separately reports whether the
 * foreground window covers its monitor.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using HP.SUDFClient;
using System.Security.Cryptography.X509Certificates;
using HP.SupportFramework.Common.Utilities;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;

namespace MitaLia
{
    internal class InstallHelper
    {
        /// <summary>
        /// The values match the standard COM HRESULT codes. The enum is backed by long because
        /// 0x80070057 and 0x8007000E are above int.MaxValue, and it serves as the return type of
        /// the COM interface methods below.
        /// </summary>
        public enum HRESULT : long
        {
            S_FALSE = 0x0001,
            S_OK = 0x0000,
            E_INVALIDARG = 0x80070057,
            E_OUTOFMEMORY = 0x8007000E
        }

        /// <summary>
        /// BringProcessToFront presses and releases this key right before it calls
        /// SetForegroundWindow.
        /// </summary>
        const int VK_LCONTROL = 0xA2; //Left Control key code
        /// <summary>
        /// The two flags are OR-ed together for the key-up call, so the release event carries both
        /// the extended-key and key-up bits.
        /// </summary>
        const int EXTENDEDKEY = 0x1;
        const int KEYUP = 0x2;

        /// <summary>
        /// Synthesizes keyboard input. Windows lets a process change the foreground window only
        /// under conditions such as recent input, and this event supplies that input.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, UInt32 dwFlags, int dwExtraInfo);

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr handle);

        [DllImport("User32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();

        /// <summary>
        /// Fills RECT with the window's edges in screen coordinates. The declared return value is
        /// not read by CheckFullScreen.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetWindowRect(IntPtr hwnd, out RECT rc);

        /// <summary>
        /// Yields the id of the process owning the window, which CheckFullScreen uses to exclude
        /// windows of the process named "explorer".
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetWindowThreadProcessId(IntPtr hwnd, out int lpdwProcessId);

        /// <summary>
        /// Field order and types mirror the Win32 RECT layout, so out-marshalling fills them
        /// directly. These are edge coordinates, not sizes, and CheckFullScreen converts them to
        /// width and height.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// COM interop interface keyed by its IID. With InterfaceIsIUnknown the declared method
        /// order must follow the native vtable order, so reordering or inserting methods would call
        /// the wrong slots.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2246EA2D-CAEA-4444-A3C4-6DE827E44313")]

        public interface IAppVisibility
        {
            InstallHelper.HRESULT GetAppVisibilityOnMonitor(IntPtr hMonitor, ref InstallHelper.MONITOR_APP_VISIBILITY pMode);
            InstallHelper.HRESULT IsLauncherVisible(ref bool pfVisible);
            InstallHelper.HRESULT Advise(InstallHelper.IAppVisibilityEvents pCallback, ref int pdwCookie);
            InstallHelper.HRESULT Unadvise(int dwCookie);
        }

        /// <summary>
        /// Callback interface that would be handed to IAppVisibility.Advise. The same vtable-order
        /// rule applies to its two methods.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6584CE6B-7D82-49C2-89C9-C6BC02BA8C38")]

        public interface IAppVisibilityEvents
        {
            InstallHelper.HRESULT AppVisibilityOnMonitorChanged(IntPtr hMonitor, InstallHelper.MONITOR_APP_VISIBILITY previousMode, InstallHelper.MONITOR_APP_VISIBILITY currentMode);
            InstallHelper.HRESULT LauncherVisibilityChange(bool currentVisibleState);
        }

        /// <summary>
        /// Members take the values 0, 1 and 2 in declared order, and those values are what crosses
        /// the COM boundary.
        /// </summary>
        public enum MONITOR_APP_VISIBILITY
        {
            MAV_UNKNOWN,
            MAV_NO_APP_VISIBLE,
            MAV_APP_VISIBLE
        }

        /// <summary>
        /// Runs one package install and returns the same Update object with Result and possibly
        /// SPExitCode filled in. Silent mode needs a non-empty SilentInstallString and isLoudMode
        /// false; anything else goes to the direct path.
        /// </summary>
        internal static Update InstallSoftpaq(Update update, bool isLoudMode)
        {
            // Paired with setCanSleepMode after the install, so the machine stays awake for the
            // whole install, including the long waits inside both paths.
            StayAwake.setStayAwakeMode();

            // Cleared first because both paths set SPExitCode only when they actually obtain an
            // exit code, so a stale value must not survive a timeout or failure.
            update.SPExitCode = "";
            if (string.IsNullOrEmpty(update.ExecutableName))
            {
                // Default name is the package name plus ".exe", for example SPName "sp100" gives
                // "sp100.exe".
                update.ExecutableName = update.SPName + ".exe";
                if (update.ActionType == ActionTypeEnum.PrinterDriver)
                {
                    // Printer drivers take the last URL segment instead, so "a/b/drv.exe" gives
                    // "drv.exe". With no "/", LastIndexOf returns -1 and the whole string is kept.
                    string tmp = update.UrlResult;
                    update.ExecutableName = tmp.Substring(tmp.LastIndexOf("/") + 1);
                }
            }
          
            if (!string.IsNullOrEmpty(update.SilentInstallString) && !isLoudMode)
            {
                StartInstallSoftpaqsSilently(update);
            }
            else
            {
                StartInstallSoftpaqsDirectly(update);            
            }
            StayAwake.setCanSleepMode();
            return update;
        }

        /// <summary>
        /// Verifies and prepares the package, runs the quoted program from the silent command with
        /// the remaining text as arguments, waits up to UPDATE_INSTALL_TIMEOUT, and maps the exit
        /// code. Each failure step sets its own IssueResult instead of throwing.
        /// </summary>
        private static Update StartInstallSoftpaqsSilently(Update update)
        {  
            try
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("StartInstallSoftpaqsSilently.", LogUtil.IndentType.None);
                }
                // GetTempPath returns a path ending in a separator, which is why the file paths
                // below are built by plain concatenation.
                string tmpDirSP = Path.GetTempPath();
                DateTime datetime = Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
                if (!File.Exists(tmpDirSP + update.ExecutableName))
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("FailDownload.", LogUtil.IndentType.None);
                    }                  
                    update.Result = IssueResult.FailDownload;
                }
                else if (!FileValidator.VerifyHPSignature(tmpDirSP + update.ExecutableName))
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("VerifyHPSignature failed.", LogUtil.IndentType.None);
                    }                   
                    // A package that fails the signature check is deleted so it is not left in the
                    // temp folder. A failed delete is only logged, and the result stays
                    // FailSignatureCode.
                    update.Result = IssueResult.FailSignatureCode;
                    try
                    {
                        File.Delete(tmpDirSP + update.ExecutableName);
                    }
                    catch (Exception ex2)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Faile to delete the file:" + ex2.Message, LogUtil.IndentType.None);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Default working folder is the system drive root plus swsetup and the
                        // lowercased name without ".exe", for example C:\swsetup\sp100. This is
                        // the same folder ExtractSoftPaq extracts into.
                        string workingFolder = Path.GetPathRoot(Environment.SystemDirectory)
                        + "swsetup" + "\\" + update.ExecutableName.ToLower().Replace(".exe", "");

                        bool isExtract = false;
                        // If the silent command names the package executable itself, no extraction
                        // happens and the command runs from the temp folder where the downloaded
                        // file already sits.
                        if (update.SilentInstallString.Contains(update.SPName + ".exe"))
                        {
                            workingFolder = tmpDirSP;
                            isExtract = true;
                        }
                        else
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("ExtractSoftPaq.", LogUtil.IndentType.None);
                            }
                            // When extraction returns false, the flow ends at FailInstall further
                            // down.
                            isExtract = ExtractSoftPaq(update.ExecutableName, tmpDirSP);
                        }
                        // The command is expected to start with a quoted program name. For
                        // example, "setup.exe" /s (with its quotes) splits into "", "setup.exe"
                        // and " /s", so index 1 holds the program.
                        string[] silentParts = update.SilentInstallString.Split('"');
                        string fileName = "";
                        string arguments = "";
                        string spExitCode = "";
                        if (isExtract)
                        {
                            bool isValid = false;
                            // A command without any quote yields a single part and is reported as
                            // FailInvalidSilentCommand. A quoted name without ".exe" or ".msi"
                            // also ends there, because isValid stays false.
                            if ((silentParts != null) && (silentParts.Length > 1))
                            {
                                //if the SilentInstallString is not valid, need to double check 
                                if (silentParts[1].ToLower().Contains(".exe") || silentParts[1].ToLower().Contains(".msi"))
                                {
                                    fileName = silentParts[1];
                                    try
                                    {
                                        // The command counts as valid only if the named program
                                        // actually exists in the working folder, after extraction
                                        // or in the temp folder.
                                        if (File.Exists(workingFolder + "\\" + fileName))
                                        {
                                            if (LogUtil.IsDebug)
                                            {
                                                LogUtil.LogDebugMessage("Silent command is valid.", LogUtil.IndentType.None);
                                            }
                                            isValid = true;
                                        }
                                    }
                                    catch
                                    {
                                        if (LogUtil.IsDebug)
                                        {
                                            LogUtil.LogDebugMessage("File not exist, command is not valid. ", LogUtil.IndentType.None);
                                        }
                                        isValid = false;
                                    }

                                    // Arguments are the command with the program name removed and
                                    // then its first two characters dropped. Tracing the example,
                                    // the command with quotes becomes two quotes plus " /s" (5
                                    // characters), which leaves " /s". Strings of 4 characters or
                                    // fewer are kept unchanged.
                                    string arg = update.SilentInstallString.Replace(silentParts[1], "");
                                    if (arg.Length > 4)
                                    {
                                        arg = arg.Remove(0, 2);
                                    }
                                    arguments = arg;
                                }
                            }
                            else
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Silent command is not valid.", LogUtil.IndentType.None);
                                }
                                update.Result = IssueResult.FailInvalidSilentCommand;
                            }

                            if (isValid)
                            {
                                ProcessStartInfo processInfo = new ProcessStartInfo();                               
                                Process process = new Process();
                                processInfo.WorkingDirectory = workingFolder;
                                // The path is wrapped in quotes so that folder or file names
                                // containing spaces reach the shell as one token.
                                processInfo.FileName = "\"" + workingFolder + "\\" + fileName + "\"";
                                processInfo.Arguments = arguments;
                                process.StartInfo = processInfo;
                                // This still takes effect even though it is set after StartInfo,
                                // because StartInfo refers to this same processInfo object.
                                processInfo.UseShellExecute = true;
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Start the process.", LogUtil.IndentType.None);
                                }
                                process.Start();

                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Set a timeout.", LogUtil.IndentType.None);
                                }
                                // Returns false if the installer is still running when
                                // UPDATE_INSTALL_TIMEOUT milliseconds have passed.
                                bool appExited = process.WaitForExit(SharedCommon.UPDATE_INSTALL_TIMEOUT);
                                try
                                {
                                    // Reading ExitCode of a process that has not exited throws.
                                    // The empty catch therefore leaves spExitCode as "" on
                                    // timeout, and that value is never used because the timeout
                                    // branch is taken.
                                    spExitCode = process.ExitCode.ToString();
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("silent install exite code= " + spExitCode, LogUtil.IndentType.None);
                                    }
                                }
                                catch
                                {
                                }
                                // The exit code is mapped only for a finished process. A process
                                // still running is reported as FailTimeout.
                                if (appExited)
                                {                                   
                                    update.SPExitCode = spExitCode;
                                    SetMappingInstallationResult(update);
                                }
                                else
                                {
                                    update.Result = IssueResult.FailTimeout;
                                }
                                process.Dispose();
                            }
                            else
                            {
                                update.Result = IssueResult.FailInvalidSilentCommand;
                            }
                        }
                        else
                        {
                            update.Result = IssueResult.FailInstall;
                        }                       
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Exception when install a softpaq:" + ex.Message, LogUtil.IndentType.None);
                        }
                        update.Result = IssueResult.FailInstall;
                    }
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Finial Result:" + update.Result, LogUtil.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when install a softpaq:" + ex.Message, LogUtil.IndentType.None);
                }
                update.Result = IssueResult.FailInstall;
            }
            return update;
        }

        /// <summary>
        /// Runs the package itself with the shell in manual scan mode only. In any other scan mode
        /// the update is returned with Result untouched. Exit codes come from the last process in
        /// the launcher's child chain, not necessarily from the package.
        /// </summary>
        private static Update StartInstallSoftpaqsDirectly(Update update)
        {       
            try
            {
                if ( SharedCommon.ScanMode == ScanType.Manual )
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("StartInstallSoftpaqsDirectly", LogUtil.IndentType.None);
                    }
                    // Path.Combine adds a separator when one is needed, unlike the concatenation
                    // used on the silent path.
                    string fileName = Path.Combine(Path.GetTempPath(), update.ExecutableName);
                    if(!FileValidator.VerifyHPSignature(fileName))
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("VerifyHPSignature failed.", LogUtil.IndentType.None);
                        }                       
                        // Same handling as the silent path: an unverified package is deleted, and
                        // a failed delete is only logged.
                        update.Result = IssueResult.FailSignatureCode;
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception ex2)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Faile to delete the file:" + ex2.Message, LogUtil.IndentType.None);
                            }
                        }
                    }
                    else 
                    {
                        ProcessStartInfo processInfo = new ProcessStartInfo();                       
                        Process process = new Process();
                        
                        processInfo.WorkingDirectory = Path.GetTempPath();
                        processInfo.FileName = fileName;
                        processInfo.UseShellExecute = true;
                        process.StartInfo = processInfo;

                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("File name= " + processInfo.FileName, LogUtil.IndentType.None);
                        }
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Start the process.", LogUtil.IndentType.None);
                        }

                        process.Start();
                        // The return value is ignored. A null cancel callback means the call waits
                        // for a main window until its time limit.
                        BringProcessToFront(process, null);

                        // One start time is shared by the whole chain, so UPDATE_INSTALL_TIMEOUT
                        // limits the total time across the launcher and all followed children.
                        DateTime startTime = DateTime.Now;
                        List<Process> processList = new List<Process>();
                        processList.Add(process);
                        // int.MaxValue is the sentinel FindFinalProcess returns on timeout, which
                        // is why it is checked here before any mapping.
                        int spExitCode = FindFinalProcess(process, startTime, processList);
                        if (spExitCode != int.MaxValue)
                        {
                            try
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Loud install exite code= " + spExitCode.ToString(), LogUtil.IndentType.None);
                                }
                                // Only ActionType Update gets a mapped result. The condition
                                // reduces to "a child was followed, or the exit code is non-zero",
                                // so a lone process exiting with 0 leaves Result as it was.
                                if (update.ActionType == ActionTypeEnum.Update)
                                {
                                    if ((processList.Count != 1) ||((processList.Count == 1) && (spExitCode != 0)))
                                    {
                                        update.SPExitCode = spExitCode.ToString();
                                        SetMappingInstallationResult(update);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            update.Result = IssueResult.FailTimeout;
                        }
                        // Disposes every process collected, including the children
                        // FindFinalProcess added.
                        processList.ForEach(o => o.Dispose());
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in StartInstallSoftpaqsDirectly" + ex.Message, LogUtil.IndentType.None);
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in StartInstallSoftpaqsDirectly" + ex.StackTrace, LogUtil.IndentType.None);
                }
                update.Result = IssueResult.FailInstall;
            }
            return update;
        }

        /// <summary>
        /// Follows a chain of processes and returns the exit code of the last one. While the
        /// current process runs, it polls once per second for children; on finding one, it records
        /// the first child and recurses on it. When a process ends without having shown a child,
        /// the last process in the chain is final. For example, launcher A starts B and B starts
        /// nothing, so the list becomes A, B and B's exit code is returned. Only the first child of
        /// each process is followed.
        /// </summary>
        private static int FindFinalProcess(Process process, System.DateTime startTime, List<Process> processList)
        {
            Process childprocess = null;
            while (!process.HasExited)//process hasn't exit
            {
                Thread.Sleep(1000);
                // The timeout is checked only inside the polling loop, so a process that has
                // already exited goes straight to the wait below.
                if ((DateTime.Now - startTime).TotalMilliseconds > SharedCommon.UPDATE_INSTALL_TIMEOUT)
                {
                    return int.MaxValue;
                }
                List<Process> childprocessList = ProcessAPI.GetChildren(process);
                if (childprocessList.Count > 0)
                {
                    childprocess = childprocessList[0];
                    processList.Add(childprocess);
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("SubProcess name = " + childprocess.ProcessName, LogUtil.IndentType.None);
                    }
                    break;
                }
            }
            if (childprocess == null)
            {
                // Every collected process, earlier parents included, gets up to 60000 ms, so the
                // worst-case wait grows by a minute per chain member.
                foreach (Process proc in processList)
                {
                    if (proc != null)
                    {
                        proc.WaitForExit(60000);//wait 1 minute
                    }
                }
                return process.ExitCode;
            }
            else
            {
                return FindFinalProcess(childprocess, startTime, processList);
            }
        }
      
        /// <summary>
        /// Maps SPExitCode to Result. Configured lists are checked first, in this order: no-reboot
        /// success, failure, cancel, reboot success. The built-in defaults come after them. A code
        /// that appears in two lists takes the earlier match.
        /// </summary>
        private static void SetMappingInstallationResult(Update update)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("SetMappingInstallationResult", LogUtil.IndentType.None);
            }
            string spExitCode = update.SPExitCode;
            List<string> noRebootSuccessReturnCodeList = new List<string>();
            List<string> noRebootFailureReturnCodeList = new List<string>();
            List<string> rebootSuccessReturnCodeList =  new List<string>();
            List<string> noRebootCancelReturnCodeList =  new List<string>();

            if (!String.IsNullOrEmpty(update.NoRebootSuccessReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootSuccessReturnCode=" + update.NoRebootSuccessReturnCode, LogUtil.IndentType.None);
                }
                // Lists are ';'-separated and compared as exact strings, so "0;1" with exit code
                // "1" gives SuccessNoReboot, while an entry like " 1" with a leading space would
                // not match "1".
                noRebootSuccessReturnCodeList = new List<string>(update.NoRebootSuccessReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (!String.IsNullOrEmpty(update.NoRebootFailureReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootFailureReturnCode=" + update.NoRebootFailureReturnCode, LogUtil.IndentType.None);
                }
                noRebootFailureReturnCodeList = new List<string>(update.NoRebootFailureReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (!String.IsNullOrEmpty(update.RebootSuccessReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("RebootSuccessReturnCode=" + update.RebootSuccessReturnCode, LogUtil.IndentType.None);
                }
                rebootSuccessReturnCodeList = new List<string>(update.RebootSuccessReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (!String.IsNullOrEmpty(update.NoRebootCancelReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootCancelReturnCode=" + update.NoRebootCancelReturnCode, LogUtil.IndentType.None);
                }
                noRebootCancelReturnCodeList = new List<string>(update.NoRebootCancelReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            
            if (noRebootSuccessReturnCodeList.Contains(spExitCode))
            {
                update.Result = IssueResult.SuccessNoReboot;
            }
            else if (noRebootFailureReturnCodeList.Contains(spExitCode))
            {
                update.Result = IssueResult.FailInstall;
            }
            else if (noRebootCancelReturnCodeList.Contains(spExitCode))
            {
                update.Result = IssueResult.Cancel;
            }
            else if (rebootSuccessReturnCodeList.Contains(spExitCode))
            {
                update.Result = IssueResult.SuccessReboot;
            }
            else if (String.IsNullOrEmpty(spExitCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("ExitCode is empty.", LogUtil.IndentType.None);
                }
                update.Result = IssueResult.FailUnknownReturnCode;
            }
            else if (spExitCode == "0")
            {
                update.Result = IssueResult.SuccessNoReboot;
            }
            else if (spExitCode == "1602")
            {
                update.Result = IssueResult.Cancel;
            }
            else if (spExitCode == "3010")
            {
                update.Result = IssueResult.SuccessReboot;
            }
            else
            {
                update.Result = IssueResult.FailUnknownReturnCode;
            }
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Mapped result= " + update.Result, LogUtil.IndentType.None);
            }
        }        

        /// <summary>
        /// Copies the package into a fresh random folder under swsetup\tmp on the current
        /// directory's drive and checks signatures of both the copy and Extract.exe. It then runs
        /// Extract.exe hidden to unpack into the system-drive swsetup folder. Returns true only if
        /// the extractor exits within 900000 ms (15 minutes); the extractor's exit code is not
        /// checked. Signature failure, a missing extractor and exceptions all return false.
        /// </summary>
        private static bool ExtractSoftPaq(string spName, string tmpDir)
        {
            FileStream extractorStream = null;
            string tmpRootFolder = Path.GetPathRoot(Environment.CurrentDirectory) + "\\swsetup\\tmp\\";           
            // Format "n" has no hyphens, so the first 8 characters are hexadecimal digits, giving
            // a new folder name on each call.
            string tmpFolder = tmpRootFolder + "\\" + Guid.NewGuid().ToString("n").Substring(0, 8);
            string softPaqCopy = tmpFolder + "\\" + spName;

            try
            {
                 // Clears leftovers from earlier runs. Failures, such as the folder not existing,
                 // are ignored.
                 Directory.Delete(tmpRootFolder, true);
            }
            catch
            {
            }
            try
            {
                Directory.CreateDirectory(tmpFolder);
                // tmpDir must end with a separator because it is concatenated directly with the
                // name. The target folder is new, so File.Copy does not meet an existing file.
                File.Copy(tmpDir + spName, softPaqCopy);
                string extractorPath = Environment.CurrentDirectory + "\\Extract.exe";
                // Opened with FileShare.Read and range-locked before verification, and released
                // only in finally, so other handles cannot open the extractor for writing while it
                // is checked and launched.
                extractorStream = new System.IO.FileStream(extractorPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                extractorStream.Lock(0, extractorStream.Length);
                if ((!FileValidator.VerifyHPSignature(softPaqCopy)) || (!FileValidator.VerifyHPSignature(extractorPath)))// just in case the signverify thread can't get the unlock
                {
                    return false;
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("ExtractSoftPaq", LogUtil.IndentType.None);
                }
                string workingFolder = Path.GetPathRoot(Environment.SystemDirectory) + "swsetup" + "\\" + spName.ToLower().Replace(".exe", "");
                // Removes any earlier extraction so the silent command runs against freshly
                // unpacked files only.
                if (Directory.Exists(workingFolder))
                {
                    Directory.Delete(workingFolder, true);                  
                }
                ProcessStartInfo processInfo = new ProcessStartInfo();
                Process process = new Process();
                processInfo.FileName = extractorPath;                
                processInfo.Arguments = "/E /L " + workingFolder + " " + softPaqCopy;
                processInfo.CreateNoWindow = true;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo = processInfo;
                // When the extractor is absent, nothing is started and the method falls through to
                // return false.
                if (File.Exists(extractorPath))
                {
                    process.Start();
                    return process.WaitForExit(900000);
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in ExtractSoftPaq: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            finally
            {
                // Runs on every exit, including the returns inside try. It releases the lock and
                // deletes the whole tmp root, which includes the package copy, after the extractor
                // has finished or timed out.
                if (extractorStream != null)
                {
                    extractorStream.Unlock(0, extractorStream.Length);
                    extractorStream.Dispose();
                }
                if (Directory.Exists(tmpRootFolder))
                {
                    Directory.Delete(tmpRootFolder, true);
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the process to show a main window by polling every 500 ms, then tries to make
        /// that window the foreground one. Returns true if it became foreground or if the cancel
        /// callback reported cancellation, and false for a null process or an exception.
        /// </summary>
        private static bool BringProcessToFront(Process process, Func<bool> IsCancelled)
        {
            try
            {
                List<string> processNameList = new List<string>();
                if (process != null)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Bring process to front for " + process.ProcessName, LogUtil.IndentType.None);
                    }
                    IntPtr ipHandle = process.MainWindowHandle;
                    DateTime dt = DateTime.Now;
                    while (ipHandle == IntPtr.Zero)
                    {
                        if (IsCancelled != null && IsCancelled())
                        {
                            return true;
                        }
                        // The loop ends once more than 30 seconds have elapsed, and the handle
                        // found so far, possibly zero, is used below.
                        if ((DateTime.Now - dt).Seconds>30)
                        {
                            break;
                        }                            
                        ipHandle = process.MainWindowHandle;
                        Thread.Sleep(500);
                    }
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("MainWindowHandle= " + ipHandle.ToString(), LogUtil.IndentType.None);
                    }
                   
                    // A left-Control press and release is sent just before SetForegroundWindow so
                    // the process counts as having recent input.
                    keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY, 0);
                    keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY | KEYUP, 0);
                    SetForegroundWindow(ipHandle);
                    IntPtr foreGroundwind = GetForegroundWindow();
                    // The result compares the actual foreground window with the target, because
                    // SetForegroundWindow may not switch windows.
                    return foreGroundwind.Equals(ipHandle);
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in BringProcessToFront: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the foreground window covers the whole monitor it sits on. Desktop and
        /// shell windows, and any window owned by a process named "explorer", never count. For
        /// example, a window spanning -8,-8 to 1928,1088 on a 1920x1080 monitor contains its bounds
        /// and gives true, while a maximized window 1040 pixels high above a taskbar gives false.
        /// </summary>
        internal static bool CheckFullScreen()
        {
            IntPtr desktopHandle = GetDesktopWindow();
            IntPtr shellhandle = GetShellWindow();
            System.Drawing.Rectangle r;
            bool isfullscreen = false;
            RECT screenRc = new RECT();
            System.Drawing.Rectangle screenbounds;
            IntPtr currentwind = GetForegroundWindow();
            // A zero handle, meaning no foreground window, skips all checks and returns false.
            if (!currentwind.Equals(IntPtr.Zero))
            {
                int procid;
                GetWindowThreadProcessId(currentwind, out procid);
                Process p = Process.GetProcessById(procid);
                if (!currentwind.Equals(desktopHandle) && !currentwind.Equals(shellhandle) && p.ProcessName != "explorer")
                {
                    GetWindowRect(currentwind, out screenRc);
                    // Converts the RECT edges into the position-and-size form that Rectangle
                    // expects.
                    r = new System.Drawing.Rectangle(screenRc.Left, screenRc.Top, screenRc.Right - screenRc.Left, screenRc.Bottom - screenRc.Top);
                    // Bounds are those of the monitor holding the window, so the check works on
                    // multi-monitor setups.
                    screenbounds = System.Windows.Forms.Screen.FromHandle(currentwind).Bounds;
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage(String.Format("the current screenbounds: height: {0}, width: {1} \n", screenbounds.Height, screenbounds.Width), LogUtil.IndentType.None);
                    }
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage(String.Format("the current foreground app's bounds: height: {0}, width: {1} \n", r.Height, r.Width), LogUtil.IndentType.None);
                    }
                    // True only if the window rectangle entirely encloses the monitor rectangle;
                    // equal rectangles also count.
                    if (r.Contains(screenbounds))
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("current app is in full screen mode", LogUtil.IndentType.None);
                        }
                        isfullscreen = true;
                    }
                }
            }
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("CheckFullScreen return= " + isfullscreen.ToString(), LogUtil.IndentType.None);
            }
            return isfullscreen;
        }
    }
}
