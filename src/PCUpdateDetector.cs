/*
 * Wraps a ScanManager to find PC updates and turn each scan result into a saved Update record.
 * RunAll starts an asynchronous full scan and sets _isRunning. When ScanManager raises
 * RunCompleted, sm_RunCompleted maps the results, sizes and saves them under this PC's serial
 * number, clears the flag and raises Completed, while scan progress is relayed through
 * ProgessChanged. Wait polls the flag, Stop cancels the scan and clears it, and RunSingle is a
 * separate synchronous check for one GUID that needs no Wait.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows;

namespace MitaLia
{
    using HP.SUDFClient;
    using HP.SUDFClient.Model;
    using HP.SUDFClient.ScanParams;
    using HP.SUDFClient.ScanResult;
    using System.Runtime.InteropServices;

    class PCUpdateDetector : Detector
    {
        public event EventHandler<ScanProgressEventArgs> ProgessChanged;

        public event EventHandler<ScanResultEventArgs> Completed;

        private ScanManager _scanManager;
        private bool _isRunning;

        public PCUpdateDetector()
        {
            _scanManager = new ScanManager();
            _scanManager.RunCompleted += new EventHandler<ScanCompletedEventArgs>(sm_RunCompleted);
            _scanManager.ScanAllProgressChanged += Sm_ScanAllProgressChanged;
        }

        /// <summary>
        /// UserState, when present, must be a bool and becomes the step status; without it the
        /// status is true.
        /// </summary>
        private void Sm_ScanAllProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            bool status = true;

            if (e.UserState != null) {
                status = (bool)e.UserState;
            }

            this.ProgessChanged?.Invoke(this, new ScanProgressEventArgs(e.ScanEventDetails, status));
        }

        private void sm_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            List<Update> actions = new List<Update>();
            // Failure covers both a scan error and a failed save; a cancelled or failed scan maps
            // nothing and saves nothing, so Completed then gets an empty list.
            bool isFailed = e.Error != null;
            string serialNumber = DeviceUtil.GetCurrentPCSerialNumber();

            if (!e.Cancelled && (e.Error == null)) {
                foreach (IScanResult result in e.ScanResult) {
                    Update item = new Update();
                    // Assumes every result is a SUDFUpdateResult; any other type leaves updateResult
                    // null and throws on the next property read.
                    SUDFUpdateResult updateResult = result as SUDFUpdateResult;
                    item.SerialNumber = serialNumber;
                    item.Guid = result.GUID;
                    item.Symptom = updateResult.Title;
                    item.AdditionalInfo = updateResult.Description;
                    item.ActionType = ActionTypeEnum.Update;
                    item.IsApplicable = true;
                    item.IsRebootRequired = false;
                    item.Result = IssueResult.NewDetected;
                    item.SPExitCode = "";
                    item.SilentInstallString = updateResult.SilentInstall;
                    item.SPName = updateResult.Code;
                    item.SPSize = "";
                    item.SPType = updateResult.Type;
                    // BIOS packages are flagged by SP type regardless of case, and ExceptionSP
                    // marks results whose AutoInstall is 0.
                    item.IsBiosException = item.SPType.Equals ("bios", StringComparison.InvariantCultureIgnoreCase);
                    item.SPVersion = updateResult.Version;
                    item.CategoryRaw = updateResult.Category;
                    item.CanBeDetected = true;
                    item.ExceptionSP = updateResult.AutoInstall == 0;
                    item.Mode = "";
                    item.Auto = "";
                    item.DetectedDate = DateTime.UtcNow;
                    item.StatusChangeDate = DateTime.UtcNow;
                    item.ActionSource = ActionSourceEnum.SUDF;

                    // Severity 1 to 3 maps to Critical, Recommended and Optional; any other value
                    // leaves ActionImportance at its default.
                    switch (updateResult.Severity) {
                    case 1:
                        item.ActionImportance = ActionImportanceEnum.Critical;
                        break;

                    case 2:
                        item.ActionImportance = ActionImportanceEnum.Recommended;
                        break;

                    case 3:
                        item.ActionImportance = ActionImportanceEnum.Optional;
                        break;
                    }

                    // Manual scans put the location in UrlResultUI and all others in UrlResult;
                    // the executable name is the text after the last slash, e.g. a location ending
                    // in /sp123.exe gives sp123.exe, and one with no slash is used whole.
                    if (SharedCommon.ScanMode == ScanType.Manual) {
                        item.UrlResultUI = updateResult.Location;
                        item.ExecutableName =
                            item.UrlResultUI.Substring(item.UrlResultUI.LastIndexOf("/") + 1);
                    } else {
                        item.UrlResult = updateResult.Location;
                        item.ExecutableName = item.UrlResult.Substring(item.UrlResult.LastIndexOf("/") + 1);
                    }

                    SetReturnCodes(item, updateResult.ReturnCodes);
                    actions.Add(item);
                }

                // SaveToFile is called with flag true here, unlike the false used when DetectUtil
                // saves a validated result.
                WebUtil.SaveActionsSizeWithResultUseCDN (actions);
                if (!FileUtil.SaveToFile(actions, true, serialNumber)) {
                    isFailed = true;
                }
            }

            // The flag is cleared before Completed is raised, so a handler that calls Wait returns
            // at once.
            _isRunning = false;
            Completed?.Invoke(this, new ScanResultEventArgs(actions, isFailed, e.Cancelled));
        }

        public void RunAll()
        {
            SUDFParams param = new SUDFParams();
            // Client falls back to "HPSA9" when SharedCommon.Client is null or empty; Auto is
            // always sent as "0".
            param.Client = string.IsNullOrEmpty(SharedCommon.Client) ? "HPSA9": SharedCommon.Client;
            param.Country = SharedCommon.Country;
            param.Language = SharedCommon.Locale;
            param.SysId = SharedCommon.SysID;
            param.Auto = "0";
            param.Optin = SharedCommon.OptinString;
            param.SessionID = SharedCommon.SessionID;

            // The flag is set before the async call, so a completion that fires first still
            // clears it for Wait.
            _isRunning = true;
            _scanManager.ScanSUDFUpdateAsync(param);
        }

        /// <summary>
        /// Runs synchronously on the calling thread, does not touch _isRunning and raises no
        /// Completed; true means the scan still returns the given GUID.
        /// </summary>
        public bool RunSingle(string guid)
        {
            CustomScanParams param = new CustomScanParams();
            param.GUIDList = new List<string> { guid };
            var result = _scanManager.ScanSUDFCustom(param);
            return result.Find(o => o.GUID == guid) != null;
        }

        /// <summary>
        /// Cancels the scan and clears the flag at once, so Wait returns without waiting for
        /// RunCompleted.
        /// </summary>
        public void Stop()
        {
            _scanManager.Cancel();
            _isRunning = false;
        }

        /// <summary>
        /// Each entry has the form code:outcome:reboot, compared without case, e.g. "3010:S:R"
        /// appends "3010;" to RebootSuccessReturnCode. Entries without exactly three parts and
        /// other pairs such as F with R are ignored, and a null list leaves every field unchanged.
        /// </summary>
        private void SetReturnCodes(Update action, List<string> codeList)
        {
            if (codeList != null) {
                foreach (string returnCode in codeList) {
                    string[] parts = returnCode.Split(new char[] { ':' });
                    if (parts.Length == 3) {
                        string code = parts[0];
                        string outcome = parts[1];
                        string reboot = parts[2];
                        if ((string.Compare(outcome, "S", true) == 0) && (string.Compare(reboot, "R", true) == 0)) {
                            action.RebootSuccessReturnCode = action.RebootSuccessReturnCode + code + ";";
                        }

                        if ((string.Compare(outcome, "S", true) == 0) && (string.Compare(reboot, "N", true) == 0)) {
                            action.NoRebootSuccessReturnCode = action.NoRebootSuccessReturnCode + code + ";";
                        }

                        if ((string.Compare(outcome, "C", true) == 0) && (string.Compare(reboot, "N", true) == 0)) {
                            action.NoRebootCancelReturnCode = action.NoRebootCancelReturnCode + code + ";";
                        }

                        if ((string.Compare(outcome, "F", true) == 0) && (string.Compare(reboot, "N", true) == 0)) {
                            action.NoRebootFailureReturnCode = action.NoRebootFailureReturnCode + code + ";";
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Blocks the calling thread, checking every 500 ms until RunCompleted or Stop clears the
        /// flag.
        /// </summary>
        public void Wait()
        {
            while (_isRunning) {
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
