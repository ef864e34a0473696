/*
 * Runs an install session for a list of updates. Start keeps the packages not flagged ExceptionSP
 * and builds a progress row for each in the same order. It then starts a BackgroundWorker whose
 * DoWork checks connectivity, disk space and a restore point, and for each package picks silent or
 * loud install, downloads, installs, grades, saves and reports it. Worker-side UI changes go
 * through SharedCommon.UpdateUI, mostly via UpdateUIStep, and the worker polls the _isCancelled
 * flag that Stop sets on the UI thread. The completed handler or the Stop handler then shows the
 * result page, followed by ShowReboot or InstallFinished.
 */
namespace MitaLia
{
    using MitaLia.Localization;
    using System.Windows.Media.Animation;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;
    using System.Security.Cryptography;
    using System.Threading;
    using HP.SupportFramework.UI.Controls;
    using System.Windows.Documents;
    using System.ComponentModel;
    using System.Management;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;


    /// <summary>
    /// 安装进程页。
    /// </summary>
    public partial class InstallUpdates : UserControl
    {
        #region events
        /// <summary>
        /// 安装结束事件。
        /// </summary>
        public event EventHandler InstallFinished;
        #endregion

        /// <summary>是否停止安装。</summary>
        private bool _isCancelled;

        /// <summary>
        /// 当前正在安装的软件包的index。
        /// </summary>
        private int _currentInstallIndex;

        /// <summary>
        /// 正在下载和安装的软件包的index。
        /// </summary>
        private int _installingIndex;

        /// <summary>
        /// 需非静默安装的软件包Guid列表。
        /// </summary>
        private static List<string> _loudInstallList = new List<string>();

        /// <summary>
        /// 安装的步聚值。
        /// </summary>
        private int _hideStep;

        /// <summary>
        /// 要安装的软件包列表。
        /// </summary>
        private List<Update> _installList;

        /// <summary>
        /// 更新UI进度条控件所用。
        /// </summary>
        private List<object> _downloadList;

        /// <summary>
        /// 文件下载类。
        /// </summary>
        private WebDownloader _downloader;

        /// <summary>
        /// 初始化InstallUpdates实例。
        /// </summary>
        public InstallUpdates()
        {
            InitializeComponent();

            //根据OS是否开启系统还原来隐藏距号。
            _hideStep = SharedCommon.SystemRestoreEnabled ? 0 : 3;
            // _hideStep is 3 when System Restore is off and 0 otherwise. DoWork checks the same
            // value to decide whether to create a restore point or just mark that step done.
            ucInstall.HideStep = _hideStep;

            //标记已经开始安装过。
            SharedCommon.IsInstallHappened = true;
        }

        /// <summary>
        /// 开始安装。
        /// </summary>
        /// <param name="updateList">要安装的软件包列表。</param>
        public void Start(List<Update> updateList)
        {
            tbTitle.Text = Translations.Instance.GetTranslationFromKey("UPD_Installation_in_progress");
            btnNext.Visibility = Visibility.Collapsed;
            // Step 1 is shown as executing; the worker later marks it succeeded or failed through
            // UpdateUIStep(2, ...).
            ucInstall.ExcutingStep = 1;
            _downloadList = new List<object>();
            _installList = new List<Update>();
            foreach (Update update in updateList)
            {
                // Packages with ExceptionSP set go into neither list. Each kept package is reset
                // to NewDetected, which btnStop_Click reads as "not yet started", and is tagged
                // Auto "0" in manual scan mode or "1" otherwise.
                if (update.ExceptionSP == false)
                {
                    update.Result = IssueResult.NewDetected;
                    update.Auto = SharedCommon.ScanMode == ScanType.Manual ? "0" : "1";
                    _installList.Add(update);

                    //DownloadItem用来更新UI的进度条
                    _downloadList.Add(new DownloadItem
                    {
                        Title = update.Symptom,
                        DownloadPercentage = 0,
                    });
                }
            }

            // UI
            ucInstall.UpdateList = _downloadList;

            // DoWork runs off the UI thread and RunWorkerCompleted runs back on the thread that
            // started the worker. DoWork works on _installList, so the filtering above decides
            // what is installed.
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;

            //启动线程做安装
            backgroundWorker.RunWorkerAsync(updateList);
        }

        /// <summary>
        /// 线程完成下载安装后的回调函数。
        /// </summary>
        /// <param name="sender">BackgroundWorker。</param>
        /// <param name="e">事件参数。</param>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork returns or throws. Stop is hidden and Next shown, so no further
            // stop can be requested.
            btnStop.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Visible;
            tbTitle.Text = Translations.Instance.GetTranslationFromKey("UPD_Completed");

