/*
 * Downloads one remote file to LocalfilePath. It tries a BITS (Background Intelligent Transfer
 * Service) COM job first and falls back to WebClient when the job cannot be created, configured or
 * resumed, ends in error or cancellation, or stays queued too long. DownloadFileAsync checks an
 * existing local file on a worker thread by size and signature. Otherwise a starter thread checks
 * disk space, creates or resumes the BITS job and starts a 500 ms timer that polls the job's
 * state. Most endings go through RaiseCompletionEvent, which sends a HEAD tracking request
 * carrying ErrorCode, releases the job and timer, verifies the file and raises the cancel,
 * complete or error event. DownloadStatus, ErrorCode, TransferType and _isDownloading are shared
 * by the caller, worker, timer and WebClient threads, and DownloadFileSync blocks by polling
 * _isDownloading.
 */
using System;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.IO.Compression;
using System.Timers;
using System.Security.Permissions;
using System.Reflection;
using System.Runtime.InteropServices;
using Timer = System.Timers.Timer;

namespace MitaLia
{
    /// <summary>
    /// A consumer sets RemoteFileUrl and LocalfilePath, and optionally DownloadSizeAdvisory,
    /// RetryDelay and NoProgressTimeout. It subscribes to the events and calls DownloadFileAsync or
    /// DownloadFileSync. Dispose stops the poll timer and disposes the WebClient.
    /// </summary>
    public class WebDownloader : IDisposable
    {
        #region EventHandler Delegates

        /// <summary>
        /// Signature of OnDownloadProgress. It is raised from the timer thread or the WebClient
        /// thread, not from the thread that started the download.
        /// </summary>
        public delegate void WebDownloadEventHandler(object sender, DownloadProgress e);

        /// <summary>
        /// Signature of the status events. Every raise in this class passes null as e, so handlers
        /// must read DownloadStatus and the other fields instead.
        /// </summary>
        public delegate void CompletedEventHandler(object sender, EventArgs e);

        #endregion EventHandler Delegates

        #region EventArgs

        /// <summary>
        /// BytesReceived includes any bytes BITS transferred before the switch to WebClient.
        /// ProgressPercentage is computed in SetDownloadProgress against the same enlarged total.
        /// </summary>
        public class DownloadProgress : System.EventArgs
        {

            public UInt64 BytesReceived;
            public int ProgressPercentage;

            public DownloadProgress(ulong received, int percentage)
                : base()
            {
                this.BytesReceived = received;
                this.ProgressPercentage = percentage;
            }
        }

        #endregion EventArgs

        #region enums

        /// <summary>
        /// Handlers read this to tell outcomes apart. RaiseCompletionEvent can turn Downloaded into
        /// SignatureFailed or Failed before OnDownloadComplete fires, and a valid existing file
        /// yields AlreadyDownloaded through OnDownloadExists.
        /// </summary>
        public enum DownloadStatusType
        {
            Initializing = 0,
            NoEnoughDiskSpace = 1,
            Downloading = 2,
            Cancelled = 3,
            Failed = 4,
            FileNotFound = 5,
            SignatureFailed = 6,
            Downloaded = 7,
            AlreadyDownloaded = 8
        }

        #endregion enums

        #region public vars

        public string RemoteFileUrl;             // file location on remote site
        public string LocalfilePath;             // path and filename on local computer
        public ulong DownloadSize;              // number of bytes in download file
        /// <summary>
        /// Passed to the BITS job as its minimum retry delay only when above 0, so 0 keeps the BITS
        /// default. WebClient ignores it.
        /// </summary>
        public uint RetryDelay;
        /// <summary>
        /// Passed to the BITS job as its no-progress timeout only when above 0. It has no effect on
        /// the WebClient path.
        /// </summary>
        public uint NoProgressTimeout;
        /// <summary>
        /// Written from several threads without a lock. The last writer wins, and the timer, the
        /// WebClient callbacks and CancelDownload all write it.
        /// </summary>
        public DownloadStatusType DownloadStatus;
        /// <summary>
        /// Cast to ulong, -1 becomes ulong.MaxValue. That is the total a BITS job reports for an
        /// unknown size, and WebClient's -1 total becomes the same value after its cast, so
        /// SetDownloadProgress never records it as DownloadSize.
        /// </summary>
        private int BG_SIZE_UNKNOWN = -1;
        
        /// <summary>
        /// This is advisory Download Size value passed by the consumer of this WebDownloder
        /// This is the size of the image that is going to be downloaded. Since the image size
        /// of the remote file on the server for the same versions of a component keeps varying,
        /// we need this value to do a check between this value and the local content size. 
        /// This check is necessary because perfmgr initiates downloads based on perf_url.xml
        /// which might contain a different installer component version (different DownloadSize),
        /// and the imagesize (local content length) of filename provided by this xml could
        /// match with the expected imagesize that the user has, but may not be the right component itself.
        /// </summary>
        public ulong DownloadSizeAdvisory;
        /// <summary>
        /// Appended verbatim right after the jobId value in every download URL and tracking URL.
        /// Any separator it needs must be part of the string itself.
        /// </summary>
        public string FtpTrackingInfo = "";
        /// <summary>
        /// Only controls the queued-too-long check in jobTimer_Elapsed. When false, a job stuck in
        /// QUEUED keeps being polled and is never handed to WebClient for that reason.
        /// </summary>
        public bool IsManual = true;

        #endregion public vars

        #region all static or const/readonlies

        /// <summary>
        /// TransferType starts at its default of 0, so every new instance tries BITS first.
        /// </summary>
        private const short TRANSFER_TYPE_BITS = 0;
        private const short TRANSFER_TYPE_WEBCLIENT = 1;
        /// <summary>
        /// Number of GetState exceptions after which the job is treated as errored. At one tick per
        /// 500 ms, 61 failures take about 30 seconds.
        /// </summary>
        private const int DOWNLOAD_TIMER_RETRY_COUNT = 60;
        /// <summary>
        /// Number of QUEUED ticks tolerated. At 500 ms per tick, 121 ticks is just over 60 seconds.
        /// </summary>
        private const int BITSQUEUEDCOUNT = 120;
        /// <summary>
        /// A server size of 0 means the size could not be learned, and isValidLocalFile then relies
        /// on the signature check alone.
        /// </summary>
        private const ulong LOCAL_FILE_SIZE_VALID_BUT_NOT_CHECKED = 0;

