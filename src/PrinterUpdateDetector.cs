/*
 * Finds driver packages for printers by product line, product number and a feature flag, and saves
 * them as Update records per serial number. RunAll runs detection for
 * SharedCommon.SerialNumberToScan on a BackgroundWorker, sending progress steps "[2]" to "[4]" a
 * second apart before detection. RunBySerialNumber and RunBySerialNumberList run the same
 * detection synchronously, and the latter reuses results for devices with the same product key.
 * DetectDrivers queries SoftwareChecker, keeps items that have a checksum and fit the OS bitness,
 * and returns nothing when any kept item is already current. _isFailed, _isCancelled and
 * _isRunning are shared between the worker and the public methods, and Wait polls _isRunning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;

namespace MitaLia
{
    using System.Security;
    using HP.SSF.Controllers.Pit;
    using SolutionsFrameworkService.Models;

    class PrinterUpdateDetector : Detector
    {
        public event EventHandler<ScanProgressEventArgs> ProgessChanged;

        public event EventHandler<ScanResultEventArgs> Completed;

        /// <summary>
        /// Set by DetectDrivers on an exception and cleared only at the start of RunAll; all three
        /// flags are read when Completed is built.
        /// </summary>
        private bool _isFailed = false;
        private bool _isCancelled = false;
        private bool _isRunning = false;
        
        public void RunAll()
        {
            _isRunning = true;
            _isFailed = false;
            _isCancelled = false;
            var worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the device's product keys and sets the "samsung" feature when a SamsungSerial
        /// value exists; the list is sized and saved under the serial number before it is returned.
        /// </summary>
        public List<Update> RunBySerialNumber(string serialNumber)
        {
            string productLine = DeviceUtil.GetDeviceKeyValue("ProductLineCode", serialNumber);
            string productNumber = DeviceUtil.GetDeviceKeyValue("ProductNumber", serialNumber);
            string productFeature = "";

            if (!string.IsNullOrEmpty(DeviceUtil.GetDeviceKeyValue("SamsungSerial", serialNumber))) {
                productFeature = "samsung";
            }

            List<Update> issues = DetectDrivers(serialNumber, productLine, productNumber, productFeature);
            WebUtil.SaveActionsSizeWithResultUseCDN (issues);
            FileUtil.SaveToFile (issues, true, serialNumber);
            return issues;
        }

        /// <summary>
        /// Run update detector
        /// </summary>
        public void RunBySerialNumberList(List<string> snList)
        {
            // Devices whose product line, number and feature concatenate to the same key share one
            // DetectDrivers call, e.g. two printers of one model need one query; the cached list
            // is copied and its entries given the current serial number before saving.
            Dictionary<string, List<Update>> cache = new Dictionary<string, List<Update>>();

            foreach (string serialNumber in snList) {
                List<Update> issues = new List<Update>();
                string productLine = DeviceUtil.GetDeviceKeyValue("ProductLineCode", serialNumber);
                string productNumber = DeviceUtil.GetDeviceKeyValue("ProductNumber", serialNumber);
                string productFeature = "";

                if (!string.IsNullOrEmpty(DeviceUtil.GetDeviceKeyValue("SamsungSerial", serialNumber))) {
                    productFeature = "samsung";
                }

                string cacheKey = productLine + productNumber + productFeature;

                if (cache.ContainsKey(cacheKey)) {
                    issues = cache[cacheKey].ToList();

                    foreach (Update issue in issues) {
                        issue.SerialNumber = serialNumber;
                    }
                } else {
                    issues = DetectDrivers(serialNumber, productLine, productNumber, productFeature);
                    cache.Add(cacheKey, issues);
                }

                WebUtil.SaveActionsSizeWithResultUseCDN (issues);
                FileUtil.SaveToFile (issues, true, serialNumber);
            }
        }

        private List<Update> DetectDrivers(string serialNumber, string productLine, string productNumber, string productFeature)
        {
            List<Update> actionsReturn = new List<Update>();

            try {
                SoftwareChecker checker = new SoftwareChecker("https://diagnostics.example/ediags");
                PitArgs args = new PitArgs();
                args.CC = SharedCommon.Country;
                args.Client = "HPSA9";
                args.LC = SharedCommon.Language;
                args.OS = SharedCommon.WindowNTVersion;
                args.ProductLine = productLine;
                args.ProductFeature = productFeature;

                // Everything from the first '#' on is dropped, e.g. "ABC12#XYZ" becomes "ABC12"; a
                // '#' at position 0, or none at all, leaves the number as is.
                if (!string.IsNullOrEmpty(productNumber)) {
                    int index = productNumber.IndexOf("#");
                    if (index > 0) {
                        productNumber = productNumber.Substring(0, index);
                    }
                }

                args.ProductNumber = productNumber;

                List<SwlsObject> swObjList = checker.GetSoftware(args);

                List<Update> actions = new List<Update>();

                foreach (SwlsObject swObj in swObjList) {
                    // Each item has its own try, so a bad entry, such as one with a null title or
                    // URL, is skipped without losing the rest.
                    try {
                        Update action = new Update();
                        action.DetectedDate = DateTime.UtcNow;
                        action.ActionType = ActionTypeEnum.PrinterDriver;
                        action.SerialNumber = serialNumber;
                        action.Symptom = HttpUtility.HtmlDecode(swObj.Title).Trim();

                        if (!string.IsNullOrEmpty(swObj.Description)) {
                            string desc = HttpUtility.HtmlDecode(swObj.Description?.Trim());
                            // The pattern removes a tab, or a CR, LF or CRLF only when a space
                            // follows it; a line break with no space after it is kept.
                            action.AdditionalInfo = Regex.Replace(desc, "(?:\r\n |\n |\r |\t)", string.Empty);
                        }

                        action.ActionSource = ActionSourceEnum.SSF;
                        action.SPVersion = swObj.Version;
                        action.UrlResult = swObj.FtpURL;
                        action.UrlResultUI = action.UrlResult;
                        action.Status = swObj.Status;
                        action.SoftwareID = swObj.SoftwareId;
                        action.SPType = swObj.Type;
                        action.IsApplicable = true;
                        // The Guid comes from the download URL, so the same URL gives the same
                        // Guid on every scan.
                        action.Guid = ToGuid(action.UrlResult).ToString();
                        action.CanBeDetected = true;
                        action.DetectedDate = DateTime.UtcNow;
                        action.StatusChangeDate = DateTime.UtcNow;
                        action.Mode = "";
                        action.Auto = "";

                        // Items without an upgrade code, URL or title are dropped, as are those
                        // whose checksum comes back empty; cdn is stored only for kept items.
                        if (swObj.UpgradeCode != null && action.UrlResult != null && action.Symptom != null) {
                            string downloadUrl = action.UrlResult;
                            string executableName = downloadUrl.Substring(downloadUrl.LastIndexOf("/") + 1);
                            action.ExecutableName = executableName;
                            string cdn;
                            string cksumString = WebUtil.GetCheckSum("https://support.example/core-services/checksum/%country%/%lang%/%itemid%", action.SoftwareID, out cdn, executableName, true);
                            SecureString cksum = SharedCommon.StringToSecureString(cksumString);
                            if (LogUtil.IsDebug) {
                                LogUtil.LogDebugMessage("Check sum: " + cksumString);
                            }
                            bool isValidMD5 = cksum != null && cksum.Length > 0;
                            if (LogUtil.IsDebug) {
                                LogUtil.LogDebugMessage("MD5 valid: " + isValidMD5.ToString());
                            }
                            // The bitness of the OS, not of this process, so a 32-bit process on a
                            // 64-bit OS is offered the x64 drivers.
                            bool is64 = Environment.Is64BitOperatingSystem;
                            if (LogUtil.IsDebug) {
                                LogUtil.LogDebugMessage("Current OS architecture is 64: " + is64.ToString());
                            }

                            if (isValidMD5) {
                                action.CheckSum = cksum;
                                action.Cdn = cdn;

                                // A URL containing "x86" is kept only on a 32-bit OS and one
                                // containing "x64" only on a 64-bit OS; a URL with neither is
                                // always kept, and one with both is judged as x86.
                                if (action.UrlResult.Contains ("x86")) {
                                    if (!is64) {
                                        actions.Add(action);
                                    }
                                } else if (action.UrlResult.Contains ("x64")) {
                                    if (is64) {
                                        actions.Add(action);
                                    }
                                } else {
                                    actions.Add(action);
                                }
                            }
                        }
                    } catch {
                        //ignore
                    }
                }

                // If any kept item has status "current", ignoring case, the list returned is
                // empty. Otherwise items whose type contains "full" are preferred, e.g. types
                // "Full" and "Basic" with none current return only the Full item, while if no type
                // contains "full" every kept item is returned.
                if (actions.FindAll(o => string.Compare(o.Status, "current", true) == 0).Count == 0) {
                    List<Update> fullData = actions.FindAll(o => o.SPType.ToLower().Contains("full"));
                    if (fullData.Count > 0) {
                        if (LogUtil.IsDebug) {
                            LogUtil.LogDebugMessage("Full driver count: " + fullData.Count);
                        }
                        actionsReturn.AddRange(fullData);
                    } else {
                        if (LogUtil.IsDebug) {
                            LogUtil.LogDebugMessage("Full driver count is 0, other driver count: " + actions.Count);
                        }
                        actionsReturn.AddRange(actions);
                    }
                }
            } catch (Exception) {
                // An error outside the per-item loop, such as from GetSoftware, sets _isFailed and
                // returns an empty list.
                _isFailed = true;
            }

            return actionsReturn;
        }

        /// <summary>
        /// Progress step "[5]" is sent just before Completed. Failure and cancellation come from
        /// instance flags, which RunAll clears.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<Update> issues = e.Result as List<Update>;
            _isRunning = false;
            this.ProgessChanged?.Invoke (this, new ScanProgressEventArgs ("[5]", true));
            this.Completed?.Invoke (this, new ScanResultEventArgs (issues, _isFailed, _isCancelled));
        }

        /// <summary>
        /// Runs on the worker thread, so ProgessChanged handlers are called from it; step "[3]"
        /// carries whether the internet is reachable, and three one-second sleeps come before
        /// detection.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(1000);
            this.ProgessChanged?.Invoke(this, new ScanProgressEventArgs("[2]", true));
            System.Threading.Thread.Sleep(1000);
            this.ProgessChanged?.Invoke (this, new ScanProgressEventArgs ("[3]", WebUtil.IsInternetConnected ()));
            System.Threading.Thread.Sleep(1000);
            this.ProgessChanged?.Invoke(this, new ScanProgressEventArgs("[4]", true));
            e.Result = RunBySerialNumber(SharedCommon.SerialNumberToScan);
        }


        /// <summary>
        /// Only sets flags: the worker keeps running, Wait returns at once, and the later Completed
        /// reports IsCancelled true.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _isCancelled = true;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and keeps the first 16 of its 20 bytes as the Guid; a
        /// null string throws, which the per-item catch in DetectDrivers absorbs.
        /// </summary>
        private Guid ToGuid(string stringToGUID)
        {
            byte[] stringbytes = Encoding.UTF8.GetBytes(stringToGUID);
            byte[] hashedBytes;
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider()) {
                hashedBytes = sha1.ComputeHash(stringbytes);
            }
            Array.Resize(ref hashedBytes, 16);
            return new Guid(hashedBytes);
        }


        /// <summary>
        /// Blocks the calling thread, checking every 500 ms until the worker finishes or Stop
        /// clears the flag.
        /// </summary>
        public void Wait()
        {
            while (_isRunning) {
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