            // When Stop was pressed, btnStop_Click has already shown the result page and raised
            // the follow-up, so nothing more happens here.
            if (!e.Cancelled && !_isCancelled)
            {
                // A worker that failed shows the results it got so far.
                List<Update> installlist = e.Error == null ? e.Result as List<Update> : _installList;

                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow.ccOverlay.Content = null;

                var ucResult = new InstallResult();
                // _currentInstallIndex counts the packages the worker finished. For example, if it
                // threw while on the third package (index 2), the value is 2.
                ucResult.SetData(installlist, _currentInstallIndex);
                mainWindow.ccTopOverlay.Content = ucResult;

                //当前至少有一个安装包需重启
                if (installlist.Find(o => o.Result == IssueResult.SuccessReboot) != null)
                {
                    this.ShowReboot();
                }
                else
                {
                    if (this.InstallFinished != null)
                    {
                        this.InstallFinished(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// 线程工作函数。
        /// </summary>
        /// <param name="sender">BackgroundWorker。</param>
        /// <param name="e">事件参数。</param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reset so the result page counts only packages finished in this run. It is advanced
            // after every package, including skipped, failed or stopped ones.
            _currentInstallIndex = 0;
            #region 安装前检测

            //安装包所需的磁盘空间
            double totalSPSize = 0;
            foreach (Update update in _installList)
            {
                double size;
                // An SPSize that is missing or not a number counts as 0 toward the required space.
                // For example, sizes "1000", "" and "abc" total 1000.
                if (!double.TryParse(update.SPSize, out size))
                {
                    size = 0;
                }

                totalSPSize += size;
            }

            //设备在线状态，需联网
            var isInternetConnected = WebUtil.IsInternetConnected();
            // UpdateUIStep(n, ok) shows step n as running and marks step n-1 succeeded or failed,
            // so this records connectivity on step 1. A failing check here only marks a step and
            // never stops the run.
            UpdateUIStep(2, isInternetConnected);

            //磁盘余量是否足够
            var hasMoreDiskSpace = WebUtil.HasMoreDiskSpace(totalSPSize);

            // With System Restore off (_hideStep 3), step 3 is marked succeeded without creating a
            // restore point.
            if (_hideStep == 3)
            {
                //系统还原未开启，跳过还原点
                UpdateUIStep(3, hasMoreDiskSpace);
                UpdateUIStep(4, true);
            }
            else
            {
                UpdateUIStep(3, hasMoreDiskSpace);

                //生成还原点
                bool restorePoint = SharedCommon.CreateRestorePoint("Support Framework Applying updates");
                UpdateUIStep(4, restorePoint);
            }

            #endregion  //
            //遍历需安装包
            var installPackageCount = _installList.Count;
            // For package i, the calls use i*2+5 (download done) and i*2+6 (install done), marking
            // steps i*2+4 and i*2+5. For i = 0 that is 5 and 6; for i = 1 it is 7 and 8.
            if (installPackageCount > 0)
            {
                // Every package passes through this loop even after Stop. The flag skips download,
                // install, save and report, but _currentInstallIndex still advances.
                for (int index = 0; index < installPackageCount; index++)
                {
                    // _installingIndex tells Downloader_OnDownloadProgress which progress row to
                    // move. This relies on _downloadList and _installList sharing indices, which
                    // Start guarantees by adding to both together.
                    _installingIndex = index;
                    //停止按钮可用
                    SharedCommon.UpdateUI(() => btnStop.IsEnabled = true);

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start install softpaq " + _installList[index].Symptom);
                    }

                    //该扫描模式下，之前已被标记为需非静默安装
                    bool isManualCancelTimoutBefore = (SharedCommon.ScanMode == ScanType.Manual && _loudInstallList.Contains(_installList[index].Guid));

                    //Manual 扫描下 BIOS，UI方式进行安装
                    bool isManualBios = (_installList[index].IsBiosException && SharedCommon.ScanMode == ScanType.Manual);

                    //Silent 安装字符串不存在
                    //或之前已被标记为需非静默安装
                    //或Manual扫描下BIOS
                    //或静默安装失败3次以上
                    //或被cancel 3次以上
                    //或非静默安装失败3次以上
                    //或发生Timeout 3次以上
                    //则进行非静默安装，否则进行静默安装
                    bool isLoudInstall = string.IsNullOrEmpty(_installList[index].SilentInstallString)
                                        || isManualCancelTimoutBefore
                                        || isManualBios
                                        || _installList[index].SilentFailCount >= 3
                                        || _installList[index].CancelCount >= 3
                                        || _installList[index].LoudFailCount >= 3
                                        || _installList[index].TimeoutCount >= 3;

                    // _loudInstallList is static, so a package queued by ParseInstallResult or
                    // btnStop_Click earlier in the process is installed loudly in a later
                    // manual-mode run. Each counter forces a loud install at 3 or more; for
                    // example, SilentFailCount 3 does so even when a silent string exists.
                    LogUtil.LogDebugMessage("SilentInstallString:" + (_installList[index].SilentInstallString));
                    LogUtil.LogDebugMessage("isManualCancelTimoutBefore:" + isManualCancelTimoutBefore.ToString());
                    LogUtil.LogDebugMessage("isManualBios:" + isManualBios.ToString());

                    // Mode records the choice on the saved and reported item: "1" for loud, "0"
                    // for silent.
                    _installList[index].Mode = isLoudInstall ? "1" : "0";

                    //用户没有点停止
                    if (!_isCancelled)
                    {
                        //检测软件包是否仍需安装
                        bool isNeededToInstall = CheckSoftpaqNeededToInstall(_installList[index]);
                        if (!isNeededToInstall)
                        {
                            // A package no longer needed gets both of its steps marked failed,
                            // with a 500 ms pause between them. CheckSoftpaqNeededToInstall has
                            // set its Result to Skipped, and it is still saved and reported below.
                            UpdateUIStep(index * 2 + 5, false);
                            Thread.Sleep(500);
                            UpdateUIStep(index * 2 + 6, false);
                        }

                        //下载
                        if (!_isCancelled && isNeededToInstall)
                        {
                            DownloadItem item = _downloadList[index] as DownloadItem;
                            // DownloadSoftpaq returns false both on failure and when Stop
                            // interrupts it. Only the failure case is handled next; after it, the
                            // grading below still runs and marks the install step a second time.
                            bool resultDownload = DownloadSoftpaq(_installList[index], item);
                            if (!resultDownload && !_isCancelled)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Download failed. ");
                                }

                                // Clearing the exit code leaves the item with no installer exit
                                // code, since the installer never ran.
                                _installList[index].SPExitCode = string.Empty;
                                UpdateUIStep(index * 2 + 5, false);
                                Thread.Sleep(100);
                                UpdateUIStep(index * 2 + 6, false);

                            }

                            // When Stop interrupted the download, nothing below runs, so the item
                            // keeps its Result and is neither graded nor saved.
                            if (!_isCancelled)
                            {
                                if (resultDownload)
                                {
                                    UpdateUIStep(index * 2 + 5, resultDownload);
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Download is OK and not cancelled.");
                                    }

                                    if (isLoudInstall)
                                    {
                                        // For a loud install, the item is written to disk with
                                        // IsPending set before the installer starts. IsPending is
                                        // cleared again once the install returns, and
                                        // ParseInstallResult sets it back for a SuccessReboot
                                        // result; the final state reaches disk through
                                        // SaveToLocal.
                                        _installList[index].IsPending = true;

                                        //保存待处理标记
                                        FileUtil.SaveToFile(new List<Update> { _installList[index] }, false, _installList[index].SerialNumber);
                                        FileUtil.SaveUpdateResult();
                                    }

                                    InstallSoftpaq(_installList[index], isLoudInstall);
                                }

                                if (isLoudInstall)
                                {
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Delete flag in actionlog.xml.");
                                    }

                                    _installList[index].IsPending = false;
                                }

                                //安装完毕是否成功
                                bool resultInstall = ParseInstallResult(_installList[index], isLoudInstall);
                                // The install step shows success only when ParseInstallResult
                                // returns true; skipped, failed, timed-out or cancelled packages
                                // show as failed.
                                UpdateUIStep(index * 2 + 6, resultInstall);
                            }
                        }
                    }


                    //保存安装结果并上报
                    if (!_isCancelled)
                    {
                        // Skipped items are saved too, while SaveToLocal ignores items still
                        // NewDetected. SuccessReboot results are saved but not reported here.
                        SaveToLocal(_installList[index]);

                        if (_installList[index].Result != IssueResult.SuccessReboot)
                        {
                            SendReport(_installList[index]);
                        }
                    }

                    //下一个安装包
                    _currentInstallIndex = index + 1;
                }
            }

