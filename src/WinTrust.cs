/*
 * Checks a file's Authenticode signature with WinVerifyTrust and the generic verify action, then
 * accepts the file only if the signing certificate's subject passes
 * ServerCertificateValidationScope.IsVendorSubject. The path goes into unmanaged memory as a
 * WINTRUST_FILE_INFO, which WINTRUST_DATA points to, and that memory is freed after the call
 * whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MitaLia
{
    /// <summary>
    /// Authenticode check of a file through WinVerifyTrust.
    /// </summary>
    internal static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// A class, so StructureToPtr can copy it, with a native copy of the path string, into the
        /// buffer that WINTRUST_DATA.pFile points to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        /// <summary>
        /// Passed as a class, so WinVerifyTrust receives a pointer to it; the defaults ask for no
        /// UI, a file and no state kept between calls, so no closing call is needed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = WTD_UI_NONE;
            public uint fdwRevocationChecks = WTD_REVOKE_NONE;
            public uint dwUnionChoice = WTD_CHOICE_FILE;
            public IntPtr pFile;
            public uint dwStateAction = WTD_STATEACTION_IGNORE;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust accepts the file's signature and its signer is the
        /// vendor; false on any failure, also where wintrust.dll does not exist.
        /// </summary>
        internal static bool VerifyHPSignature(string path)
        {
            IntPtr fileInfo = IntPtr.Zero;
            try
            {
                fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(new WINTRUST_FILE_INFO { pcwszFilePath = path }, fileInfo, false);
                // The hwnd -1 means no interactive user; any nonzero result is a failed check.
                if (WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, new WINTRUST_DATA { pFile = fileInfo }) != 0)
                {
                    return false;
                }
                // The signer certificate is read only after the signature has verified.
                return ServerCertificateValidationScope.IsVendorSubject(X509Certificate.CreateFromSignedFile(path).Subject);
            }
            catch (Exception ex)
            {
                LogUtil.LogDebugMessage("VerifyHPSignature failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (fileInfo != IntPtr.Zero)
                {
                    // This frees the native path string that StructureToPtr allocated, before the
                    // buffer itself is freed.
                    Marshal.DestroyStructure(fileInfo, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeCoTaskMem(fileInfo);
                }
            }
        }
    }
}
