using System;
using System.IO;
using Microsoft.Win32;

namespace MitaLia
{
    /// <summary>
    /// Debug log, MitaLia.log in the temp folder, written only while the Debug setting is on.
    /// </summary>
    internal static class LogUtil
    {
        internal enum IndentType
        {
            None
        }

        private static readonly object _lock = new object();

        private static readonly string _logFilePath = Path.Combine(Path.GetTempPath(), "MitaLia.log");

        /// <summary>
        /// Read once: the DWORD Debug under the HPActiveSupport key is nonzero.
        /// </summary>
        internal static readonly bool IsDebug = ReadDebugSetting();

        private static bool ReadDebugSetting()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"HP\HPActiveSupport"))
                {
                    return key != null && Convert.ToInt32(key.GetValue("Debug", 0)) != 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends a time-stamped line when IsDebug is on; never throws.
        /// </summary>
        internal static void LogDebugMessage(string message, IndentType indent = IndentType.None)
        {
            if (!IsDebug)
            {
                return;
            }
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
