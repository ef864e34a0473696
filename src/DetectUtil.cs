/*
 * Runs printer driver detection for every known device and, after a reboot, rechecks updates left
 * pending, recording for each whether it still shows up. ValidateCompletedUpdates loads the
 * pending list and acts only when IsSystemRestarted finds the recorded change date at or before
 * the last boot. It then splits the list by action type: PC updates are rescanned one GUID at a
 * time, and printer drivers once per distinct serial number. SaveResult turns each recheck into a
 * result, fail counts and an install history entry, then saves them. GetLastSystemShutdown and
 * GetLastBootTime supply the times that SaveResult and IsSystemRestarted compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace MitaLia
{
    using System.Management;
    using Microsoft.Win32;
    using System.Diagnostics;

    class DetectUtil
    {
        /// <summary>
        /// Gets every device serial number and hands the list to one detector, which detects, sizes
        /// and saves driver updates for each serial in turn.
        /// </summary>
        public void DetectAllPrintersUpdates()
        {
            PrinterUpdateDetector printerScan = new PrinterUpdateDetector();
            List<string> snList = DeviceUtil.GetSerialNumberList();
            printerScan.RunBySerialNumberList(snList);
        }

        /// <summary>
        /// Returns true only when there are pending updates for SharedCommon.SerialNumberToScan and
        /// a restart has happened since they were recorded; with an empty list IsSystemRestarted is
        /// not called. PC updates are validated before printer ones, and each half catches its own
        /// exceptions, so a failure in one still lets the other run.
        /// </summary>
        public bool ValidateCompletedUpdates()
        {
            List<Update> issues = FileUtil.LoadPendingUpdates(SharedCommon.SerialNumberToScan);

            if ((issues.Count > 0) && IsSystemRestarted())
            {
                ValidatePCUpdates(issues);
                ValidatePrinterUpdates(issues);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ValidatePCUpdates(List<Update> list)
        {
            try
            {
                // A detector is made per issue; RunSingle is a synchronous scan for that one GUID,
                // and a true result means the update is still found after the restart.
                List<Update> pcUpdateToCheck = list.FindAll(o => o.ActionType == ActionTypeEnum.Update);

                if (pcUpdateToCheck.Count > 0)
                {
                    foreach (Update issue in pcUpdateToCheck)
                    {
                        PCUpdateDetector pcScan = new PCUpdateDetector();
                        bool isDetected = pcScan.RunSingle(issue.Guid);

                        // IsPending is cleared on the issue itself before SaveResult works from
                        // it, and the issue then goes to ReportUtil twice, once with each flag
                        // value.
                        issue.IsPending = false;
                        SaveResult(issue, isDetected);
                        ReportUtil.SendUpdateIISLog(issue, true);
                        ReportUtil.SendUpdateIISLog(issue, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so later issues in the list are not validated on
                // this pass; the message is written only in debug mode.
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in ValidatePCUpdates" + ex.Message);
                }
            }
        }

        private void ValidatePrinterUpdates(List<Update> list)
        {
            try
            {
                List<Update> printerCompletedList = list.FindAll(o => o.ActionType == ActionTypeEnum.PrinterDriver);

                if (printerCompletedList.Count > 0)
                {
                    // Detection runs once per distinct serial number, e.g. three pending drivers
                    // on two printers cost two scans; RunBySerialNumber also saves the fresh
                    // detection for that serial.
                    IEnumerable<string> snList = printerCompletedList.Select(o => o.SerialNumber).Distinct();
                    List<Update> printerUpdatesList = new List<Update>();
                    foreach (string serialNumber in snList)
                    {
                        PrinterUpdateDetector printerScan = new PrinterUpdateDetector();
                        List<Update> issues = printerScan.RunBySerialNumber(serialNumber);
                        printerUpdatesList.AddRange(issues);
                    }

                    foreach (Update issue in printerCompletedList)
                    {
                        // An issue counts as still detected when the fresh scan has an entry with
                        // the same serial number and SoftwareID.
                        bool isDetected = printerUpdatesList.Find(o => o.SerialNumber == issue.SerialNumber && o.SoftwareID == issue.SoftwareID) != null;
                        issue.IsPending = false;
                        // Saves the original issue, with IsPending cleared, before SaveResult saves
                        // the copy with the new result over it.
                        FileUtil.SaveToFile(new List<Update> { issue }, false, issue.SerialNumber);
                        SaveResult(issue, isDetected);
                        ReportUtil.SendUpdateIISLog(issue, true);

                        ReportUtil.SendUpdateIISLog(issue, false);

                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in ValidatePrinterUpdates" + ex.Message);
                }
            }
        }

        /// <summary>
        /// isDetected true means the update still shows up after the restart, so it is recorded as
        /// a failure; false is recorded as SuccessNoReboot.
        /// </summary>
        private void SaveResult(Update updateToSave, bool isDetected)
        {
            Update copy = updateToSave.ShallowCopy();
            if (isDetected)
            {
                // Mode "0" bumps SilentFailCount and Mode "1" bumps LoudFailCount, then
                // LoudFailCount is bumped once more for every mode, e.g. Mode "1" with
                // LoudFailCount 1 ends at 3.
                if (copy.Mode == "0")
                {
                    copy.SilentFailCount++;
                }

                if (copy.Mode == "1")
                {
                    copy.LoudFailCount++;
                }

                copy.LoudFailCount++;
                copy.Result = IssueResult.FailInvalidDetailFile;
            }
            else
            {
                copy.Result = IssueResult.SuccessNoReboot;
            }

            // InstallTime is filled only while it is 0: the seconds from the last status change to
            // the last shutdown, rounded up, e.g. a change at 10:00:00 UTC and a shutdown at
            // 10:05:30.2 UTC give 331.
            if (copy.InstallTime == 0)
            {
                try
                {
                    DateTime lastShutdown = GetLastSystemShutdown();
                    // The cast throws when StatusChangeDate is null, and the catch leaves
                    // InstallTime at 0. The local shutdown time is turned to UTC, as
                    // StatusChangeDate is set from UtcNow.
                    copy.InstallTime = (int)Math.Ceiling((lastShutdown.ToUniversalTime() - (DateTime)copy.StatusChangeDate).TotalSeconds);
                }
                catch { }
            }

            // The status date is restamped only after InstallTime has used the old value; the
            // history entry records the result as set above, before the fail count may turn it
            // back into NewDetected.
            copy.StatusChangeDate = DateTime.UtcNow;
            copy.InstallHistory.Add(new InstallHistory { InstallDate = (DateTime)copy.StatusChangeDate, Result = copy.Result });

            // A success clears all four counters and CanBeDetected; a failure with LoudFailCount
            // at 3 or below is set back to NewDetected, and only from 4 upward does
            // FailInvalidDetailFile stay in the saved copy.
            if (copy.Result == IssueResult.SuccessReboot || copy.Result == IssueResult.SuccessNoReboot)
            {
                copy.CanBeDetected = false;
                copy.TimeoutCount = 0;
                copy.CancelCount = 0;
                copy.LoudFailCount = 0;
                copy.SilentFailCount = 0;
            }
            else
            {
                if (copy.LoudFailCount <= 3)
                {
                    copy.Result = IssueResult.NewDetected;
                }
            }

            // Saved with flag false, the same flag ValidatePrinterUpdates uses for its first save
            // of the issue.
            FileUtil.SaveToFile(new List<Update> { copy }, false, copy.SerialNumber);
        }

        /// <summary>
        /// Reads the ShutdownTime value under HKLM and returns it in local time, or
        /// DateTime.MinValue when the value is absent or is not an 8-byte array.
        /// </summary>
        private static DateTime GetLastSystemShutdown()
        {
            const string SubKey = @"System\CurrentControlSet\Control\Windows";
            const string ValueName = @"ShutdownTime";

            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKey);
            object value = key.GetValue(ValueName);
            key.Close();
            DateTime dateTime = DateTime.MinValue;

            // ShutdownTime is a FILETIME represented as an 8-byte byte array.
            if (value is byte[] && ((byte[])value).Length == 8)
            {
                byte[] fileTime = (byte[])value;

                // We can mimic a Win32 FILETIME with a struct with two 4-byte ints.
                System.Runtime.InteropServices.ComTypes.FILETIME fileTimeStruct;
                fileTimeStruct = new System.Runtime.InteropServices.ComTypes.FILETIME();
                // Bytes are little-endian: bytes 0 to 3 form the low word and 4 to 7 the high
                // word, e.g. bytes 01 02 00 00 give 0x0201.
                Int32 lsb = fileTime[0] + 0x100 * (fileTime[1] + 0x100 * (fileTime[2] + 0x100 * fileTime[3]));
                Int32 msb = fileTime[4] + 0x100 * (fileTime[5] + 0x100 * (fileTime[6] + 0x100 * fileTime[7]));
                fileTimeStruct.dwLowDateTime = lsb;
                fileTimeStruct.dwHighDateTime = msb;

                // The low word is cast to uint so a value with its top bit set is not
                // sign-extended into the high word before the two are added.
                DateTime dt = DateTime.FromFileTimeUtc(((long)fileTimeStruct.dwHighDateTime << 32) + (uint)fileTimeStruct.dwLowDateTime);
                dateTime = TimeZoneInfo.ConvertTime(dt, TimeZoneInfo.Utc, TimeZoneInfo.Local);
            }

            return dateTime;
        }

        /// <summary>
        /// Prefers the System Up Time counter, discarding its first read and subtracting the second
        /// from now; if the counter throws, it falls back to LastBootUpTime of the primary
        /// operating system from WMI, and returns default(DateTime) when WMI yields no row.
        /// </summary>
        private static DateTime GetLastBootTime()
        {
            try
            {
                PerformanceCounter uptime = new PerformanceCounter("System", "System Up Time");
                uptime.NextValue();
                TimeSpan span = TimeSpan.FromSeconds(uptime.NextValue());
                DateTime sysUpTime = DateTime.Now.Subtract(span);
                uptime.Dispose();
                return sysUpTime;
            }
            catch
            {
                // ignored
            }

            DateTime uptimeResult = default(DateTime);
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"));
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
                uptimeResult = ManagementDateTimeConverter.ToDateTime(managementObject.Properties["LastBootUpTime"].Value.ToString());
                break;
            }
            managementObjectSearcher.Dispose();

            return uptimeResult;
        }

        /// <summary>
        /// A missing change date counts as a restart; otherwise a restart is assumed when the
        /// change date is at or before the last boot, e.g. a change at 09:00 and a boot at 09:30
        /// give true.
        /// </summary>
        internal static bool IsSystemRestarted()
        {
            DateTime lastBootTime = GetLastBootTime();

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Enter IsSystemRestarted");
            }
            DateTime? lastUpdateFileChangeDate = SharedCommon.LastUpdateFileChangeDate;

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("LastUpdateFileChangeDate= " + lastUpdateFileChangeDate);
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("lastBootTime= " + lastBootTime);
            }

            if (!lastUpdateFileChangeDate.HasValue || lastUpdateFileChangeDate <= lastBootTime)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("System restart");
                }
                return true;
            }
            else
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("No system restart");
                }
                return false;
            }
        }
    }
}
