/*
 * Holds process-wide static settings and helpers shared by the scan and install code. Service
 * arguments such as the scan mode and the serial number to scan are set once and read anywhere.
 * Several properties are computed on every read, among them the product values looked up in the
 * per-device data for SerialNumberToScan, so that serial number has to be set before they are
 * used. Other members build registry and file paths, read the OS version, convert strings to and
 * from SecureString, create a restore point through WMI and run work on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MitaLia
{
    internal class SharedCommon
    {

        #region Service Arguments

        internal static bool IsAppCancelled
        {
            // Reads and writes the private _IsAppCancelled field, so there is a single flag for
            // the whole process.
            get { return _IsAppCancelled; }
            set { _IsAppCancelled = value; }
        }
        internal static bool IsRebootMode
        {
            get;
            set;
        }

        internal static ScanType ScanMode
        {
            get;
            set;
        }
        internal static string SerialNumberToScan
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Holds AutoScanStep.Scan until something assigns another step.
        /// </summary>
        internal static AutoScanStep AutoStep { get; set; } = AutoScanStep.Scan;

        #region run-time properties : for drivers scan and install

        /// <summary>
        /// Read in a form like "en-us": Language takes the first two characters and Country
        /// everything from the fourth on, so both need a Locale of at least three characters.
        /// </summary>
        internal static string Locale
        {
            get;
            set;
        }

        internal static bool IsBidirectionalLanguage
        {
            get
            {
                // A null Locale throws inside the try and yields false instead of an exception;
                // "ar-sa" and "he-il" give true.
                try
                {
                    return Locale.StartsWith("ar") || Locale.StartsWith("he");
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static string Country
        {
            get
            {

                // For "fr-ca" this returns "ca"; unlike Language, the case is kept as stored.
                return Locale.Substring(3);
            }
        }

        internal static string Language
        {
            get
            {
                String CurLanguage = Locale.Substring(0, 2).ToLower();
                string CurCountry = Locale.Substring(3).ToLower();
                String returnlanguage = CurLanguage;
                // Only the country picks the Chinese variants: a cn country gives "zh-hans", tw or
                // hk gives "zh-hant", whatever the language part; every other locale keeps its
                // lowercased two-letter language, so "EN-US" gives "en".
                switch (CurCountry)
                {
                    // handle some special countries
                    case "cn":
                        returnlanguage = "zh-hans";
                        break;
                    case "tw":
                        returnlanguage = "zh-hant";
                        break;
                    case "hk":
                        returnlanguage = "zh-hant";
                        break;
                }
                return returnlanguage;
            }
        }

        internal static string Client
        {
            get;
            set;
        }

        internal static string OptinString
        {
            get;
            set;
        }

        internal static string InstallLevel
        {
            get;
            set;
        }

        internal static int ScanDayofWeekSetting
        {
            get;
            set;
        }

        internal static int ScanTimeSetting
        {
            get;
            set;
        }

        internal static DateTime CurrentDeviceLastCheck
        {
            get;
            set;
        }

        internal static string LastCheck
        {
            get;
            set;
        }

        internal static string NextCheck
        {
            get;
            set;
        }

        internal static string SysID
        {
            get
            {
                string asrSysID = "";
                try
                {
                    // On 64-bit systems Set64BitPath puts Wow6432Node\ after Software\, so the
                    // 32-bit view of the key is read.
                    RegistryKey regHPASR = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"HP\HPActiveSupport");
                    if (regHPASR != null)
                    {
                        object sysidObj = regHPASR.GetValue("SysID");
                        regHPASR.Close();
                        asrSysID = (sysidObj == null) ? "" : sysidObj.ToString();
                    }
                }
                catch
                {
                    // ignore
                }
                // An absent key, an absent value and any exception in the registry read all end
                // here, and DeviceUtil supplies the ID instead.
                if (String.IsNullOrEmpty(asrSysID))
                {
                    asrSysID = DeviceUtil.GetSysID();
                }
                return asrSysID;
            }
        }

        internal static string WindowNTVersion
        {
            get
            {
                string platform = null;
                OperatingSystem os = Environment.OSVersion;

                var major = os.Version.Major;
                var minor = os.Version.Minor;
                try
                {
                    // Use WMI to work around the OS reporting a version number that doesn't match the actual OS version.
                    // Fallback to OS info if there any failures in WMI query.
                    var version = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>().Select(x => x.GetPropertyValue("Version")).First();
                    if (version != null)
                    {
                        // A Version such as "10.0.19045" yields major 10 and minor 0; the build
                        // part is not used.
                        var versionParts = version.ToString().Split('.');
                        major = Convert.ToInt32(versionParts[0]);
                        minor = Convert.ToInt32(versionParts[1]);
                    }
                }
                catch (Exception)
                {
                    //ignore
                }

                // The platform still comes from Environment.OSVersion even when the version
                // numbers came from WMI.
                switch (os.Platform)
                {
                    case PlatformID.Win32NT:
                        switch (major)
                        {
                            case 3:
                                platform = "Windows NT 3.51";
                                break;
                            case 4:
                                platform = "Windows NT 4.0";
                                break;
                            case 5:
                                // Major 5 with minor 0 is Windows 2000; any other minor, such as
                                // 5.1 or 5.2, is reported as Windows XP.
                                platform = (minor == 0 ? "Windows 2000" : "Windows XP");
                                break;
                            default:
                                // Newer versions are reported by number, e.g. major 6 and minor 1
                                // give "Windows NT 6.1".
                                platform = "Windows NT " + major + "." + minor;
                                break;
                        }
                        break;
                    default:
                        platform = os.ToString();
                        break;
                }
                return platform;
            }
        }

        internal static bool IsInstalling
        {
            get;
            set;
        }

        internal static bool IsInstallHappened
        {
            get;
            set;
        }

        internal static string ProductType
        {
            get
            {
                // Looked up again on every read for the device SerialNumberToScan names; nothing
                // is cached.
                return DeviceUtil.GetDeviceKeyValue("ProductType", SerialNumberToScan);
            }

        }

        internal static string ProductImage
        {
            get
            {
                string productImage = DeviceUtil.GetDeviceKeyValue("ImageLink", SerialNumberToScan);
                // ImageLink wins; LgImgUri is read only when ImageLink is null or empty.
                if (string.IsNullOrEmpty(productImage))
                {
                    productImage = DeviceUtil.GetDeviceKeyValue("LgImgUri", SerialNumberToScan);
                }
                return productImage;
            }
        }

        internal static string DeviceImagePath
        {
            get;
            set;
        }

        internal static string ProductLine
        {
            get
            {
                return DeviceUtil.GetDeviceKeyValue("ProductLineCode", SerialNumberToScan);
            }

        }

        internal static string ProductNumber
        {
            get
            {
                string productNumber = DeviceUtil.GetDeviceKeyValue("ProductNumber", SerialNumberToScan);
                if (String.IsNullOrEmpty(productNumber))
                {
                    // The WMI value is used only when the per-device value is null or empty.
                    productNumber = DeviceUtil.GetProductNumberFromWMI();
                }

                // Some product numbers have "#..." endings, in that case remove the unneeded characters.
                int i = productNumber.IndexOf("#");
                // Only a '#' after the first character cuts: "ABC12#XYZ" becomes "ABC12", while a
                // string with no '#', or one starting with it, is returned whole.
                if (i > 0)
                {
                    productNumber = productNumber.Substring(0, i);
                }

                return productNumber;
            }
        }

        internal static bool SystemRestoreEnabled
        {
            get
            {
                   RegistryKey systemRestoreKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore");
                   object RestorePointCreationFrequency = systemRestoreKey.GetValue("RPSessionInterval") ?? "";
                   systemRestoreKey.Close();

                // The test is a substring match on the value's text: "1" or "10" count as enabled,
                // while "0" or a missing value, read as "", do not.
                if (!RestorePointCreationFrequency.ToString().Contains("1"))
                {
                    return false;
                }
                return true;
            }
        }

        internal static DateTime? LastUpdateFileChangeDate
        {
            get
            {
                DateTime? lastUpdatedDate = null;
                if (File.Exists(UPDATE_FILE_PATH))
                {
                    // GetLastWriteTime gives local time; null means the update file does not exist
                    // yet.
                    lastUpdatedDate = File.GetLastWriteTime(UPDATE_FILE_PATH);
                }
                return lastUpdatedDate;
            }
        }

        #endregion

        #region UI run-time properties

        /// <summary>
        /// Fixed once at type initialization from the machine-wide common application data folder,
        /// not a per-user folder.
        /// </summary>
        internal static string HPNC_PATH =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HP\HP Support Framework\Resources\HPNetworkCheck\HPNetworkCheck.exe";

        internal static string SessionID
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so null is a third state apart from true and false.
        /// </summary>
        internal static bool? AutoInstall
        {
            get;
            set;
        }

        internal static string ShowPopup
        {
            get;
            set;
        }

        internal static string ProxyString
        {
            get
            {
                // The lookup runs once and its result is cached in _proxy; a null result is not
                // cached, so the next read tries again.
                if (_proxy == null)
                {
                    _proxy = WebUtil.GetIEProxyForCurrentUser();
                }
                return _proxy;
            }
        }

        #endregion

        /// <summary>
        /// Contains directories of update.json and UpdatesLight.json, and is created by Detector after one scan is finished.
        /// </summary>
        internal static string DEVICE_FOLDER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HP\HP Support Framework\Devices\";
        /// <summary>
        /// Contains updates' informations, generated after one scan. Structure can be reviewed in Update class.
        /// </summary>
        internal static String UPDATE_FILE_PATH = DEVICE_FOLDER_PATH + "\\Updates.json";
        /// <summary>
        /// Contains all the links of device images, generated after one scan.
        /// </summary>
        internal static String UPDATE_SIMPLE_FILE_PATH = DEVICE_FOLDER_PATH + "\\UpdatesLight.json";

        /// <summary>
        /// Cancel update scan or update installing flag - used to indicate to user.
        /// </summary>
        private static bool _IsAppCancelled;

        #region to be deleted

        internal const string FTP_SERVER = "ftp.vendor.example";

        internal const string MD5_URL = "https://support.vendor.example/core-services/checksum/%country%/%lang%/%itemid%";

        internal const string SSF_URL = "https://diagnostics.vendor.example/ediags";

        internal static string REBOOT_TASK_NAME = "PC Health Analysis Restart";

        // Default update retry count for when checksum verification fails
        internal const int UPDATE_INSTALL_RETRY_COUNT = 3;

        internal const int UPDATE_INSTALL_TIMEOUT = 1800000; // 30 minutes set as max install time 

        /// <summary>
        /// Cache behind ProxyString; null means not looked up yet, or the last lookup gave null.
        /// </summary>
        private static string _proxy;

        #endregion

        #region Private Helper Methods
        internal static string Set64BitPath()
        {
            // Every registry path in this class builds on this prefix: "Software\" then
            // "Wow6432Node\" on 64-bit systems, or "Software\" directly elsewhere.
            if (!Is64BitSystem)
            {
                return string.Empty;
            }

            return @"Wow6432Node\";
        }

        private static bool Is64BitSystem
        {
            get
            {
                // Detected by the presence of notepad.exe under syswow64 on the system drive, not
                // by process or OS bitness. Where the system directory is empty (Mono off Windows)
                // there is no system drive, so no syswow64.
                return Environment.SystemDirectory.Length > 0 && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\syswow64\notepad.exe");
            }
        }

        internal static SecureString StringToSecureString(string str)
        {
            //if no string to convert return null
            try
            {
                // Null and empty input both give null rather than an empty SecureString, so
                // callers must handle null.
                if (!String.IsNullOrEmpty(str))
                {
                    SecureString strSecured = new SecureString();
                    Array.ForEach(str.ToCharArray(), strSecured.AppendChar);
                    // From here on the SecureString is read-only, and further AppendChar calls
                    // throw.
                    strSecured.MakeReadOnly();
                    return strSecured;
                }
                return null;
            }
            catch (Exception e)
            {
                // The error is logged only when debug logging is on; the caller gets null either
                // way.
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in StringToSecureString: "+e.Message);
                }
                return null;
            }
        }

        internal static string SecureStringToString(SecureString secureString)
        {
            IntPtr secureStringPointer = IntPtr.Zero;
            try
            {
                if (secureString != null)
                {
                    // The characters go into an unmanaged Unicode buffer and from there into an
                    // ordinary managed string; the finally block zeroes and frees the unmanaged
                    // buffer once the return value has been built.
                    secureStringPointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                    return Marshal.PtrToStringUni(secureStringPointer);
                }
                // A null input gives an empty string, not null.
                return string.Empty;
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in SecureStringToString: " + e.Message);
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("StackTrace: " + e.StackTrace);
                }
                return string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(secureStringPointer);
            }
        }

        internal static bool CreateRestorePoint(string description)
        {
            try
            {
                // Works through the WMI SystemRestore class in the root\default namespace of the
                // local machine.
                ManagementScope managementScope = new ManagementScope(@"\\localhost\root\default");
                ManagementPath managementPath = new ManagementPath("SystemRestore");
                ObjectGetOptions objectGetOptions = new ObjectGetOptions();

                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, objectGetOptions))
                {
                    try
                    {
                        // Parameters are set on the object GetMethodParameters returns, and
                        // InvokeMethod then passes that object to the WMI method.
                        ManagementBaseObject managementBaseObject = managementClass.GetMethodParameters("CreateRestorePoint");
                        managementBaseObject["Description"] = description;
                        managementBaseObject["RestorePointType"] = 0;
                        managementBaseObject["EventType"] = 100;
                        // Any WMI failure, including missing rights, comes back as false rather than
                        // an exception; a refusal, such as System Restore being off, comes back as a
                        // nonzero ReturnValue.
                        ManagementBaseObject outParams = managementClass.InvokeMethod("CreateRestorePoint", managementBaseObject, null);
                        return Convert.ToUInt32(outParams["ReturnValue"]) == 0;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // The outer catch covers failures while binding the WMI class itself, before any
                // method call.
                return false;
            }
        }

        internal static void UpdateUI(Action method)
        {
            // Invoke blocks the caller until the action has run on the UI thread, so whatever it
            // sets is in place when this returns; Application.Current has to exist.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, method);
        }

        /// <summary>
        /// Built on every read from the same prefix as the key SysID reads, with Devices appended.
        /// </summary>
        internal static string DeviceKeyPath { get { return @"Software\" + SharedCommon.Set64BitPath() + @"HP\HPActiveSupport\Devices"; } }

        #endregion

        /// <summary>
        /// Days of the weekly scan, counted from Sunday as UpdateOptions stores them.
        /// </summary>
        internal enum DayOfWeek
        {
            /// <summary>
            /// Inside SharedCommon this nested enum hides System.DayOfWeek; its numbering from
            /// Sunday as 0 to Saturday as 6 matches System.DayOfWeek, so a cast between the two
            /// keeps the day.
            /// </summary>
            Sunday = 0,
            Monday,
            Tuesday,
            Wednesday,
            Thursday,
            Friday,
            Saturday
        }
    }
}