            // The list is returned even when empty or when Stop was pressed; in the latter case
            // the completed handler ignores it.
            e.Result = _installList;
        }

        /// <summary>
        /// 检测某个需安装的软件包是否仍需安装。
        /// </summary>
        /// <param name="item">安装项。</param>
        /// <returns>true：需安装；false：不需安装。</returns>
        private bool CheckSoftpaqNeededToInstall(Update item)
        {
            // 尚未安装且可检测的，检测是否仍需安装
            if (item.ActionType == ActionTypeEnum.Update
                && item.Result == IssueResult.NewDetected
                && item.PostponeStatus == IssueResult.NewDetected
                && item.CanBeDetected
                && !new PCUpdateDetector().RunSingle(item.Guid)
                && !_isCancelled)
            {
                // Reached only for an Update-type item that is untouched in this run (Result and
                // PostponeStatus both NewDetected), still detectable, and no longer reported by
                // the detector. The detector runs only when the earlier conditions hold. The item
                // is marked Skipped and undetectable so it is not checked again.
                item.CanBeDetected = false;
                item.Result = IssueResult.Skipped;
                return false;
            }

            // Every other item is treated as still needed, including other action types and items
            // the detector still reports. An item is also treated as needed when Stop is pressed
            // during detection, but the caller re-checks the flag before downloading.
            return true;
        }

        /// <summary>
        /// 下载安装package并更新UI进度条。
        /// </summary>
        /// <param name="item">安装项。</param>
        /// <param name="downloadItem">UI更新进度条。</param>
        /// <returns>true:下载完成；false:下载未完成</returns>
        private bool DownloadSoftpaq(Update item, DownloadItem downloadItem)
        {
            // Returns false without touching the item when Stop was already pressed.
            bool result = false;
            if (!_isCancelled)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Start download softpaq.");

                DateTime downloadStart = DateTime.Now;
                result = StartDownload(item);
                // The row is forced to 1 on success or 0 on failure, replacing the last progress
                // event; DownloadItem stores the 0 as 0.0001.
                downloadItem.DownloadPercentage = result ? 1 : 0;

                DateTime downloadEnd = DateTime.Now;
                // Duration is rounded up to whole seconds, so a 2.3 s download records 3.
                item.DownloadTime = (int)Math.Ceiling((downloadEnd - downloadStart).TotalSeconds);

                // A download interrupted by Stop keeps its current Result. Any other failure
                // becomes FailDownload, or FailSignatureCode when _downloader reports
                // SignatureFailed.
                if (!result && !_isCancelled)
                {
                    item.Result = IssueResult.FailDownload;

                    //设置FailSignatureCode
                    if (_downloader != null
                        && _downloader.DownloadStatus == WebDownloader.DownloadStatusType.SignatureFailed)
                    {
                        item.Result = IssueResult.FailSignatureCode;
                    }
                }
            }

            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Download finished. Result is " + result.ToString());
            return result;
        }

        /// <summary>
        /// 下载安装包。
        /// </summary>
        /// <param name="downloadItem">要下载的安装包</param>
        /// <returns>是否下载完成</returns>
        private bool StartDownload(Update downloadItem)
        {
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Start DownloadACUpdates");
            bool result = false;


            //CDN      
            string cdn = "";
            SecureString checkSum = null;
            string sFTPLoc = string.Empty;

            // In manual scan mode a nonempty UrlResultUI is preferred over UrlResult.
            if (SharedCommon.ScanMode == ScanType.Manual && !string.IsNullOrEmpty(downloadItem.UrlResultUI))
            {
                sFTPLoc = downloadItem.UrlResultUI;
            }
            else
            {
                sFTPLoc = downloadItem.UrlResult;
            }

            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("sFTPLoc=" + sFTPLoc);

            // new Uri throws on an empty or malformed location. Nothing in DoWork catches it, so
            // the worker ends and the completed handler shows the results so far.
            Uri ftpUri = new Uri(sFTPLoc);
            string url_base = ftpUri.Scheme + "://" + ftpUri.Host;
            string url_b_base = "http://" + ftpUri.Host;
            // url_base is the scheme plus host. A location whose text does not start with "http"
            // has that prefix replaced by http plus the same host, keeping the path.
            if (!sFTPLoc.StartsWith("http"))
            {
                sFTPLoc = sFTPLoc.Replace(url_base, url_b_base);
                url_base = url_b_base;
            }

            if (downloadItem.ActionType == ActionTypeEnum.PrinterDriver)
            {
                // The printer-driver executable name is the text after the last '/'; for example,
                // a location ending in "/driver.exe" yields "driver.exe".
                string filename = sFTPLoc.Substring(sFTPLoc.LastIndexOf("/") + 1);
                downloadItem.ExecutableName = filename;
            }

            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Start get cdn for printer driver");

            if (downloadItem.ActionType == ActionTypeEnum.PrinterDriver)
            {
                // Printer drivers use the checksum and CDN stored on the item. If the checksum is
                // empty, both are fetched again from the MD5 service, and a nonempty CDN replaces
                // the scheme-and-host part of the location.
                checkSum = downloadItem.CheckSum;
                cdn = downloadItem.Cdn;
                if (checkSum == null || checkSum.Length == 0)
                {
                    checkSum = SharedCommon.StringToSecureString(WebUtil.GetCheckSum(SharedCommon.MD5_URL, downloadItem.SoftwareID, out cdn, downloadItem.ExecutableName, true));
                }

                if (!string.IsNullOrEmpty(cdn))
                {
                    sFTPLoc = sFTPLoc.Replace(url_base, cdn);
                }

            }

            // A location containing SharedCommon.FTP_SERVER has its scheme and host replaced by a
            // fixed download host.
            if (sFTPLoc.Contains(SharedCommon.FTP_SERVER))
            {
                sFTPLoc = sFTPLoc.Replace(url_base, "http://downloads.vendor.example");
            }

            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Start download:download url=" + sFTPLoc);
            // The rewritten location is stored back on the item and used as RemoteFileUrl. The
            // lowercased copy serves only the host check.
            downloadItem.UrlResult = sFTPLoc;
            Uri url = new Uri(sFTPLoc.ToLower());
            // Only hosts ending in one of two fixed domain suffixes pass. That check, plus a
            // nonzero size from the server, gates the download; if either fails, the method
            // returns false without creating a new downloader.
            bool isValidUrl = url.Host.EndsWith(".vendor.example") || url.Host.EndsWith(".vendorcorp.example");

            //检测服务器上文件是否存在
            bool isFilePresent = new WebDownloader().GetFileSizeFromServer(sFTPLoc, null) != 0;
            LogUtil.LogDebugMessage("isFilePresent: " + isFilePresent.ToString());
            LogUtil.LogDebugMessage("isValidUrl: " + isValidUrl.ToString());

            if (isFilePresent && isValidUrl)
            {
                //下载 sp
                LogUtil.LogDebugMessage("CreateDownloadRequest");
                _downloader = new WebDownloader();
                _downloader.RemoteFileUrl = downloadItem.UrlResult;

                ulong fileSize = 0;
                // An unparsable SPSize leaves the size advisory at 0.
                ulong.TryParse(downloadItem.SPSize, out fileSize);
                _downloader.DownloadSizeAdvisory = fileSize;

                // Manual scans use a retry delay of 10 and a no-progress timeout of 10*60; other
                // scans use 120 and 5*24*60*60, so unattended downloads wait far longer.
                _downloader.RetryDelay = (uint)(SharedCommon.ScanMode == ScanType.Manual ? 10 : 120);
                _downloader.NoProgressTimeout = (uint)(SharedCommon.ScanMode == ScanType.Manual ? 10 * 60 : 5 * 24 * 60 * 60);
                _downloader.IsManual = SharedCommon.ScanMode == ScanType.Manual;
                _downloader.FtpTrackingInfo = "&source=HPSA" + (SharedCommon.ScanMode == ScanType.Manual ? "&auto=0" : "&auto=1");
                // Path.GetTempPath ends with a directory separator, so plain concatenation with
                // ExecutableName forms the file path in the temp folder.
                _downloader.LocalfilePath = Path.GetTempPath() + downloadItem.ExecutableName;
                _downloader.OnDownloadProgress += Downloader_OnDownloadProgress;
                if (_downloader.RemoteFileUrl.ToLower().StartsWith("http"))
                {
                    LogUtil.LogDebugMessage("DownloadFileSync");
                    _downloader.DownloadFileSync();
                    LogUtil.LogDebugMessage("Download finished");

                    //Checksum Check
                    if (downloadItem.ActionType == ActionTypeEnum.PrinterDriver && File.Exists(_downloader.LocalfilePath))
                    {
                        using (var md5 = MD5.Create())
                        {
                            using (var stream = File.OpenRead(_downloader.LocalfilePath))
                            {
                                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                                if (!SharedCommon.SecureStringToString(checkSum).Equals(hash, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                                    try
                                    {
                                        File.Delete(_downloader.LocalfilePath);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (LogUtil.IsDebug)
                                            LogUtil.LogDebugMessage("Faile to delete the file:" + ex.Message);
                                    }
                                    if (LogUtil.IsDebug)
                                        LogUtil.LogDebugMessage("Validation failed.");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A location that does not start with http is not downloaded and counts as
                    // failed.
                    _downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                }

                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Download finished: " + _downloader.DownloadStatus.ToString());

                // This relies on enum order: any status declared before Downloaded is a failure,
                // and Downloaded or any later status is a success.
                if (_downloader.DownloadStatus < WebDownloader.DownloadStatusType.Downloaded)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }

                // The field keeps referring to the disposed downloader, and DownloadSoftpaq reads
                // its final DownloadStatus afterwards.
                _downloader.Dispose();
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 安装安装包。
        /// </summary>
        /// <param name="item">要安装的package。</param>
        /// <param name="isLoudInstall">是否是非静默安装。</param>
        private void InstallSoftpaq(Update item, bool isLoudInstall)
        {
            // IsInstalling is set for the whole install and Stop is disabled until the next
            // package re-enables it. Stop can therefore act between packages or during a download,
            // but not while an installer runs.
            SharedCommon.IsInstalling = true;
            SharedCommon.UpdateUI(() => btnStop.IsEnabled = false);

            //Install with UI or silently.
            DateTime installStart = DateTime.Now;
            if (isLoudInstall)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install with UI.");
                }

                LoudInstall ucLoudInstall = null;
                // The loud install view is created and placed in the top overlay on the UI thread.
                // The worker then blocks on StartInstallation until the installer ends or times
                // out and any result prompt is answered.
                SharedCommon.UpdateUI(() =>
                {
                    ucLoudInstall = new LoudInstall();
                    ucLoudInstall.SetData(item);
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    mainWindow.ccTopOverlay.Content = ucLoudInstall;
                });

                ucLoudInstall.StartInstallation(item).Wait();
            }
            else
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Silent install.");
                }

                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Start installation.");
                // A silent install copies only SPExitCode and Result from the returned item.
                Update returnedUpdate = InstallHelper.InstallSoftpaq(item, false);
                item.SPExitCode = returnedUpdate.SPExitCode;
                item.Result = returnedUpdate.Result;
            }
            DateTime installEnd = DateTime.Now;
            // Install time is rounded up to whole seconds and, for loud installs, includes the
            // time spent on the result prompt.
            item.InstallTime = (int)Math.Ceiling((installEnd-installStart).TotalSeconds);
            SharedCommon.IsInstalling = false;
        }

        /// <summary>
        /// 根据安装结果更新失败计数，并判断安装是否成功。
        /// </summary>
        /// <param name="update">安装项。</param>
        /// <param name="isLoudInstall">是否是非静默安装。</param>
        /// <returns>true:安装成功；false：安装失败。</returns>
        private bool ParseInstallResult(Update update, bool isLoudInstall)
        {
            // The returned flag, named reboot, is the install-success value shown on the step
            // display. It is true for SuccessReboot and for a SuccessNoReboot that passes the
            // checks below, and false for every other result or when Stop was pressed.
            bool reboot = false;

            if (!_isCancelled)
            {
                switch (update.Result)
                {
                    case IssueResult.SuccessReboot:
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(SuccessReboot).");

                        reboot = true;
                        update.IsPending = true;
                        update.PendingDate = DateTime.UtcNow;
                        break;

                    case IssueResult.SuccessNoReboot:
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(SuccessNoReboot).");

                        if (update.Result == IssueResult.Postpone1Day || update.Result == IssueResult.Postpone1Month || update.Result == IssueResult.Postpone1Week)
                            update.Result = IssueResult.SuccessNoReboot;

                        // After a silent install the detector runs again. A false result (update
                        // no longer reported) counts as success, and for a BIOS package that
                        // success becomes SuccessReboot.
                        if (!isLoudInstall)
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("Start validation. ");

                            bool detectResult = new PCUpdateDetector().RunSingle(update.Guid);
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("Validation result is " + detectResult);

                            reboot = !detectResult;

                            if (reboot && update.IsBiosException)
                                update.Result = IssueResult.SuccessReboot;
                        }
                        else
                        { 
                            // A loud install that reports SuccessNoReboot is accepted without
                            // re-detection.
                            reboot = true;
                        }

                        if (_isCancelled || reboot)
                        {
                            break;
                        }

                        // A silent install the detector still reports becomes
                        // FailInvalidDetailFile, adds a silent failure and queues the package for
                        // loud install.
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(FailInvalidDetailFile).");
                        update.Result = IssueResult.FailInvalidDetailFile;
                        update.SilentFailCount++;

                        if (_loudInstallList.Contains(update.Guid))
                            break;

                        _loudInstallList.Add(update.Guid);
                        break;

                    case IssueResult.FailTimeout:
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(timeout).");
                        // Timeouts and cancels only raise their own counter and queue the package
                        // for loud install; the counters feed the checks against 3 in DoWork.
                        update.TimeoutCount++;

                        if (_loudInstallList.Contains(update.Guid))
                            break;

                        _loudInstallList.Add(update.Guid);
                        break;

                    case IssueResult.Cancel:
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(cancelled).");
                        update.CancelCount++;

                        if (_loudInstallList.Contains(update.Guid))
                            break;

                        _loudInstallList.Add(update.Guid);
                        break;

                    case IssueResult.FailDownload:
                    case IssueResult.StoppedInstall:
                        // Download failures and stopped installs count against the mode used; only
                        // a silent one also queues the package for loud install.
                        if (isLoudInstall)
                        {
                            update.LoudFailCount++;
                            break;
                        }
                        else
                        {
                            update.SilentFailCount++;

                            if (_loudInstallList.Contains(update.Guid))
                                break;

                            _loudInstallList.Add(update.Guid);
                            break;
                        }

                    default:
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Log installation result(failed).");
                        // Any other result, such as FailSignatureCode, counts as a failure of the
                        // mode used unless it is still NewDetected; a silent failure also queues
                        // the package for loud install.
                        if (update.Result != IssueResult.NewDetected)
                        {
                            if (isLoudInstall)
                            {
                                update.LoudFailCount++;
                            }
                            else
                            {
                                update.SilentFailCount++;

                                if (!_loudInstallList.Contains(update.Guid))
                                    _loudInstallList.Add(update.Guid);
                            }
                        }
                        reboot = false;
                        break;
                }
            }

            return reboot;
        }

        /// <summary>
        /// 保存安装结果。
        /// </summary>
        /// <param name="updateToSave">要保存的安装项。</param>
        private void SaveToLocal(Update updateToSave)
        {
            try
            {
                Update item = updateToSave.ShallowCopy();

                // 尚未开始安装的项不保存
                if (item.Result != IssueResult.NewDetected)
                {
                    // SuccessReboot items are saved as they are, without a history entry. Every
                    // other result gets one history entry stamped in UTC.
                    if (item.Result != IssueResult.SuccessReboot)
                    {
                        item.InstallHistory.Add(new InstallHistory
                        {
                            InstallDate = DateTime.UtcNow,
                            Result = item.Result
                        });

                        // The install completed successfully
                        if (item.Result == IssueResult.SuccessNoReboot)
                        {
                            // Success resets all four failure counters and sets PostponeStatus to
                            // SuccessNoReboot.
                            item.PostponeStatus = item.Result;
                            item.CanBeDetected = false;
                            item.TimeoutCount = 0;
                            item.CancelCount = 0;
                            item.LoudFailCount = 0;
                            item.SilentFailCount = 0;
                        }
                        else if (item.LoudFailCount <= 3 && item.Result != IssueResult.Skipped)
                        {
                            // Failures with LoudFailCount of 3 or less, other than Skipped, are
                            // saved as NewDetected; for example, FailTimeout with LoudFailCount 1.
                            // A Skipped item, or one with LoudFailCount 4, instead records its
                            // Result as PostponeStatus unless that is PostponeNever.
                            item.Result = IssueResult.NewDetected;
                        }
                        else if (item.PostponeStatus != IssueResult.PostponeNever)
                        {
                            item.PostponeStatus = item.Result;
                        }
                    }

                    // Save file
                    FileUtil.SaveToFile(new List<Update> { item }, false, item.SerialNumber);
                }
            }
            catch (Exception e)
            {
                // A failure while copying or saving is only logged, so one item's save error does
                // not stop the run or the Stop handler.
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("exception in LogSoftPaqResults: " + e.Message);
            }
        }

        /// <summary>
        /// 将安装结果写入IIS及服务器。
        /// </summary>
        /// <param name="update">安装项。</param>
        private void SendReport(Update update)
        {
            // Called for each graded non-reboot result and for each item btnStop_Click cancels.
            ReportUtil.SendUpdateIISLog(update, false);
        }

        /// <summary>
        /// 进度条事件。
        /// </summary>
        /// <param name="sender">触发源。</param>
        /// <param name="e">进度条事件参数。</param>
        private void Downloader_OnDownloadProgress(object sender, WebDownloader.DownloadProgress e)
        {
            // ProgressPercentage is divided by 100 to match DownloadItem's 0–1 scale, so 45
            // becomes 0.45.
            double percent = e.ProgressPercentage / 100.0;
            (_downloadList[_installingIndex] as DownloadItem).DownloadPercentage = percent;
        }

        /// <summary>
        /// 更新UI。
        /// </summary>
        /// <param name="excuteStep">当前正在执行的步骤值。</param>
        /// <param name="lastStepStatus">上一个步骤在完成的结果。</param>
        private void UpdateUIStep(int excuteStep, bool lastStepStatus)
        {
            // Runs on the UI thread through SharedCommon.UpdateUI. For example, (6, false) shows
            // step 6 running and marks step 5 failed.
            SharedCommon.UpdateUI(() =>
            {
                ucInstall.ExcutingStep = excuteStep;
                if (lastStepStatus)
                {
                    ucInstall.SuccessStep = excuteStep - 1;
                }
                else
                {
                    ucInstall.FailStep = excuteStep - 1;
                }
            });
        }

        /// <summary>
        /// NEXT按键返回事件。
        /// </summary>
        /// <param name="sender">NEXT按键控件。</param>
        /// <param name="e">事件参数。</param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Next becomes visible only in the completed handler, so this runs after the worker
            // has finished.
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.ccOverlay.Content = null;
        }

        /// <summary>
        /// 停止安装按键事件。
        /// </summary>
        /// <param name="sender">停止按键控件。</param>
        /// <param name="e">事件参数。</param>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set first so the worker skips its remaining steps at its next check. A
            // running download is cancelled; no installer can be running, because Stop is disabled
            // during installs.
            _isCancelled = true;

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Stop button is clicked.");
            }

            if (_downloader != null)
            {
                _downloader.CancelDownload();
            }

            // Only packages never started (still NewDetected) become Cancel: each gets a higher
            // CancelCount and is saved, queued for loud install and reported. SaveToLocal rewrites
            // a Cancel with LoudFailCount 3 or less to NewDetected, so such packages are stored as
            // still pending.
            foreach (Update update in _installList)
            {
                // 如果下载和安装并未开始
                if (update.Result == IssueResult.NewDetected)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Change softpaq " + update.Symptom + "result to cancel");
                    }

                    // 设置Update的状态
                    update.Result = IssueResult.Cancel;
                    update.CancelCount++;

                    // Save file
                    SaveToLocal(update);

                    if (!_loudInstallList.Contains(update.Guid))
                        _loudInstallList.Add(update.Guid);

                    // Send report
                    SendReport(update);
                }
            }

            // The result page is shown immediately without waiting for the worker, counting only
            // the packages finished so far.
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.ccOverlay.Content = null;
            var ucResult = new InstallResult();
            ucResult.SetData(_installList, _currentInstallIndex);
            mainWindow.ccTopOverlay.Content = ucResult;

            // 如果已有软件包安装成功且需重启，则弹出需要重启窗口
            if (_installList.Find(o => o.Result == IssueResult.SuccessReboot) != null)
            {
                this.ShowReboot();
            }
            else if (this.InstallFinished != null)
            {
                this.InstallFinished(this, null);
            }
        }

        /// <summary>
        /// 显示重启提示。
        /// </summary>
        private void ShowReboot()
        {
            // ShowPopup is compared with "true" ignoring case; any other value, including null,
            // just raises InstallFinished.
            if (string.Compare(SharedCommon.ShowPopup, "true", true) == 0)
            {
                if (!InstallHelper.CheckFullScreen())
                {
                    // Outside full screen the main window is hidden. Manual scans then show the
                    // Reboot window and return without raising InstallFinished; other scans end
                    // the application with exit code 1.
                    System.Windows.Application.Current.MainWindow.Hide();
                    if (SharedCommon.ScanMode == ScanType.Manual)
                    {
                        new Reboot().Show();
                        return;
                    }

                    System.Windows.Application.Current.Shutdown(1);
                }
                else
                {
                    //全屏时推迟重启提醒
                    if (ScheduledTaskUtil.DoesHPSATaskExist(SharedCommon.REBOOT_TASK_NAME))
                    {
                        // In full screen, the reminder is deferred one hour through the existing
                        // scheduled task, or a new task is created, and the flow continues with
                        // InstallFinished.
                        ScheduledTaskUtil.PostponeTask(SharedCommon.REBOOT_TASK_NAME, new TimeSpan(1, 0, 0));
                    }
                    else
                    {
                        ScheduledTaskUtil.CreateRebootTask(1);
                    }

                    if (this.InstallFinished != null)
                    {
                        this.InstallFinished(this, null);
                    }
                }
            }
            else
            {
                if (this.InstallFinished != null)
                {
                    this.InstallFinished(this, null);
                }
            }
        }
    }

}
