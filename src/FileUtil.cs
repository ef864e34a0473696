/*
 * Keeps per-device update records in an encrypted JSON file at SharedCommon.UPDATE_FILE_PATH, and
 * writes a condensed, encrypted export of them to SharedCommon.UPDATE_SIMPLE_FILE_PATH. SaveToFile
 * merges a new update list into the record of the device whose serial number matches, through
 * RefreshUpdates. LoadFromFile reads the file back, lifts expired postponements, turns install
 * history into extra entries and filters the rest. GetUpdateList takes LoadFromFile's output,
 * groups it by software ID and builds status history with SetHistory; SaveUpdateResult serializes
 * that list. State is shared through SharedCommon: the cancel flag, session ID, last-check values
 * and install level, some of which LoadFromFile sets as side effects.
 */
using HP.SUDFClient.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;
using System.Web;

namespace MitaLia
{
    internal class FileUtil
    {
        /// <summary>
        /// Held for the whole of SaveToFile, so that one call's read, merge and write cannot
        /// interleave with another call's. Without it, two concurrent saves could each read the
        /// same file and one merged device list would be lost.
        /// </summary>
        private static readonly object _saveLock = new object();

        /// <summary>
        /// Builds the export from GetUpdateList and the shared install settings, then encrypts and
        /// writes it. It makes up to 10 attempts, sleeping 500 ms after each exception. After the
        /// tenth failure it returns without reporting anything.
        /// </summary>
        internal static void SaveUpdateResult()
        {
            // A cancelled app writes nothing, so the previous export file stays as it was.
            if (SharedCommon.IsAppCancelled)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("App is cancelled, won't save UpdatesLight.json", LogUtil.IndentType.None);
                }
                return;
            }
            List<DeviceUpdateInterchange> updateList = GetUpdateList();
            HPSAUpdateData hpsaDataLight = new HPSAUpdateData();
            hpsaDataLight.InstallLevel = SharedCommon.InstallLevel;
            // An explicit AutoInstall value wins. Otherwise a completed install forces AutoInstall
            // to true. InstallLevel was already copied into the payload above, so the "2" assigned
            // here reaches only SharedCommon and not this export.
            if (SharedCommon.AutoInstall.HasValue)
            {
                hpsaDataLight.AutoInstall = SharedCommon.AutoInstall;
            }
            else if (SharedCommon.IsInstallHappened)
            {
                hpsaDataLight.AutoInstall = true;
                SharedCommon.InstallLevel = "2";
            }

            hpsaDataLight.ScanDayofWeekSetting = SharedCommon.ScanDayofWeekSetting;
            hpsaDataLight.ScanTimeSetting = SharedCommon.ScanTimeSetting;
            hpsaDataLight.Updates = updateList;
            // Serialization, encryption, folder creation and the write all sit inside the try, so
            // a failure at any of these steps causes the whole sequence to be retried.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    string encrypted = DataProtectUtil.Encrypt(jss.Serialize(hpsaDataLight));

