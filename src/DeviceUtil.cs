/*
 * Reads identity and hardware facts about the machine from values under SharedCommon.DeviceKeyPath
 * in HKEY_LOCAL_MACHINE and from WMI queries through System.Management. The current PC's serial
 * number comes from the registry, or from WMI when the registry has none, and is then kept in a
 * static field. GetDeviceKeyValue uses that cached serial to choose between the root key and a
 * per-serial subkey, and GetSerialNumberList lists those subkeys. Most lookups catch exceptions
 * and return an empty string or a default instead of throwing. GetDefaultImagePath maps the
 * configured product type to an image resource and asks WMI about the chassis only when the type
 * is unrecognised.
 */
using System;
using System.Linq;
using System.Management;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MitaLia
{
    /// <summary>
    /// DeviceUtil class
    /// </summary>
    class DeviceUtil
    {
        // the SN for the current PC. Lets cache it for later
        private static string _currentPCsn = null;       
        
        /// <summary>
        /// Retrieves the stored device value
        /// </summary>
        /// <param name="name">Value Name</param>
        /// <param name="sn">Serial Number</param>
        /// <returns>Device Value</returns>
        public static string GetDeviceKeyValue(string name, string sn)
        {
            // The machine's own values sit directly under DeviceKeyPath, while other devices are
            // stored in a subkey named by their serial number; comparing sn with the cached
            // current serial picks which key to open. For example, if the current serial is
            // ABC123, sn ABC123 reads DeviceKeyPath itself and sn XYZ789 reads
            // DeviceKeyPath\XYZ789.
            try
            {
                RegistryKey key = null;
                if (sn == DeviceUtil.GetCurrentPCSerialNumber())
                {
                    key = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath + "\\" + sn);
                }

                if (key != null)
                {
                    // A missing value gives null, which becomes an empty string, so callers cannot
                    // tell a missing key, a missing value and an empty value apart; an exception
                    // while opening or reading also ends in an empty string.
                    object devValue = key.GetValue(name);
                    key.Close();
                    return (devValue != null) ? devValue.ToString() : "";
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                // DO NOT CATCH AND ERROR OUT - service may not have updated the registry yet
            }
            return "";
        }

        /// <summary>
        /// Retrieve serial number for the running PC.
        /// We assume that the agent service stores the SN in the registry
        /// so that we don't have to spend valuable time querying WMI.
        /// </summary>
        public static string GetCurrentPCSerialNumber()
        {
            // The cache counts as unset while empty, so a machine whose serial cannot be found
            // repeats the registry and WMI lookups on every call, while a found serial is looked
            // up only once per process. Setting the field to an empty string first means an
            // exception during the lookup still returns an empty string rather than null.
            if (string.IsNullOrEmpty(_currentPCsn))
            {
                _currentPCsn = "";
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);                                                        
                    if (key != null)
                    {
                        // The registry value is preferred; the WMI lookup below runs only when the
                        // key or its SerialNumber value is missing or empty.
                        object serialNumber = key.GetValue("SerialNumber");
                        key.Close();
                        _currentPCsn = (serialNumber != null) ? serialNumber.ToString() : "";
                    }

                    // if the registry does not contain the key then try the WMI for better luck.
                    if (string.IsNullOrEmpty(_currentPCsn))
                    {
                        _currentPCsn = DeviceUtil.GetSerialNumberFromWMI();
                    }
                }
                catch
                {
                    // DO NOT CATCH AND ERROR OUT - service may not have updated the registry yet                   
                }
            }
            return _currentPCsn;
        }
       
        /// <summary>
        /// Get PC's Sysid
        /// </summary>
        /// <returns>System Id</returns>
        public static string GetSysID()
        {
            // Every Win32_BaseBoard row with a non-blank Product overwrites sysID, so with several
            // rows the last one wins, and no rows leaves an empty string. The inner catch covers
            // enumerating the results and the outer one creating the searcher; both log only in
            // debug mode.
            string sysID = string.Empty;
            try
            {
                using (var winMgmtSearcher = new ManagementObjectSearcher("Select * from Win32_BaseBoard"))
                {
                    try
                    {
                        foreach (ManagementObject WmiObject in winMgmtSearcher.Get())
                        {
                            if ((WmiObject["Product"] != null) && (!string.IsNullOrEmpty(WmiObject["Product"].ToString().Trim())))
                            {
                                sysID = WmiObject["Product"].ToString().Trim();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("[GetSysIDFromWMI()] Excception: " + ex.Message, LogUtil.IndentType.None); }
                    }
                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("GetSysID() - Exception: " + e.Message, LogUtil.IndentType.None); }
            }
            return sysID;
        }


        /// <summary>
        /// Get PC's ProductNumber, first try Win32_ComputerSystemProduct's SKUNumber, 
        /// and then try MS_SystemInformation's SystemSKU
        /// </summary>
        /// <returns>Product Number</returns>
        public static string GetProductNumberFromWMI()
        {
            // The trimmed SKUNumber of the first Win32_ComputerSystemProduct row that has a
            // non-blank one is returned. The MS_SystemInformation query in root\wmi runs inside
            // the loop, for a row whose SKUNumber is blank, and returns the first non-blank
            // SystemSKU; if none is found the loop moves on. When the product query returns no
            // rows, the fallback never runs and the result is an empty string.
            try
            {
                using (var win32ComputerSystemProductSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject WmiObject in win32ComputerSystemProductSearcher.Get())
                    {
                        if ((WmiObject["SKUNumber"] != null) && (!string.IsNullOrEmpty(WmiObject["SKUNumber"].ToString().Trim())))
                        {
                            return WmiObject["SKUNumber"].ToString().Trim();
                        }
                        using (var msSystemInformationSearcher = new ManagementObjectSearcher(@"root\wmi", "Select * from MS_SystemInformation"))
                        {
                            foreach (ManagementObject msSystemInformationWmiObject in msSystemInformationSearcher.Get())
                            {
                                if ((msSystemInformationWmiObject["SystemSKU"] != null) && (!string.IsNullOrEmpty(msSystemInformationWmiObject["SystemSKU"].ToString().Trim())))
                                {
                                    return msSystemInformationWmiObject["SystemSKU"].ToString().Trim();
                                }
                            }
                        }
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("exception in GetProductNumberFromWMI: " + e.Message, LogUtil.IndentType.None); }
                return "";
            }
        }

        /// <summary>
        /// Get UUID from Win32_ComputerSystemProduct's UUID
        /// </summary>
        /// <returns>Product UUID</returns>
        public static string GetUUIDFromWMI()
        {
            try
            {
                using (var win32ComputerSystemProductSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject WmiObject in win32ComputerSystemProductSearcher.Get())
                    {
                        // The first row with a non-null UUID decides the result even if it is
                        // blank after trimming; later rows are not examined.
                        if (WmiObject["UUID"] != null)
                        {
                            return WmiObject["UUID"].ToString().Trim();
                        }
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("exception in GetUUIDFromWMI: " + e.Message, LogUtil.IndentType.None); }
                return "";
            }
        }

        /// <summary>
        /// Retrieve serial number using WMI queries. This method tries the 2 possible ways to get the SN from WMI.
        /// Each individual WMI query is not guaranteed to return a SN from its WMI provider, thus we may need to
        /// run more than one WMI to get one.
        /// </summary>
        /// <returns>device sn</returns>
        private static string GetSerialNumberFromWMI()
        {
            // IdentifyingNumber is preferred; for a product row where it is blank, the Win32_BIOS
            // SerialNumber is tried, and the first non-blank value is returned trimmed. Because
            // the BIOS query is nested in the product loop, it runs once for each such row and
            // never runs when the product query returns nothing. An empty result makes
            // GetCurrentPCSerialNumber treat the serial as not found.
            try
            {
                // Best way: Win32_ComputerSystemProduct
                using (var win32ComputerSystemProductSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject WmiObject in win32ComputerSystemProductSearcher.Get())
                    {                        
                        if ((WmiObject["IdentifyingNumber"] != null) && (!string.IsNullOrEmpty(WmiObject["IdentifyingNumber"].ToString().Trim())))
                        {
                            return WmiObject["IdentifyingNumber"].ToString().Trim();                            
                        }

                        // 2nd way: Win32_BIOS
                        using (var win32BiosSearcher = new ManagementObjectSearcher("Select * from Win32_BIOS"))
                        {
                            foreach (ManagementObject biosWmiObject in win32BiosSearcher.Get())
                            {                                
                                if ((biosWmiObject["SerialNumber"] != null) && (!string.IsNullOrEmpty(biosWmiObject["SerialNumber"].ToString().Trim())))
                                {
                                    return biosWmiObject["SerialNumber"].ToString().Trim();                                    
                                }
                            }
                        }                        
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("exception in GetSerialNumberFromWMI: " + e.Message, LogUtil.IndentType.None); }
                return "";
            }
        }

        /// <summary>
        /// Get PC's SystemFamily
        /// </summary>
        /// <returns>System Family</returns>
        private static string GetProductLineCodeFromWMI()
        {
            // "UN" is returned unless a SystemFamily of at least 11 characters is found. From such
            // a value the characters at positions 9 and 10 are taken, so "ABCDEFGHIJK" yields
            // "JK", and a later qualifying row overwrites an earlier one. A null SystemFamily
            // makes ToString throw; the catch logs this and keeps the current result.
            string prodLine = "UN";
            string strWMIQuery = "Select SystemFamily from MS_SystemInformation";
            using (var survey = new ManagementObjectSearcher(@"root\wmi", strWMIQuery))
            {
                try
                {
                    foreach (ManagementObject familyObject in survey.Get())
                    {
                        string SystemFamily = familyObject["SystemFamily"].ToString();
                        if (!string.IsNullOrEmpty(SystemFamily) && SystemFamily.Length >= 11)
                        {
                            prodLine = SystemFamily.Substring(9, 2);
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (LogUtil.IsDebug) { LogUtil.LogDebugMessage("[GetProductLineCodeFromWMI()] Excception: " + exception.Message, LogUtil.IndentType.None); }
                }
            }
            return prodLine;
        }
        
        /// <summary>
        /// Determine if device is a notebook
        /// </summary>
        /// <returns>boolean value for device being a notebook</returns>
        public static bool IsNotebookProduct()
        {            
            try
            {
                // Only the first entry of each enclosure's ChassisTypes array is checked. A code
                // listed in the switch returns false at once, and any other code moves on to the
                // next enclosure. No rows, null ChassisTypes on every row, an empty array, a value
                // that is not a short array, or any other exception all end in true.
                short type = 0;
                string strWMIQuery = "Select ChassisTypes from Win32_SystemEnclosure";
                using (var winMgmtSearcher = new ManagementObjectSearcher(strWMIQuery))
                {                    
                    foreach (ManagementObject WmiObject in winMgmtSearcher.Get())
                    {
                        if (WmiObject["ChassisTypes"] != null)
                        {
                            type = (WmiObject["ChassisTypes"] as short[])[0];
                            switch (type)
                            {
                                case 0x00:
                                case 0x03:                                
                                case 0x04:                              
                                case 0x05:                              
                                case 0x06:                             
                                case 0x07:                              
                                case 0x0D:                            
                                case 0x0F:
                                case 0x23:                               
                                case 0x24:
                                    return false;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // This message is written whether or not LogUtil.IsDebug is set.
                LogUtil.LogDebugMessage("IsNotebookProduct - Exception: " + exception.Message, LogUtil.IndentType.None);
            }           
            return true;
        }

        /// <summary>
        /// Get device image path
        /// </summary>
        /// <returns>default image to use </returns>
        public static string GetDefaultImagePath()
        {
            string model;
            // ProductType is compared as a string, and "0" and "1" both give the printer image.
            // Any other value, including null, reaches the default branch, which picks the
            // notebook image unless WMI reports one of the chassis codes listed in
            // IsNotebookProduct; a WMI failure therefore also gives the notebook image.
            switch (SharedCommon.ProductType)
            {
                case "0":
                case "1":
                    model = "/MitaLia;component/Images/Printer.png"; //PrinterProduct
                    break;
                case "2":
                    model = "/MitaLia;component/Images/Notebook.png"; //NotebookProduct
                    break;
                case "3":
                    model = "/MitaLia;component/Images/Tablet.png"; //TabletProduct
                    break;
                case "4":
                    model = "/MitaLia;component/Images/Mobile.png"; //MobileProduct
                    break;
                case "5":
                    model = "/MitaLia;component/Images/Desktop.png"; //DesktopProduct
                    break;
                case "6":
                    model = "/MitaLia;component/Images/Monitor.png"; //MonitorProduct
                    break;
                case "7":
                    model = "/MitaLia;component/Images/Scanner.png"; //ScannerProduct
                    break;
                case "8":
                    model = "/MitaLia;component/Images/Calculator.png"; //CalculatorProduct
                    break;
                default:
                    if (IsNotebookProduct())
                    {
                        model = "/MitaLia;component/Images/Notebook.png"; //NotebookProduct
                    }
                    else
                    {
                        model = "/MitaLia;component/Images/Desktop.png"; //DesktopProduct
                    }
                    break;
            }
            return model;
        }

        /// <summary>
        /// Get serial number list under DeviceKeypath key
        /// </summary>
        /// <returns>List of serial numbers</returns>
        public static List<string> GetSerialNumberList()
        {
            // Each subkey name under DeviceKeyPath is returned as a serial number, matching the
            // per-serial layout that GetDeviceKeyValue reads; values stored directly on the root
            // key are not listed. A missing key gives an empty list. No exceptions are caught, so
            // a failure opening or enumerating the key reaches the caller.
            List<string> serialNumberList = new List<string>();
            RegistryKey key;
            key = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);
            if (key != null)
            {
                string[] keyNames = key.GetSubKeyNames();
                if (keyNames != null && keyNames.Length > 0)
                {
                    foreach (string keyName in keyNames)
                    {
                        serialNumberList.Add(keyName);
                    }
                }
                key.Close();
            }

            return serialNumberList;
        }
    }
}