        /// <summary>
        /// currently used by WebDownloader only, one for each download.
        /// </summary>
        private Timer jobTimer = null;

        /// <summary>
        /// used by WebDownloader, and other methods.
        /// </summary>
        private static readonly string[] SizeSuffixes = 
                  { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Static, so all instances share one manager. DownloadByWebClient sets it to null, and the
        /// next InitializeAndStartDownloadAsync on any instance creates a new one.
        /// </summary>
        private static IBackgroundCopyManager bcm;

        #endregion all static or const/readonlies

        #region private vars

        /// <summary>
        /// Holds the last failure message, set by the WebClient completion and by the timer's outer
        /// catch.
        /// </summary>
        private string ErrorText = string.Empty;
        /// <summary>
        /// Empty means the starter thread creates a new BITS job; any other value makes it resume
        /// that job through GetJob. It is reset to Empty on completion and on the switch to
        /// WebClient.
        /// </summary>
        private Guid DownloadJobId = Guid.Empty;      // BITS needs an ID when we create a job
        /// <summary>
        /// Guards only _timerSync through the TimerSync property.
        /// </summary>
        private object _objLock = new object();
        /// <summary>
        /// Sent as the jobId query value in download and tracking URLs. It is the BITS job id, or a
        /// fresh Guid for WebClient and for the no-disk-space report.
        /// </summary>
        private string _downloadGUID = "";
        /// <summary>
        /// Bytes reported so far, including any bytes carried over from BITS.
        /// </summary>
        private ulong BytesTransferred;
        /// <summary>
        /// Seconds from DownloadStart to RaiseCompletionEvent. After a WebClient fallback
        /// DownloadStart is reset, so the value covers only the WebClient part.
        /// </summary>
        private ulong DownloadTime;
        private DateTime DownloadStart;
        /// <summary>
        /// Filled only when debug logging is on and a finished job is inspected.
        /// </summary>
        private uint BITSErrorCount;
        /// <summary>
        /// Either TRANSFER_TYPE_BITS or TRANSFER_TYPE_WEBCLIENT. Each failure in the BITS setup or
        /// polling sets it to WebClient, and nothing in this class sets it back.
        /// </summary>
        private short TransferType;
        /// <summary>
        /// Never assigned here, so it stays 0 and is cast to BG_JOB_PRIORITY when the job is
        /// configured.
        /// </summary>
        private short BITSPriority;
        /// <summary>
        /// Set only by CancelDownload and never cleared here. It breaks DownloadFileSync's wait and
        /// the file retry loops, and it makes the timer report cancellation.
        /// </summary>
        private bool IsCancelled;
        private WebClient webclient;
        private IBackgroundCopyJob downloadJob;
        /// <summary>
        /// Loop condition of DownloadFileSync. Every completion path clears it; only
        /// DownloadFileSync sets it to true.
        /// </summary>
        private bool _isDownloading;
        /// <summary>
        /// Bytes BITS had transferred when the download moved to WebClient. WebClient restarts its
        /// own count at 0, so this amount is added back to keep progress from dropping.
        /// </summary>
        private ulong _transferedSizeWhenChangeToWebclient;
        /// <summary>
        /// QUEUED ticks seen for the current job. RaiseCompletionEvent and CancelDownload reset it.
        /// </summary>
        private int _BITSQueueCount;
        /// <summary>
        /// Re-entrancy flag for jobTimer_Elapsed. System.Timers.Timer can raise Elapsed on a new
        /// pool thread while an earlier tick is still running.
        /// </summary>
        private bool _timerSync;
        /// <summary>
        /// Stops a second WebClient from being started for the same download. It is cleared only
        /// after OnFileDownloadComplete has raised the completion events.
        /// </summary>
        private bool _webClientIsDownloading;
        /// <summary>
        /// Shared by two counters in jobTimer_Elapsed. GetState failures are checked against 60 and
        /// failures of the whole tick against 300, and both add to this one value.
        /// </summary>
        private int ErrorCount;
        #endregion private vars

        #region events
        /// <summary>
        /// Raised only when transferred is above 0 and the download size is known, from
        /// SetDownloadProgress.
        /// </summary>
        public event WebDownloader.WebDownloadEventHandler OnDownloadProgress;
        public event WebDownloader.CompletedEventHandler OnDownloadInit;
        public event WebDownloader.CompletedEventHandler OnDownloadStart;
        /// <summary>
        /// Raised from isValidLocalFile when a local file matches the expected size and passes the
        /// signature check, right after DownloadSize is set.
        /// </summary>
        public event WebDownloader.CompletedEventHandler OnDownloadSizeRetrieved;
        public event WebDownloader.CompletedEventHandler OnDownloadCancel;
        public event WebDownloader.CompletedEventHandler OnDownloadError;
        public event WebDownloader.CompletedEventHandler OnDownloadComplete;
        /// <summary>
        /// Raised instead of OnDownloadComplete when an existing local file is already valid and no
        /// transfer takes place.
        /// </summary>
        public event WebDownloader.CompletedEventHandler OnDownloadExists;
        #endregion events

        #region properties

        /// <summary>
        /// Read and written under _objLock, so a value set by one timer thread is seen by the next.
        /// Setting it to true before stopping the timer makes any tick that starts afterwards
        /// return at once.
        /// </summary>
        private bool TimerSync
        {
            get
            {
                lock (_objLock)
                {
                    return _timerSync;
                }
            }

            set
            {
                lock (_objLock)
                {
                    _timerSync = value;
                }
            }
        }
        
        #endregion properties

        #region delegates

        /// <summary>
        /// WebClient completion handler. On success it reports final progress and marks the status
        /// Downloaded, and RaiseCompletionEvent then verifies the signature and size. On error it
        /// records an HTTP status code when there is one and marks Failed or Cancelled.
        /// </summary>
        private void OnFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                SetDownloadProgress(DownloadSizeAdvisory, DownloadSizeAdvisory, true);
                DownloadStatus = DownloadStatusType.Downloaded;
            }
            else
            {
                // A non-WebException error, such as an IO failure, has no response. With a cancel,
                // Response is null, so only the status and the -2 code apply.
                HttpWebResponse response = (e.Error as WebException)?.Response as HttpWebResponse;

                if (response != null)
                {
                    // The numeric HTTP status becomes the tracking code; for example a 404
                    // response gives "404".
                    ErrorCode = ((int)response.StatusCode).ToString();
                }
                // Failed is set first, and a cancelled operation then overrides it, so a cancel is
                // never reported as a plain failure.
                DownloadStatus = DownloadStatusType.Failed;
                if (e.Cancelled)
                {
                    DownloadStatus = DownloadStatusType.Cancelled;
                    ErrorCode = "-2";
                }
                ErrorText = "OnFileDownloadComplete: " + e.Error.Message;
            }
            // _webClientIsDownloading is cleared only after this returns, so handlers run while a
            // new WebClient start would still be refused.
            RaiseCompletionEvent();
            _webClientIsDownloading = false;
        }