                    if (!Directory.Exists(SharedCommon.DEVICE_FOLDER_PATH))
                    {
                        Directory.CreateDirectory(SharedCommon.DEVICE_FOLDER_PATH);
                    }
                    File.WriteAllText(SharedCommon.UPDATE_SIMPLE_FILE_PATH, encrypted);
                }
                catch
                {
                    Thread.Sleep(500);
                    continue;
                }
                // Reached only when no exception was thrown, which ends the retry loop after the
                // first successful write.
                break;
            }
        }

        /// <summary>
        /// Changes only the AutoInstall flag of the stored data and writes it back through
        /// DataProtectTool, returning EncryptFile's result. It returns false if decryption,
        /// serialization or the write throws. It does not take _saveLock.
        /// </summary>
        internal static bool SaveAutoInstallToFile(bool autoInstall)
        {
            try
            {
                string updateFilePath = SharedCommon.UPDATE_FILE_PATH;
                DataProtectTool utility = new DataProtectTool();
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                UpdateData obj = new UpdateData();
                // A missing file, or JSON that fails to deserialize, leaves a fresh UpdateData in
                // obj, so the file is rewritten holding only the AutoInstall value.
                if (File.Exists(updateFilePath))
                {
                    string json = utility.DecryptFile(updateFilePath);
                    try
                    {
                        obj = jsSerializer.Deserialize<UpdateData>(json);
                    }
                    catch { }
                }
                obj.AutoInstall = autoInstall;
                string codedDataStr = jsSerializer.Serialize(obj);
                return utility.EncryptFile(codedDataStr, updateFilePath);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when SaveAutoInstallToFile: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            return false;
        }

        /// <summary>
        /// Merges list into the device record for serial sn and re-encrypts the whole file.
        /// fromScan selects scan semantics in RefreshUpdates and also stamps the scan time and
        /// session ID. It returns true on cancel without writing, and false on any exception.
        /// </summary>
        internal static bool SaveToFile(List<Update> list, bool fromScan, string sn)
        {
            lock (_saveLock)
            {
                try
                {
                    if (SharedCommon.IsAppCancelled)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("App is cancelled, won't save Updates.json", LogUtil.IndentType.None);
                        }
                        return true;
                    }
                    string updateFilePath = SharedCommon.UPDATE_FILE_PATH;
                    DataProtectTool utility = new DataProtectTool();
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    UpdateData obj = new UpdateData();
                    if (File.Exists(updateFilePath))
                    {
                        string json = utility.DecryptFile(updateFilePath);
                        try
                        {
                            // A null result from deserializing is replaced with an empty object. A
                            // decode failure is swallowed, so the existing content is replaced by
                            // this device's data alone.
                            obj = jsSerializer.Deserialize<UpdateData>(json) ?? new UpdateData();
                        }
                        catch { }
                    }

                    // A known device has its update list merged in place and its LastScanDate set
                    // to UTC now on every save, not only on scans. An unknown device, or a file
                    // with no device list, gets a new record that uses list as given.
                    if (obj.Devices != null)
                    {
                        Device device = obj.Devices.Find(delegate (Device o)
                        {
                            return o.SerialNumber == sn;
                        });
                        if (device != null)
                        {
                            RefreshUpdates(device.Updates, list, fromScan);
                            device.LastScanDate = DateTime.UtcNow;
                        }
                        else
                        {
                            obj.Devices.Add(new Device { SerialNumber = sn, Updates = list, LastScanDate = DateTime.UtcNow });
                        }
                    }
                    else
                    {
                        obj.Devices = new List<Device>();
                        obj.Devices.Add(new Device { SerialNumber = sn, Updates = list, LastScanDate = DateTime.UtcNow });
                    }
                    // Only scans move the global LastCheck and SesionID. A status-only save leaves
                    // them as they were.
                    if (fromScan)
                    {
                        obj.LastCheck = DateTime.UtcNow;
                        obj.SesionID = SharedCommon.SessionID;
                    }
                    string codedDataStr = jsSerializer.Serialize(obj);
                    return utility.EncryptFile(codedDataStr, updateFilePath);
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Exception when save file: " + ex.Message, LogUtil.IndentType.None);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// With snList null, it collects the updates of every stored device. Otherwise it collects
        /// them for each serial in snList order, so a serial listed twice adds its updates twice.
        /// While reading, it sets SharedCommon.CurrentDeviceLastCheck, LastCheck and SessionID. It
        /// then returns the filtered and expanded list.
        /// </summary>
        internal static List<Update> LoadFromFile(List<string> snList = null)
        {
            List<Update> returnList = new List<Update>();
            try
            {
                List<Update> tempList = new List<Update>();
                string updateFilePath = SharedCommon.UPDATE_FILE_PATH;
                if (File.Exists(updateFilePath))
                {
                    DataProtectTool utility = new DataProtectTool();
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    string json = utility.DecryptFile(updateFilePath);
                    UpdateData obj = jsSerializer.Deserialize<UpdateData>(json);
                    if (obj.Devices != null)
                    {
                        if (snList == null)
                        {
                            foreach (var item in obj.Devices)
                            {
                                if (item.Updates != null)
                                {
                                    tempList.AddRange(item.Updates);
                                }
                            }
                        }
                        else
                        {
                            foreach (var sn in snList)
                            {
                                var device = obj.Devices.Find(delegate (Device o)
                                {
                                    return o.SerialNumber == sn;
                                });
                                if (device != null)
                                {
                                    if (device.Updates != null)
                                        tempList.AddRange(device.Updates);
                                    // Overwritten for each matched serial, so the value left
                                    // behind is the LastScanDate of the last serial in snList that
                                    // has a stored device. A Local kind is converted so that the
                                    // value is always held in UTC.
                                    SharedCommon.CurrentDeviceLastCheck = device.LastScanDate;
                                    if (SharedCommon.CurrentDeviceLastCheck.Kind == DateTimeKind.Local)
                                        SharedCommon.CurrentDeviceLastCheck = SharedCommon.CurrentDeviceLastCheck.ToUniversalTime();
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("currentDevice.LastScanDate=" + device.LastScanDate, LogUtil.IndentType.None);
                                    }
                                }
                            }
                        }
                    }
                    string dateTimeFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
                    // Stored as a short-date string in the current thread culture, after
                    // converting the UTC check time to local time.
                    SharedCommon.LastCheck = obj.LastCheck.ToLocalTime().ToString(dateTimeFormat);
                    SharedCommon.SessionID = obj.SesionID;
                }
                foreach (var update in tempList)
                {
                    // An update with no recorded result shows its postpone state as its result.
                    if (update.Result == IssueResult.Unknown)
                    {
                        update.Result = update.PostponeStatus;
                    }
                    // The postpone period runs from StatusChangeDate, which is compared against
                    // UTC now as if it were UTC. For example, Postpone1Week set at time T is
                    // lifted once UTC now reaches T plus 7 days; the update then becomes
                    // NewDetected and its change date is restamped.
                    if (update.PostponeStatus == IssueResult.Postpone1Day
                        || update.PostponeStatus == IssueResult.Postpone1Month
                        || update.PostponeStatus == IssueResult.Postpone1Week)
                    {
                        DateTime now = DateTime.Now;
                        DateTime utcNow = now.ToUniversalTime();
                        DateTime changeDate = update.StatusChangeDate.Value;
                        switch (update.PostponeStatus)
                        {
                            case IssueResult.Postpone1Day:
                                changeDate = changeDate.AddDays(1);
                                break;
                            case IssueResult.Postpone1Month:
                                changeDate = changeDate.AddMonths(1);
                                break;
                            case IssueResult.Postpone1Week:
                                changeDate = changeDate.AddDays(7);
                                break;
                        }
                        if (changeDate <= utcNow)
                        {
                            update.PostponeStatus = IssueResult.NewDetected;
                            // Result is reset only when it was itself a timed postponement, so a
                            // real install or failure result survives the expiry.
                            if (update.Result == IssueResult.Postpone1Day
                                || update.Result == IssueResult.Postpone1Month
                                || update.Result == IssueResult.Postpone1Week)
                            {
                                update.Result = IssueResult.NewDetected;
                            }
                            update.StatusChangeDate = DateTime.UtcNow;
                        }
                    }
                    
                    // Each install history entry becomes its own shallow copy, carrying that
                    // attempt's result and date. Skipped attempts are marked not applicable. These
                    // copies are returned even when the update itself is filtered out below.
                    foreach (var history in update.InstallHistory)
                    {
                        Update tempUpdate = update.ShallowCopy();
                        tempUpdate.Result = history.Result;
                        tempUpdate.StatusChangeDate = history.InstallDate;
                        if (tempUpdate.Result == IssueResult.Skipped)
                        {
                            tempUpdate.IsApplicable = false;
                        }
                        returnList.Add(tempUpdate);
                    }
                    // PostponeNever entries are always kept. Any other update is kept only while
                    // it has at most 3 loud failures, has not installed successfully and was still
                    // detected. For example, LoudFailCount 4 drops the update but keeps its
                    // history copies.
                    bool hasInstalled = update.Result == IssueResult.SuccessNoReboot || update.Result == IssueResult.SuccessReboot;
                    if(update.Result == IssueResult.PostponeNever)
                    {
                        returnList.Add(update);
                    }
                    else if (update.LoudFailCount <= 3 && !hasInstalled && update.CanBeDetected)
                    {
                        returnList.Add(update);
                    }

                }
            }
            catch { }
            // If anything throws, the entries gathered before the failure are returned and the
            // rest are silently dropped.
            return returnList;
        }

        //get updates which downloaded but not installed
        internal static List<Update> LoadPendingUpdates(string sn)
        {
            // With a non-empty serial, it returns only that device's updates marked IsPending.
            // With a null or empty serial, it gathers the pending updates of all devices. A
            // missing file, unknown serial or any exception yields an empty list.
            try
            {
                string updateFilePath = SharedCommon.UPDATE_FILE_PATH;
                if (File.Exists(updateFilePath))
                {
                    DataProtectTool utility = new DataProtectTool();
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    string json = utility.DecryptFile(updateFilePath);
                    UpdateData obj = jsSerializer.Deserialize<UpdateData>(json);
                    if (obj.Devices != null)
                    {
                        if (!string.IsNullOrEmpty(sn))
                        {
                            var device = obj.Devices.Find(delegate (Device o)
                            {
                                return o.SerialNumber == sn;
                            });
                            if (device != null)
                            {
                                var updates = device.Updates;
                                if (updates != null)
                                {
                                    var pendingUpdates = updates.FindAll(delegate (Update o)
                                    {
                                        return o.IsPending;
                                    });
                                    if (pendingUpdates != null)
                                    {
                                        return pendingUpdates;
                                    }
                                }
                            }
                        }
                        else
                        {
                            var returnValues = new List<Update>();
                            foreach (var item in obj.Devices)
                            {
                                var updates = item.Updates;
                                if (updates != null)
                                {
                                    var pendingUpdates = updates.FindAll(delegate (Update o)
                                    {
                                        return o.IsPending;
                                    });
                                    if (pendingUpdates != null)
                                    {
                                        returnValues.AddRange(pendingUpdates);
                                    }
                                }
                            }
                            return returnValues;
                        }
                    }
                }
            }
            catch { }
            return new List<Update>();
        }

        /// <summary>
        /// Changes oldList in place. On a scan, every stored entry is first marked undetected, and
        /// only entries that reappear in newList are marked detected again. Entries missing from
        /// the scan therefore stay undetected and are dropped by LoadFromFile. New entries that
        /// match nothing by Guid and SerialNumber are appended unchanged.
        /// </summary>
        private static void RefreshUpdates(List<Update> oldList, List<Update> newList, bool fromScan)
        {
            if (fromScan)
            {
                foreach (var item in oldList)
                {
                    item.CanBeDetected = false;
                }
            }

            foreach (var newUpdate in newList)
            {
                //find update from Updates.json, guid and SerialNumber must be the not be null
                Update oldUpdate = oldList.Find(delegate (Update o)
                {
                    return o.Guid == newUpdate.Guid && o.SerialNumber == newUpdate.SerialNumber;
                });
                if (oldUpdate == null)
                {
                    oldList.Add(newUpdate);
                }
                else
                {
                    oldUpdate.CanBeDetected = true;
                    // On a scan, the new install history is appended, and any state other than a
                    // user postponement is reset to NewDetected with the new change date. Result
                    // is not changed by a scan.
                    if (fromScan)
                    {
                        oldUpdate.InstallHistory.AddRange(newUpdate.InstallHistory);
                        if (oldUpdate.PostponeStatus != IssueResult.Postpone1Day
                            && oldUpdate.PostponeStatus != IssueResult.Postpone1Month
                            && oldUpdate.PostponeStatus != IssueResult.Postpone1Week
                            && oldUpdate.PostponeStatus != IssueResult.PostponeNever)
                        {
                            oldUpdate.PostponeStatus = IssueResult.NewDetected;
                            oldUpdate.StatusChangeDate = newUpdate.StatusChangeDate;
                        }
                    }
                    else
                    {
                        // A non-scan save carries the user's action, so history, result, postpone
                        // state and change date are replaced outright.
                        oldUpdate.InstallHistory = newUpdate.InstallHistory;
                        oldUpdate.Result = newUpdate.Result;
                        oldUpdate.PostponeStatus = newUpdate.PostponeStatus;
                        oldUpdate.StatusChangeDate = newUpdate.StatusChangeDate;
                    }

                    // Copies every readable property with a matching name from the new entry onto
                    // the stored one by reflection. The four status fields are skipped because
                    // they were handled above. On scans, failure counters, pending flag and
                    // timings are also kept, since a scan's fresh values for these would reset the
                    // accumulated state.
                    PropertyInfo[] newPInfoArray = newUpdate.GetType().GetProperties();
                    foreach (PropertyInfo newPInfo in newPInfoArray)
                    {
                        if (newPInfo.CanRead)
                        {
                            object newValue = newPInfo.GetValue(newUpdate);
                            PropertyInfo[] oldPInfoArray = oldUpdate.GetType().GetProperties();
                            foreach (PropertyInfo oldPInfo in oldPInfoArray)
                            {
                                if (oldPInfo.Name == newPInfo.Name)
                                {
                                    List<string> notToUpdateProperties = new List<string>()
                                    {
                                        "InstallHistory","Result","PostponeStatus","StatusChangeDate"
                                    };
                                    if (fromScan)
                                    {
                                        notToUpdateProperties.AddRange(new List<string>()
                                        {
                                            "LoudFailCount","CancelCount","SilentFailCount","TimeoutCount","IsPending","DownloadTime","InstallTime"
                                        });
                                    }
                                    if (!notToUpdateProperties.Exists(delegate (string o)
                                    {
                                        return o == oldPInfo.Name;
                                    }))
                                    {
                                        oldPInfo.SetValue(oldUpdate, newValue);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads updates for all known serials plus the current PC. It keeps those with a result, a
        /// postpone state, or a non-zero size while not pending. Entries are grouped by software
        /// ID: SoftwareID for SSF sources, SPName otherwise. Each kept entry adds or updates one
        /// history item through SetHistory.
        /// </summary>
        private static List<DeviceUpdateInterchange> GetUpdateList()
        {
            List<DeviceUpdateInterchange> returnList = new List<DeviceUpdateInterchange>();
            string currentSN = DeviceUtil.GetCurrentPCSerialNumber();
            List<string> snList = DeviceUtil.GetSerialNumberList();
            // If the current serial is already in the list, LoadFromFile returns its updates
            // twice. The grouping below folds the duplicates into the same record.
            snList.Add(currentSN);
            List<Update> sourceList = FileUtil.LoadFromFile(snList);

            foreach (Update item in sourceList)
            {
                if (item.Result != IssueResult.Unknown
                    || item.PostponeStatus != IssueResult.Unknown
                    || (item.SPSize != "0" && !string.IsNullOrEmpty(item.SPSize) && !item.IsPending))
                {
                    string curId = item.ActionSource == ActionSourceEnum.SSF ? item.SoftwareID : item.SPName;
                    var tempUpdate = returnList.Find(delegate (DeviceUpdateInterchange o)
                    {
                        // For the current PC, any record with the same software ID matches,
                        // whatever its AssociatedDevice. Other devices match only their own
                        // records.
                        return item.SerialNumber == currentSN ? o.SoftwareId == curId : (o.AssociatedDevice == item.SerialNumber && o.SoftwareId == curId);
                    });

                    if (tempUpdate == null)
                    {
                        var update = new DeviceUpdateInterchange();
                        update.Title = item.Symptom;

                        // Replaced by SetHistory straight after, which uses the entry's detected
                        // or change date instead.
                        update.DateSaved = System.DateTime.Now.ToString("yyyy-MM-dd",
                            System.Globalization.DateTimeFormatInfo.InvariantInfo);

                        update.Description = item.AdditionalInfo;
                        update.HelpUrl = "";
                        update.Severity = (int)item.ActionImportance;
                        if (!string.IsNullOrEmpty(item.SPSize))
                        {
                            // SPSize is taken as a byte count, which is why SizeUnit is "B".
                            update.Size = double.Parse(item.SPSize);
                        }
                        update.SizeUnit = "B";
                        update.SoftwareId = item.ActionSource == ActionSourceEnum.SSF ? item.SoftwareID : item.SPName;
                        update.Version = item.SPVersion;
                        update.Source = (int)item.ActionSource;
                        update.Type = 2;// COMPONENT_UPDATABLE = 2
                        // Only updates belonging to another device get an AssociatedDevice. The
                        // current PC's records leave it unassigned.
                        if (item.SerialNumber != DeviceUtil.GetCurrentPCSerialNumber())
                        {
                            update.AssociatedDevice = item.SerialNumber;
                        }
                        update.IsDeleted = false;
                        SetHistory(update, item);

                        returnList.Add(update);
                    }
                    else
                    {
                        SetHistory(tempUpdate, item);
                    }

                }
            }
            return returnList;
        }

        private static void SetHistory(DeviceUpdateInterchange update, Update action)
        {
            // The date is the detection date, unless a change date exists and the result is known.
            // For example, Unknown with a change date still uses DetectedDate.
            DateTime changeDateTime = action.DetectedDate.Value;
            if (action.StatusChangeDate != null && action.Result != IssueResult.Unknown)
            {
                changeDateTime = action.StatusChangeDate.Value;
            }
            update.DateSaved = changeDateTime.ToString("s");

            int result = (int)action.Result;
            int status = (int)Status.Detected;
            // Failures of any kind are reported as UserCancelled with Detected status. Skipped
            // becomes Ignored with UserCancelled, Unknown gets the default Status, and any other
            // result keeps its own value with Detected status.
            switch (action.Result)
            {
                case IssueResult.Unknown:
                    status = (int)default(Status);
                    break;
                case IssueResult.FailDetect:
                case IssueResult.FailDownload:
                case IssueResult.FailInvalidDetailFile:
                case IssueResult.FailTimeout:
                case IssueResult.FailInstall:
                case IssueResult.FailUnknownReturnCode:
                case IssueResult.FailInvalidSilentCommand:
                    status = (int)Status.Detected;
                    result = (int)IssueResult.UserCancelled;
                    break;
                case IssueResult.Skipped:
                    status = (int)Status.Ignored;
                    result = (int)IssueResult.UserCancelled;
                    break;
                default:
                    status = (int)Status.Detected;
                    break;
            }
            // A timed postponement overrides the status with Postponed and moves the date to the
            // postponement's end. For example, Postpone1Month changed at time T records T plus one
            // month. PostponeNever is recorded as Skipped with the date unshifted.
            switch (action.PostponeStatus)
            {
                case IssueResult.Postpone1Week:
                    changeDateTime = changeDateTime.AddDays(7);
                    status = (int)Status.Postponed;
                    break;
                case IssueResult.Postpone1Month:
                    changeDateTime = changeDateTime.AddMonths(1);
                    status = (int)Status.Postponed;
                    break;
                case IssueResult.Postpone1Day:
                    changeDateTime = changeDateTime.AddDays(1);
                    status = (int)Status.Postponed;
                    break;
                case IssueResult.PostponeNever:
                    status = (int)Status.Skipped;
                    break;
            }

            int exitCode;
            int? spExitCode = null;
            // A non-numeric or missing exit code leaves Result2 null.
            if (int.TryParse(action.SPExitCode,out exitCode))
            {
                spExitCode = exitCode;
            }

            var newHistory = new DeviceUpdateStatusHistoryInterchange
            {
                ChangeDate = changeDateTime.ToString("s"),
                Result = result,
                Status = status,
                Result2 = spExitCode,
            };

            if (update.StatusHistory == null)
            {
                update.StatusHistory = new List<DeviceUpdateStatusHistoryInterchange>
                {
                    newHistory
                };
            }
            else
            {
                var list = update.StatusHistory;
                // An existing entry with the same Result and Status is refreshed rather than
                // duplicated, so repeated states keep only their latest date and exit code.
                var history = list.FirstOrDefault(o =>
                    o.Result == newHistory.Result && o.Status == newHistory.Status);
                if (history != null)
                {
                    history.ChangeDate = newHistory.ChangeDate;
                    history.Result = newHistory.Result;
                    history.Result2 = newHistory.Result2;
                }
                else
                {
                    list.Add(newHistory);
                }

                // The "s" format (yyyy-MM-ddTHH:mm:ss) orders as text in time order, so sorting
                // the strings sorts chronologically.
                update.StatusHistory = list.OrderBy(o => o.ChangeDate).ToList();
            }
        }


    }
}
