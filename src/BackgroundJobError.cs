/*
 * COM interop declarations for the Windows Background Intelligent Transfer Service. They cover
 * native enums plus the callback, error and file interfaces through which a download job reports
 * completion, failures and per-file details. Enum members take their numeric values from
 * declaration order, and interface methods map to vtable slots in order. So nothing here may be
 * reordered or have members inserted.
 */
using System;
using System.Runtime.InteropServices;

namespace MitaLia
{
    /// <summary>
    /// Implicit values 0 to 3 follow declaration order and must match the native priority values.
    /// </summary>
    internal enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND,
        BG_JOB_PRIORITY_HIGH,
        BG_JOB_PRIORITY_NORMAL,
        BG_JOB_PRIORITY_LOW
    }

    internal enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD
    }

    /// <summary>
    /// Values 0 to 8 come only from declaration order and must line up with the native job states.
    /// </summary>
    internal enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED,
        BG_JOB_STATE_CONNECTING,
        BG_JOB_STATE_TRANSFERRING,
        BG_JOB_STATE_SUSPENDED,
        BG_JOB_STATE_ERROR,
        BG_JOB_STATE_TRANSIENT_ERROR,
        BG_JOB_STATE_TRANSFERRED,
        BG_JOB_STATE_ACKNOWLEDGED,
        BG_JOB_STATE_CANCELLED
    }

    internal enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE,
        BG_ERROR_CONTEXT_UNKNOWN,
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER,
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION,
        BG_ERROR_CONTEXT_LOCAL_FILE,
        BG_ERROR_CONTEXT_REMOTE_FILE,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT
    }

    internal enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG,
        BG_JOB_PROXY_USAGE_NO_PROXY,
        BG_JOB_PROXY_USAGE_OVERRIDE
    }

    /// <summary>
    /// Implemented on the managed side so the service can call in. JobTransferred signals that the
    /// job's files have arrived, and JobError passes the job with an error object. JobModification
    /// reports other changes.
    /// </summary>
    [ComImport]
    [Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyCallback
    {
        void JobTransferred([MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob);

        void JobError([MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob,
            [MarshalAs(UnmanagedType.Interface)] IBackgroundCopyError pError);

        void JobModification([MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob, UInt32 dwReserved);
    }

    #region Interop assembly

    [ComImport]
    [Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyError
    {
        /// <summary>
        /// pCode is the failing HRESULT marshaled into an int, and pContext tells which part of the
        /// transfer failed.
        /// </summary>
        void GetError(
            out BG_ERROR_CONTEXT pContext,
            [MarshalAs(UnmanagedType.Error)] out int pCode);

        void GetFile(
            [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile pVal);

        /// <summary>
        /// LanguageId selects the language of the returned description text.
        /// </summary>
        void GetErrorDescription(
            UInt32 LanguageId,
            [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);

        void GetErrorContextDescription(
            UInt32 LanguageId,
            [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);

        void GetProtocol(
            [MarshalAs(UnmanagedType.LPWStr)] out string pProtocol);
    }

    [ComImport]
    [Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyFile
    {
        void GetRemoteName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void GetLocalName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void GetProgress(out _BG_FILE_PROGRESS pVal);
    }
    #endregion
}