        /// <summary>
        /// Common ending for the BITS and WebClient paths. It reports ErrorCode to the tracking
        /// URL, releases the BITS job and the timer, then dispatches on DownloadStatus. Cancelled
        /// and failed downloads have their partial file deleted. A downloaded file must pass the
        /// signature and size checks before it stays Downloaded.
        /// </summary>
        private void RaiseCompletionEvent()
        {
            _BITSQueueCount = 0;
            // "0" means no error was recorded and is reported as "200". Any other value, such as
            // "-2" for a cancel, is sent unchanged.
            if (ErrorCode == "0")
            {
                SendFTPTracking("200");
            }
            else
            {
                SendFTPTracking(ErrorCode);
            }


            // clean up job timer
            try
            {
                if (downloadJob != null)
                {
                    // Drops this class's COM reference to the job. The job is set to null so later
                    // timer ticks and CancelDownload see that no job exists.
                    Marshal.ReleaseComObject(downloadJob);
                    downloadJob = null;
                }
                DownloadJobId = Guid.Empty;
                if (jobTimer != null)
                {
                    TimerSync = true;
                    jobTimer.Stop();
                    jobTimer.Dispose();
                    jobTimer = null;
                }
            }
            catch { }

            DownloadTime = (UInt64)(DateTime.Now - DownloadStart).TotalSeconds;

            switch (DownloadStatus)
            {
                case DownloadStatusType.Cancelled:
                    // GetFileInfo waits for the file to become writeable before the partial file
                    // is deleted.
                    AttemptToDeleteFile(GetFileInfo());

                    if (OnDownloadCancel != null)
                    {
                        OnDownloadCancel(this, null);
                    }
                    break;
                case DownloadStatusType.Downloaded:
                    // The signature is checked first, and a failing file is deleted and reported
                    // as SignatureFailed. isValidLocalFile then checks the size against the
                    // advisory or server size and deletes the file on a mismatch.
                    // OnDownloadComplete fires for all three outcomes.
                    if (!FileValidator.VerifyHPSignature(LocalfilePath))
                    {
                        DownloadStatus = DownloadStatusType.SignatureFailed;
                        AttemptToDeleteFile(GetFileInfo());
                    }
                    else if (!isValidLocalFile())
                    {
                        DownloadStatus = DownloadStatusType.Failed;
                    }
                    else
                    {
                        DownloadStatus = DownloadStatusType.Downloaded;
                    }
                    if (OnDownloadComplete != null)
                    {
                        OnDownloadComplete(this, null);
                    }
                    break;
                // Any other status, such as Failed or a Downloading left by an error tick, deletes
                // the file, is normalised to Failed and raises OnDownloadError.
                default:
                    AttemptToDeleteFile(GetFileInfo());
                    
                    DownloadStatus = DownloadStatusType.Failed;
                    if (OnDownloadError != null)
                    {
                        OnDownloadError(this, null);
                    }
                    break;
            }
            // Cleared last, so DownloadFileSync returns only after the handlers above have run.
            _isDownloading = false;
        }

        /// <summary>
        /// Copies the BITS job's error code into ErrorCode as decimal text. It does nothing when
        /// the status is already Failed. A failing HRESULT has its top bit set, so the text is
        /// negative.
        /// </summary>
        private void GetErrorCode()
        {
            if (DownloadStatus != DownloadStatusType.Failed)
            {
                IBackgroundCopyError copyError;
                downloadJob.GetError(out copyError);

                BG_ERROR_CONTEXT error;
                int errorCode;
                copyError.GetError(out error, out errorCode);
                ErrorCode = errorCode.ToString();
            }
        }
        #endregion delegates

        #region helpers
        /// <summary>
        /// Extract the source zip to given destination folder
        /// </summary>
        /// <param name="sourceZip">Source zip file path</param>
        /// <param name="destinationFolder">Destination folder</param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        public static void Extract(string sourceZip, string destinationFolder)
        {
            // Uses the Windows Shell COM object through late binding: NameSpace opens the zip and
            // the target folder, Items lists the zip's entries, and CopyHere copies them.
            // GetTypeFromProgID returns null when the ProgID is not registered, and CreateInstance
            // then throws.
            Type shellApplicationType =
                    Type.GetTypeFromProgID("Shell.Application");

            object shell = Activator.CreateInstance(shellApplicationType);

            object objSource =
                shellApplicationType.InvokeMember("NameSpace",
                    BindingFlags.InvokeMethod, null, shell,
                    new object[] { sourceZip });

            object objTarget =
                shellApplicationType.InvokeMember("NameSpace",
                    BindingFlags.InvokeMethod, null, shell,
                        new object[] { destinationFolder });


            // If either NameSpace call returned null, for example for a missing path, the member
            // calls from here on throw.
            object objSourceItems =
                objSource.GetType().InvokeMember("Items",
                    BindingFlags.InvokeMethod, null, objSource, null);

            objTarget.GetType().InvokeMember("CopyHere",
                BindingFlags.InvokeMethod, null, objTarget,
                    new object[] { objSourceItems, 4 });
        }

