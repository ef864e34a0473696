/*
 * Declares the COM surface of the Background Intelligent Transfer Service (BITS), which downloads
 * files in the background. Creating BackgroundCopyManager gives the service object, which is used
 * through IBackgroundCopyManager: CreateJob returns a job and its GUID, and GetJob finds that job
 * again by the same GUID. A BITS job is filled with AddFile, started with Resume and watched
 * through GetState and GetProgress. It ends with Complete, which puts the files under their local
 * names, or with Cancel. The structs copy the native layouts that GetProgress and GetTimes fill
 * in.
 */
using System;
using System.Runtime.InteropServices;

namespace MitaLia
{
    /// <summary>
    /// The Background Intelligent Transfer Service's manager; creating it fails where BITS does
    /// not exist.
    /// </summary>
    [ComImport]
    [Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    internal class BackgroundCopyManager
    {
    }

    /// <summary>
    /// Members follow the native vtable order, up to the last one used.
    /// </summary>
    [ComImport]
    [Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyManager
    {
        /// <summary>
        /// The new job starts suspended. pJobId is the key that GetJob takes to reopen the job,
        /// because BITS keeps jobs beyond the life of the process.
        /// </summary>
        void CreateJob(
            [MarshalAs(UnmanagedType.LPWStr)] string DisplayName,
            BG_JOB_TYPE Type,
            out Guid pJobId,
            [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);

        /// <summary>
        /// Throws a COMException when no such job can be found, as after Complete or Cancel has
        /// removed it.
        /// </summary>
        void GetJob(
            ref Guid jobID,
            [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
    }

    /// <summary>
    /// Members follow the native vtable order, up to the last one used.
    /// </summary>
    [ComImport]
    [Guid("37668D37-507E-4160-9316-26306D150B12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyJob
    {
        /// <summary>
        /// Each call goes to a vtable slot by its position. Keep AddFileSet even if it is never
        /// called, because dropping it would shift every later method by one slot.
        /// </summary>
        void AddFileSet(UInt32 cFileCount, IntPtr pFileSet);

        void AddFile(
            [MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl,
            [MarshalAs(UnmanagedType.LPWStr)] string LocalName);

        void EnumFiles([MarshalAs(UnmanagedType.Interface)] out object pEnum);

        void Suspend();

        void Resume();

        void Cancel();

        /// <summary>
        /// Until Complete, the downloaded data sits in temporary files and nothing appears under
        /// the local names given to AddFile.
        /// </summary>
        void Complete();

        void GetId(out Guid pVal);

        /// <summary>
        /// The out parameter sets this apart from object.GetType(), which takes none, so both can
        /// be called on a job reference.
        /// </summary>
        void GetType(out BG_JOB_TYPE pVal);

        /// <summary>
        /// BytesTotal reads as UInt64.MaxValue until BITS knows the size. A percentage computed
        /// from it must check for that value first.
        /// </summary>
        void GetProgress(out _BG_JOB_PROGRESS pVal);

        void GetTimes(out _BG_JOB_TIMES pVal);

        void GetState(out BG_JOB_STATE pVal);

        void GetError([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyError ppError);

        void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);

        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);

        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void SetPriority(BG_JOB_PRIORITY Val);

        void GetPriority(out BG_JOB_PRIORITY pVal);

        void SetNotifyFlags(UInt32 Val);

        void GetNotifyFlags(out UInt32 pVal);

        void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object Val);

        void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] out object pVal);

        void SetMinimumRetryDelay(UInt32 Seconds);

        void GetMinimumRetryDelay(out UInt32 Seconds);

        /// <summary>
        /// In seconds: a job in a transient error with no progress for this long moves to the error
        /// state.
        /// </summary>
        void SetNoProgressTimeout(UInt32 Seconds);

        void GetNoProgressTimeout(out UInt32 Seconds);

        void GetErrorCount(out UInt32 Errors);

        /// <summary>
        /// The two lists are read only with the override usage. For the other usages they must be
        /// null.
        /// </summary>
        void SetProxySettings(
            BG_JOB_PROXY_USAGE ProxyUsage,
            [MarshalAs(UnmanagedType.LPWStr)] string ProxyList,
            [MarshalAs(UnmanagedType.LPWStr)] string ProxyBypassList);
    }

    /// <summary>
    /// Sequential layout keeps the native order: two eight-byte counts, then two four-byte counts.
    /// GetProgress's out parameter can then be filled directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct _BG_JOB_PROGRESS
    {
        public UInt64 BytesTotal;
        public UInt64 BytesTransferred;
        public UInt32 FilesTotal;
        public UInt32 FilesTransferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct _BG_FILE_PROGRESS
    {
        public UInt64 BytesTotal;
        public UInt64 BytesTransferred;
        /// <summary>
        /// A native BOOL is four bytes, so Completed is an Int32 in which any nonzero value means
        /// true.
        /// </summary>
        public Int32 Completed;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct _BG_JOB_TIMES
    {
        /// <summary>
        /// Each FILETIME splits one 64-bit tick count into two 32-bit halves. Shift the high half
        /// left by 32 bits, add the low half and pass the sum to DateTime.FromFileTimeUtc.
        /// TransferCompletionTime stays zero until the transfer ends.
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ModificationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME TransferCompletionTime;
    }
}