        /// <summary>
        /// Formats a byte count with a binary unit, with one decimal and the current culture's
        /// separators. Any exception yields an empty string.
        /// </summary>
        public static string SizeSuffix(UInt64 value)
        {
            try
            {
                // Log base 1024 gives the unit index. For example, 1536 gives mag 1, 1536/1024 =
                // 1.5 and the text "1.5 KB". A value of 0 has no logarithm and is shown in bytes.
                int mag = value == 0 ? 0 : (int)Math.Log(value, 1024);
                // 1L << (mag * 10) equals 1024 to the power mag. The largest ulong gives mag 6, so
                // at most "EB" is reached and the shift stays within a long.
                decimal adjustedSize = (decimal)value / (1L << (mag * 10));

                return String.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// WebClient progress handler. Events are ignored unless the status is Downloading, so late
        /// events after a cancel or failure change nothing.
        /// </summary>
        private void OnFileDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadStatus == DownloadStatusType.Downloading)
            {
                try
                {
                    // An unknown WebClient total of -1 becomes ulong.MaxValue here, which
                    // SetDownloadProgress refuses to record as the size.
                    SetDownloadProgress((ulong)e.TotalBytesToReceive, (ulong)e.BytesReceived, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Assigns values to DownloadSize/BytesTransferred variables.
        /// This method also triggers download progress event with the current bytes transferred.
        /// </summary>
        /// <param name="size">Download Size, which is advisory only</param>
        /// <param name="transferred">Bytes Transferred</param>
        /// <param name="updateProgress">If true, calculates % and raises the OnDownloadProgress event</param>
        private void SetDownloadProgress(UInt64 size, UInt64 transferred, bool updateProgress)
        {
            // A size of 0 skips everything, so BytesTransferred is not updated either. Exceptions
            // are only logged, and only in debug mode.
            try
            {
                if (size > 0)
                {
                    // we need to set the download size only in the first iteration 
                    // or set it to the actual value returned by BITS
                    // a -1 value indicates we don't know the size - still
                    if (DownloadSize == 0 && size != (ulong)BG_SIZE_UNKNOWN)
                    {
                        DownloadSize = size;

                        // This is set always to the download size that the remote server reports
                        // the actual download is going to be. If the Downloadings are going to be initiated
                        // by perfmgr, it needs to check with this advisory Download Size, and determine
                        // whether this is for the right install component.
                        DownloadSizeAdvisory = size;
                    }

                    BytesTransferred = transferred + _transferedSizeWhenChangeToWebclient;
                    if (updateProgress == true && transferred > 0)
                    {
                        int pctComplete = 0;

                        // Both sides include the carried-over bytes. For example, with
                        // DownloadSize 1000, 400 bytes carried from BITS and 100 received by
                        // WebClient, the result is 500 * 100 / 1400 = 35. If DownloadSize is still
                        // 0 and nothing was carried over, the division throws and the catch logs
                        // it instead of raising progress.
                        pctComplete = (int)(BytesTransferred * 100 / (DownloadSize + _transferedSizeWhenChangeToWebclient));
                        if (OnDownloadProgress != null)
                            OnDownloadProgress(this, new DownloadProgress(BytesTransferred, pctComplete));
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in SetDownloadProgress(size=" + size.ToString() 
                                            + ", trans=" + transferred.ToString() 
                                            + ", updateProgress=" + updateProgress.ToString() + "): " 
                                            + ex.Message, LogUtil.IndentType.None);
            }
        }
        #endregion helpers

        #region public functions

        /// <summary>
        /// Marks the download cancelled and tells whichever transfer is active to stop. The
        /// completion itself arrives asynchronously, from the timer for BITS or from
        /// OnFileDownloadComplete for WebClient.
        /// </summary>
        public void CancelDownload()
        {
            IsCancelled = true;
            _BITSQueueCount = 0;

            DownloadStatus = DownloadStatusType.Cancelled;

            // After the job is released, the next timer tick finds downloadJob null and treats it
            // as an error. Because IsCancelled is set, it then raises the cancel through
            // RaiseCompletionEvent.
            if (downloadJob != null)
            {
                try
                {
                    // The job is cancelled before its COM reference is released; if Cancel throws,
                    // the catch raises completion directly.
                    downloadJob.Cancel();
                    Marshal.ReleaseComObject(downloadJob);
                    downloadJob = null;
                }
                catch (Exception)
                {
                    RaiseCompletionEvent();
                }
            }

            if (webclient != null)
            {
                // "-2" is the code the completion paths use for a cancel.
                ErrorCode = "-2";
                webclient.CancelAsync();
            }

            // Shortens the poll interval to 5 ms so the cancel is noticed on the next tick rather
            // than up to 500 ms later.
            if (jobTimer != null)
                jobTimer.Interval = 5;
        }

        /// <summary>
        /// Returns at once; all checks and transfers run on new threads. The status is Initializing
        /// when OnDownloadInit fires.
        /// </summary>
        public void DownloadFileAsync()
        {
            ErrorText = string.Empty;

            DownloadStatus = DownloadStatusType.Initializing;

            if (OnDownloadInit != null)
                OnDownloadInit(this, null);

            // An existing file is validated on its own thread because validation may send a HEAD
            // request and check a signature before deciding whether to download.
            if (File.Exists(LocalfilePath))
            {
                Thread validateThread = new Thread(ValidateExistingDownload);
                validateThread.Start();
            }
            else
            {
                InitializeAndStartDownloadAsync();
            }
        }

        /// <summary>
        /// Blocks by polling every 10 ms until a completion path clears _isDownloading or a cancel
        /// is requested.
        /// </summary>
        public void DownloadFileSync()
        {
            _isDownloading = true;
            DownloadFileAsync();

            while (_isDownloading)
            {
                Thread.Sleep(10);

                // A cancel ends the wait at once, without waiting for the cancel event to be
                // raised.
                if (IsCancelled)
                    break;
            }
        }

        /// <summary>
        /// Picks the expected size in this order: advisory size, then the last recorded
        /// DownloadSize, then a HEAD request to the server. The chosen size is returned through
        /// size. A failed HEAD gives 0, and WebUtil.HasMoreDiskSpace decides what 0 means.
        /// </summary>
        public bool CheckDiskSpace(out UInt64 size)
        {
            size = 0;
            if (this.DownloadSizeAdvisory != 0)
            {
                size = this.DownloadSizeAdvisory;
            }
            else if (this.DownloadSize != 0)
            {
                size = this.DownloadSize;
            }
            else
            {
                size = GetFileSizeFromServer(this.RemoteFileUrl);
            }

            return WebUtil.HasMoreDiskSpace(size);
        }

        #endregion public functions

        #region private functions
        /// <summary>
        /// Runs on its own thread. It finishes with OnDownloadExists when the local file is valid
        /// and otherwise falls through to a normal download.
        /// </summary>
        private void ValidateExistingDownload()
        {
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("ValidateExistingDownload: checking if local file is valid", LogUtil.IndentType.None);

            if (isValidLocalFile())
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("local file is valid, signaling already downloaded", LogUtil.IndentType.None);

                DownloadStatus = DownloadStatusType.AlreadyDownloaded;
                // With updateProgress false, only DownloadSize and BytesTransferred are set and no
                // progress event is raised. isValidLocalFile has already set DownloadSize on the
                // size-match path.
                SetDownloadProgress(DownloadSize, DownloadSize, false);
                if (OnDownloadExists != null)
                {
                    OnDownloadExists(this, null);
                }
                _isDownloading = false;
            }
            else
            {
                // we still downloaded
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("local file is not valid, starting download async", LogUtil.IndentType.None);

                // isValidLocalFile has already tried to delete the rejected file before the
                // download starts.
                InitializeAndStartDownloadAsync();
            }
        }

        /// <summary>
        /// Creates the shared BITS manager on first use. If creation fails, the download is marked
        /// for WebClient before the starter thread runs.
        /// </summary>
        private void InitializeAndStartDownloadAsync()
        {
            try
            {
                if (bcm == null)
                    bcm = new BackgroundCopyManager() as IBackgroundCopyManager;
            }
            catch (Exception ex)
            {
                bcm = null;
                TransferType = TRANSFER_TYPE_WEBCLIENT;
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("BackgroundCopyManager instantiation exception: " + ex.Message, LogUtil.IndentType.None);
            }

            // The disk check and job setup may block on network and COM calls, so they run on a
            // worker thread.
            Thread trWorker = new Thread(DownloadFileStarterThread);
            trWorker.Start();
        }

        /// <summary>
        /// Runs on the worker thread. It checks disk space, then creates or resumes a BITS job and
        /// starts the poll timer. At any failure it falls back to DownloadByWebClient, and it
        /// raises OnDownloadStart once one of them is set up.
        /// </summary>
        private void DownloadFileStarterThread()
        {
            UInt64 size = 0;
            // When disk space is short, OnDownloadComplete is raised directly. RaiseCompletionEvent
            // is bypassed, so no tracking call is sent and the file is left as it is.
            if (!CheckDiskSpace(out size))
            {
                // A fresh id is made so that this result has a jobId of its own.
                _downloadGUID = Guid.NewGuid().ToString();
                ErrorCode = "-1";
                DownloadStatus = DownloadStatusType.NoEnoughDiskSpace;
                if (OnDownloadComplete != null)
                    OnDownloadComplete(this, null);
                _isDownloading = false;
                
                return;
            }

            // "0" marks no error so far. It is reported as "200" by RaiseCompletionEvent unless a
            // later step overwrites it.
            ErrorCode = "0";
            DownloadStatus = DownloadStatusType.Downloading;
            // Cleared so SetDownloadProgress records the size reported for this transfer rather
            // than an earlier one.
            DownloadSize = 0;

            if (TransferType == TRANSFER_TYPE_BITS)
            {
                // A non-empty id, left from an earlier run that did not complete, makes the code
                // resume that job instead of creating a new one.
                if (DownloadJobId == Guid.Empty)
                {
                    // started the operation
                    DownloadStart = DateTime.Now;

                    try
                    {
                        bcm.CreateJob("Application Update",
                                      BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD,
                                      out DownloadJobId,
                                      out downloadJob);
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("BackgroundCopyManager CreateJob exception: " + ex.Message, LogUtil.IndentType.None);
                    }

                    // Without a job object, for example when CreateJob threw, the download goes to
                    // WebClient.
                    if (downloadJob == null)
                    {
                        TransferType = TRANSFER_TYPE_WEBCLIENT;
                    }
                    else
                    {
                        try
                        {
                            string proxyPath = SharedCommon.ProxyString;
                            if (!string.IsNullOrEmpty(proxyPath))
                            {
                                // Overrides the job's proxy only when a proxy string is
                                // configured. Otherwise BITS keeps its own proxy settings.
                                downloadJob.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxyPath, null);
                            }
                            _downloadGUID = DownloadJobId.ToString();
                            // The jobId and tracking data are added to the request URL, so the
                            // server sees the same id that SendFTPTracking reports later.
                            string remotefile = RemoteFileUrl + "?jobId=" + _downloadGUID + FtpTrackingInfo;
                            downloadJob.AddFile(remotefile, LocalfilePath);
                        }
                        catch (Exception ex)
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("BackgroundCopyManager AddFile exception: " + ex.Message, LogUtil.IndentType.None);

                            TransferType = TRANSFER_TYPE_WEBCLIENT;
                        }
                    }
                }
                else
                {
                    // we are resuming, get the BITS object for this
                    // download based off the GUID g_JobID
                    try
                    {
                        bcm.GetJob(ref DownloadJobId, out downloadJob);
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("BackgroundCopyManager GetJob exception: " + ex.Message, LogUtil.IndentType.None);

                        TransferType = TRANSFER_TYPE_WEBCLIENT;
                    }
                }

                // BITS creates jobs suspended, so Resume is what starts the transfer. Priority and
                // timeouts are set before it.
                if (downloadJob != null)
                {
                    try
                    {
                        downloadJob.SetPriority((BG_JOB_PRIORITY)BITSPriority);

                        if (RetryDelay > 0)
                            downloadJob.SetMinimumRetryDelay(RetryDelay);

                        if (NoProgressTimeout > 0)
                            downloadJob.SetNoProgressTimeout(NoProgressTimeout);

                        downloadJob.Resume();
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Exception resuming download job: " + ex.Message, LogUtil.IndentType.None);
                        // The timer below is still started, but its ticks act only while
                        // TransferType is BITS, so after this fallback they do nothing.
                        TransferType = TRANSFER_TYPE_WEBCLIENT;
                    }

                    // need to check download progress

                    jobTimer = new Timer(500); // check very half second
                    jobTimer.Elapsed += new ElapsedEventHandler(jobTimer_Elapsed);
                    // The timer drives all BITS progress, completion and fallback handling through
                    // jobTimer_Elapsed.
                    jobTimer.Start();
                }
            }
            // Does nothing unless TransferType is WebClient. One call covers both a setup that
            // fell back and a BITS setup that succeeded.
            DownloadByWebClient();
            if (OnDownloadStart != null)
                OnDownloadStart(this, null);
        }

        /// <summary>
        /// Starts the WebClient transfer when TransferType is WebClient and no WebClient is running
        /// yet. It drops all BITS state so the timer and later runs no longer use the job.
        /// </summary>
        private void DownloadByWebClient()
        {
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("TransferType = " + TransferType.ToString(), LogUtil.IndentType.None);
            if (TransferType == TRANSFER_TYPE_WEBCLIENT && _webClientIsDownloading == false)
            {
                try
                {
                    _webClientIsDownloading = true;

                    // Carries BITS progress over so WebClient progress continues from where BITS
                    // stopped.
                    _transferedSizeWhenChangeToWebclient = BytesTransferred;
                    
                    DownloadStatus = DownloadStatusType.Downloading;
                    DownloadStart = DateTime.Now;

                    if (downloadJob != null)
                    {
                        Marshal.ReleaseComObject(downloadJob);
                        downloadJob = null;
                    }
                    DownloadJobId = Guid.Empty;
                    // Clears the static manager, so the next download on any instance creates a
                    // new one.
                    bcm = null;

                    // A new id is made, so tracking for the WebClient attempt uses a different
                    // jobId from the BITS job.
                    _downloadGUID = Guid.NewGuid().ToString();

                    string remotefile = RemoteFileUrl + "?jobId=" + _downloadGUID + FtpTrackingInfo;
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Webclient Download URL = " + remotefile, LogUtil.IndentType.None);
                    Uri DownURI = new Uri(remotefile);
                    webclient = new WebClient();
                    string proxyPath = SharedCommon.ProxyString;
                    if (string.IsNullOrEmpty(proxyPath))
                    {
                        webclient.Proxy = WebRequest.DefaultWebProxy;
    	            }
                    else
                    {
                        webclient.Proxy = new WebProxy(proxyPath, true);
                    }
                    webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnFileDownloadComplete);
                    webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnFileDownloadProgressChanged);
                    // Returns at once. Progress and the end of the transfer arrive through the two
                    // handlers attached above.
                    webclient.DownloadFileAsync(DownURI, LocalfilePath);
                }
                catch (WebException ex)
                {
                    // Here ErrorCode gets the status name from ToString, unlike the numeric code
                    // set in OnFileDownloadComplete.
                    HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                    ErrorCode = errorResponse.StatusCode.ToString();
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Exception initiating download: " + ex.Message, LogUtil.IndentType.None);
                    // Other start failures raise OnDownloadComplete directly with Failed.
                    // RaiseCompletionEvent is bypassed, so no tracking request is sent and no file
                    // is deleted.
                    DownloadStatus = DownloadStatusType.Failed;
                    if (OnDownloadComplete != null)
                        OnDownloadComplete(this, null);
                    _isDownloading = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs every 500 ms, or every 5 ms after a cancel. It reads the BITS job state, reports
        /// progress, completes the job when transferred, and either finishes the download or hands
        /// it to WebClient when the job ends in error or cancellation.
        /// </summary>
        private void jobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // A tick that finds another tick running returns at once. The finally block below
                // still clears the flag.
                if (TimerSync == true) return;
                TimerSync = true;

                if (TransferType == TRANSFER_TYPE_BITS)
                {
                    // QUEUED is the default, so a GetState failure below the retry limit is
                    // handled as a queued tick and adds to _BITSQueueCount.
                    BG_JOB_STATE downloadState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                    _BG_JOB_PROGRESS progress = new _BG_JOB_PROGRESS();

                    // check the download state and progress. Save progress in DownloadSize 
                    // cache the total BytesTransferrred in BytesTransferred
                    try
                    {
                        // A job released by CancelDownload or RaiseCompletionEvent reads as ERROR,
                        // which leads into the completion check below.
                        if (downloadJob != null)
                            downloadJob.GetState(out downloadState);
                        else
                            downloadState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Expected exception in OnTimerCheck for GetState: " + ex.Message + ex.StackTrace, LogUtil.IndentType.None);

                        ErrorCount++;

                        if (ErrorCount > DOWNLOAD_TIMER_RETRY_COUNT)
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("Expected exception thrown more than 60 times, change state to download error", LogUtil.IndentType.None);

                            downloadState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                    }
                    bool isQueuedTooLong = false;
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        ErrorCode = "-2";
                        DownloadStatus = DownloadStatusType.Cancelled;
                    }
                    else if (downloadJob != null)
                    {
                        switch (downloadState)
                        {
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                                try
                                {
                                    SetDownloadProgress(progress.BytesTotal, progress.BytesTotal, true);
                                    // BITS keeps the data in a temporary file until Complete,
                                    // which makes it available at LocalfilePath.
                                    downloadJob.Complete();
                                }
                                catch (Exception ex)
                                {
                                    // If Complete throws, the file on disk decides the status.
                                    if (isValidLocalFile())
                                        DownloadStatus = DownloadStatusType.Downloaded;
                                    else
                                        DownloadStatus = DownloadStatusType.Failed;
                                    if (LogUtil.IsDebug)
                                        LogUtil.LogDebugMessage("Exception completing download job: " + ex.Message, LogUtil.IndentType.None);
                                }
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                                {
                                    try
                                    {
                                        // Cancelling the errored job ends it in BITS before its
                                        // error code is read into ErrorCode for logging and
                                        // tracking.
                                        downloadJob.Cancel();
                                        GetErrorCode();
                                        LogUtil.LogDebugMessage("Download job error, error code=" + ErrorCode, LogUtil.IndentType.None);
                                    }
                                    catch { }
                                    break;
                                }
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                                // Progress is reported only while the status is still Downloading,
                                // for example not after CancelDownload has set Cancelled.
                                if (DownloadStatus != DownloadStatusType.Downloading)
                                {
                                    break;
                                }
                                downloadJob.GetProgress(out progress);
                                SetDownloadProgress(progress.BytesTotal, progress.BytesTransferred, true);
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                                {
                                    // Counts ticks spent queued, so 121 ticks at 500 ms make about
                                    // a minute.
                                    _BITSQueueCount += 1;
                                    if (IsManual && _BITSQueueCount > BITSQUEUEDCOUNT)
                                    {
                                        //when BITS job get stuck in Queued for 60 seconds
                                        downloadJob.Cancel();
                                        // The flag sends the job to the WebClient fallback below.
                                        // The state stays QUEUED, though, so the completion check
                                        // that follows never sees it.
                                        isQueuedTooLong = true;
                                        if (LogUtil.IsDebug)
                                            LogUtil.LogDebugMessage("[Info]Download job is canceled due to it is in BG_JOB_STATE_QUEUED status for a minute", LogUtil.IndentType.None);
                                    }
                                    break;
                                }
                        }
                    }

                    // check for completetion
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR || downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        // need to clean up timer
                        if (jobTimer != null)
                        {
                            // The timer is stopped first so no further ticks run during cleanup,
                            // the events and the WebClient fallback.
                            TimerSync = true;
                            jobTimer.Stop();
                            jobTimer.Dispose();
                            jobTimer = null;
                        }

                        // The error details are only logged, and only in debug mode.
                        if (downloadJob != null && LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("download job finished, downloadState=" + downloadState.ToString(), LogUtil.IndentType.None);

                            try
                            {
                                downloadJob.GetErrorCount(out BITSErrorCount);
                                if (BITSErrorCount > 0)
                                {
                                    IBackgroundCopyError jobError;
                                    downloadJob.GetError(out jobError);
                                    BG_ERROR_CONTEXT errorContext;
                                    Int32 errorCode;
                                    jobError.GetError(out errorContext, out errorCode);
                                    LogUtil.LogDebugMessage("download job finished, BITSErrorCount=" + errorCode.ToString(), LogUtil.IndentType.None);
                                }
                            }
                            catch { }
                        }
                        // A user cancel wins over the job's own state and is reported as a cancel.
                        if (IsCancelled)
                        {
                            ErrorCode = "-2";
                            DownloadStatus = DownloadStatusType.Cancelled;
                            RaiseCompletionEvent();
                        }
                        else if (downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR ||
                            downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED || isQueuedTooLong)
                        {
                            if (jobTimer != null)
                            {
                                TimerSync = true;
                                jobTimer.Stop();
                                jobTimer.Enabled = false;
                                jobTimer.Dispose();
                                jobTimer = null;
                            }
                            //switch job to webclient
                            ErrorCode = "0";
                            TransferType = TRANSFER_TYPE_WEBCLIENT;
                            DownloadByWebClient();
                        }
                        else
                        {
                            // Reached only for TRANSFERRED. RaiseCompletionEvent still checks the
                            // signature and size before the file counts as downloaded.
                            DownloadStatus = DownloadStatusType.Downloaded;
                            RaiseCompletionEvent();
                        }
                    }
                }
            }
            catch (Exception ex)
            { // this is really an issue if not resolved; eventually will time out
                // Any other tick failure is logged and counted. Once ErrorCount passes 300, the
                // download ends as Failed.
                ErrorText = "Exception in OnTimerCheck: " + ex.Message;
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage(ErrorText, LogUtil.IndentType.None);

                ErrorCount++;

                if (ErrorCount > 300)
                {
                    DownloadStatus = DownloadStatusType.Failed;
                    RaiseCompletionEvent();
                }
            }
            finally
            {
                // Always cleared, including after RaiseCompletionEvent set it, so a tick is never
                // locked out for good by a failure.
                TimerSync = false;
            }
        }

        /// <summary>
        /// Waits until the file can be opened for append, for up to 301 attempts with no pause,
        /// then builds a FileInfo with up to 301 retries. A cancel ends both loops early, and the
        /// result can be null if every FileInfo attempt fails.
        /// </summary>
        private FileInfo GetFileInfo()
        {
            int loopCount = 0;

            while (!isFileWriteable(LocalfilePath))
            {
                if (IsCancelled)
                    break;
                loopCount++;
                if (loopCount > 300)
                    break;
            }

            loopCount = 0;
            FileInfo info = null;
            do
            {
                try
                {
                    info = new FileInfo(LocalfilePath);
                    break;
                }
                catch { }

                if (IsCancelled)
                    break;
                loopCount++;
            } while (loopCount <= 300);

            return info;
        }

        /// <summary>
        /// Opening for append creates an empty file when none exists, so calling this on a missing
        /// path leaves a zero-length file behind. Any open failure, such as a lock held by another
        /// process, returns false.
        /// </summary>
        private bool isFileWriteable(string filePath)
        {
            try
            {
                // try and open the file with a streamwriter for append
                StreamWriter sw = new StreamWriter(filePath, true);

                // if we got it, close it
                sw.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A file is valid when it exists, passes the signature check and, if an expected size is
        /// known, matches that size exactly. For example, with an advisory size of 2048, a
        /// 2048-byte signed file is valid and a 2000-byte file is deleted. On a match it sets
        /// DownloadSize and raises OnDownloadSizeRetrieved.
        /// </summary>
        private bool isValidLocalFile()
        {
            bool isValid = false;
            // does local file exist
            if (File.Exists(LocalfilePath))
            {
                FileInfo info = null;

                // get file size on webserver
                UInt64 size = DownloadSizeAdvisory;
                // Without an advisory size, a HEAD request is sent. It returns 0 when offline or
                // on failure, which selects the signature-only branch.
                if (size == 0)
                {
                    size = GetFileSizeFromServer(RemoteFileUrl);
                }

                if (size == LOCAL_FILE_SIZE_VALID_BUT_NOT_CHECKED)
                {
                    // size could not be checked, rely on the signature alone
                    if (FileValidator.VerifyHPSignature(LocalfilePath))
                    {
                        isValid = true;
                    }
                    else
                    {
                        // delete the file as it is tampered with
                        AttemptToDeleteFile(GetFileInfo());
                    }
                }
                else
                {
                    try
                    {
                        info = GetFileInfo();
                        // An exception here, such as GetFileInfo returning null, is caught below
                        // and leaves the file invalid.
                        if (size == (UInt64)info.Length)
                        {
                            // check the signature
                            if (FileValidator.VerifyHPSignature(LocalfilePath))
                            {
                                DownloadSize = size;
                                if (OnDownloadSizeRetrieved != null)
                                    OnDownloadSizeRetrieved(this, null);

                                isValid = true;
                            }
                            else
                            {
                                // delete the file as it is tampered with
                                AttemptToDeleteFile(GetFileInfo());
                            }
                        }
                        else
                        {
                            // delete the file if it exists since we need new one
                            AttemptToDeleteFile(GetFileInfo());
                        }
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("isValidFile exception getting local file size: " + ex.Message, LogUtil.IndentType.None);
                    }
                }
                // info is set only on the size branch. This deletes an invalid file there once
                // more, in case the earlier attempt did not remove it.
                if (!isValid && info != null)
                {
                    AttemptToDeleteFile(info);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Makes up to 30 attempts with no pause between them. Each clears attributes such as
        /// read-only, deletes the file and waits for the path to disappear. A null argument throws
        /// on every attempt and is swallowed, so nothing is deleted.
        /// </summary>
        private void AttemptToDeleteFile(FileInfo fileInfoObj)
        {
            int loopCount = 0;
            do
            {
                try
                {
                    fileInfoObj.Attributes = FileAttributes.Normal;
                    fileInfoObj.Delete();

                    // Waits up to about 3 seconds for a pending delete to finish; a cancel breaks
                    // out at once.
                    int waitCount = 0;
                    while (File.Exists(LocalfilePath) && waitCount++ < 300)
                    {
                        if (IsCancelled)
                            break;
                        Thread.Sleep(10);
                    }

                    break;
                }
                catch (Exception)
                {

                }

                if (IsCancelled)
                    break;

                loopCount++;
            } while (loopCount < 30);
        }
        /// <summary>
        /// Asks the server for the file's Content-Length with a HEAD request through the configured
        /// or default proxy. It returns 0 when there is no connection, the URL is empty or any
        /// exception occurs. A response without a length reports -1, which the cast turns into
        /// ulong.MaxValue.
        /// </summary>
        public UInt64 GetFileSizeFromServer(string RemoteFileUrl, string UserAgent = null)
        {
            UInt64 size = 0;
            if (WebUtil.IsInternetConnected() && !string.IsNullOrEmpty(RemoteFileUrl))
            {
                try
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("obtaining file size from server", LogUtil.IndentType.None);
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("URL=" + RemoteFileUrl, LogUtil.IndentType.None);
                    // ftp URLs are queried over http, because only http requests can be cast to
                    // HttpWebRequest and sent as HEAD.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RemoteFileUrl.Replace("ftp://", "http://"));
                    string proxyPath = SharedCommon.ProxyString;

                    if (string.IsNullOrEmpty(proxyPath))
                    {
                        request.Proxy = WebRequest.DefaultWebProxy;
                    }
                    else
                    {
                        request.Proxy = new WebProxy(proxyPath, true);
                    }
                    request.Method = "HEAD";
                    request.Credentials = CredentialCache.DefaultCredentials;

                    if (UserAgent != null)
                    {
                        request.UserAgent = UserAgent;
                    }

                    // Timeout is in milliseconds, so the request gives up after 10 seconds.
                    request.Timeout = 10000;    // can only decrease this for LAN sites (for example 3000)
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    size = (UInt64)response.ContentLength;
                    response.Close();
                    return size;
                }
                catch (Exception ex)
                {
                    // Unlike most logging here, this is written even when debug mode is off.
                    LogUtil.LogDebugMessage("GetFileSizeFromServer Exception = " + ex.Message, LogUtil.IndentType.None);
                    return 0;
                }
            }
            return size;
        }
        #endregion private functions

        #region FTP Tracking
        /// <summary>
        /// Code reported by SendFTPTracking. Values seen here are "0" for no error, "-1" for no
        /// disk space, "-2" for a cancel, an HTTP status number or name, and a BITS error code.
        /// </summary>
        private string ErrorCode = "";
        /// <summary>
        /// Sends a HEAD request to the download URL with the jobId, a status parameter and the
        /// tracking data, when a connection is available. Request failures are logged and otherwise
        /// ignored, and the lock lets only one report from this instance run at a time.
        /// </summary>
        private void SendFTPTracking(string errorCode)
        {
            lock (locker)
            {
                if (WebUtil.IsInternetConnected())
                {
                    try
                    {
                        string remotefile = RemoteFileUrl + "?jobId=" + _downloadGUID + "&status=" + errorCode + FtpTrackingInfo;
                        // An ftp URL is reported over http, as GetFileSizeFromServer asks for its size.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(remotefile.Replace("ftp://", "http://"));
                        string proxyPath = SharedCommon.ProxyString;

                        if (string.IsNullOrEmpty(proxyPath))
                        {
                            request.Proxy = WebRequest.DefaultWebProxy;
                        }
                        else
                        {
                            request.Proxy = new WebProxy(proxyPath, true);
                        }
                        request.Method = "HEAD";
                        request.Credentials = CredentialCache.DefaultCredentials;
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("SendFTPTracking for error = " + remotefile, LogUtil.IndentType.None);

                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        response.Close();
                    }
                    catch (WebException ex)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("SendFTPTracking Exception = " + ex.Message, LogUtil.IndentType.None);
                    }
                }
            }
        }
        /// <summary>
        /// Per instance, so reports from different downloaders are not serialised with each other.
        /// </summary>
        private object locker = new object();
        #endregion FTP Tracking

        #region IDisposable implementation

        /// <summary>
        /// No finalizer is declared here, so suppressing finalization only matters for subclasses
        /// that add one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the poll timer and the WebClient are released here. Setting TimerSync first makes
        /// any tick that starts during disposal return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (jobTimer != null)
            {
                TimerSync = true;
                jobTimer.Stop();
                jobTimer.Dispose();
                jobTimer = null;
            }

            if (webclient != null)
            {
                webclient.Dispose();
                webclient = null;
            }
        }

        #endregion
    }
}
