// Stand-in for the vendor's PC update catalog client (HP.SUDFClient) and its service, which no
// registry serves. The catalog is a JSON file named by the environment variable SUDF_CATALOG:
// an array of entries, each with the fields of SUDFUpdateResult, the SysIds it applies to (none:
// any) and a detection rule, a registry value under HKLM (DetectionKey, DetectionValue) that is
// current once it holds the entry's Version or a newer one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using HP.SUDFClient.Model;
using HP.SUDFClient.ScanParams;
using HP.SUDFClient.ScanResult;
using Microsoft.Win32;

namespace HP.SUDFClient
{
    public class ScanManager
    {
        private volatile bool _isCancelled;

        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        public event EventHandler<ScanProgressChangedEventArgs> ScanAllProgressChanged;

        /// <summary>
        /// Scans on a background thread for the entries applicable to the SysId asked, then raises
        /// RunCompleted; a missing or unreadable catalog ends with Error set.
        /// </summary>
        public void ScanSUDFUpdateAsync(SUDFParams param)
        {
            _isCancelled = false;
            ThreadPool.QueueUserWorkItem(state =>
            {
                List<IScanResult> results = new List<IScanResult>();
                Exception error = null;
                ScanAllProgressChanged?.Invoke(this, new ScanProgressChangedEventArgs("[2]", true));
                try
                {
                    foreach (CatalogEntry entry in LoadCatalog())
                    {
                        bool forSystem = entry.SysIds == null || entry.SysIds.Count == 0
                            || entry.SysIds.Exists(o => string.Equals(o, param.SysId, StringComparison.OrdinalIgnoreCase));
                        if (forSystem && entry.IsApplicable())
                        {
                            results.Add(entry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                ScanAllProgressChanged?.Invoke(this, new ScanProgressChangedEventArgs("[3]", error == null));
                RunCompleted?.Invoke(this, new ScanCompletedEventArgs(results, error, _isCancelled));
            });
        }

        /// <summary>
        /// Those of the GUIDs asked whose catalog entries are still applicable.
        /// </summary>
        public List<IScanResult> ScanSUDFCustom(CustomScanParams param)
        {
            return LoadCatalog().FindAll(o => param.GUIDList.Contains(o.GUID) && o.IsApplicable()).ConvertAll(o => (IScanResult)o);
        }

        public void Cancel()
        {
            _isCancelled = true;
        }

        private static List<CatalogEntry> LoadCatalog()
        {
            string path = Environment.GetEnvironmentVariable("SUDF_CATALOG");
            if (string.IsNullOrEmpty(path))
            {
                throw new FileNotFoundException("SUDF_CATALOG names no catalog.");
            }
            return new JavaScriptSerializer().Deserialize<List<CatalogEntry>>(File.ReadAllText(path));
        }

        private class CatalogEntry : SUDFUpdateResult
        {
            public List<string> SysIds { get; set; }
            public string DetectionKey { get; set; }
            public string DetectionValue { get; set; }

            /// <summary>
            /// Applicable while the detection value is missing or older than Version, compared part by
            /// dotted part: as numbers where both are, a missing part counting as 0, else as text.
            /// </summary>
            public bool IsApplicable()
            {
                string installed = null;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DetectionKey ?? ""))
                {
                    if (key != null)
                    {
                        installed = Convert.ToString(key.GetValue(DetectionValue ?? ""));
                    }
                }
                if (string.IsNullOrEmpty(installed))
                {
                    return true;
                }
                string[] installedParts = installed.Split('.');
                string[] offeredParts = (Version ?? "").Split('.');
                for (int i = 0; i < Math.Max(installedParts.Length, offeredParts.Length); i++)
                {
                    string installedPart = i < installedParts.Length ? installedParts[i] : "0";
                    string offeredPart = i < offeredParts.Length ? offeredParts[i] : "0";
                    long installedNumber, offeredNumber;
                    int order = long.TryParse(installedPart, out installedNumber) && long.TryParse(offeredPart, out offeredNumber)
                        ? installedNumber.CompareTo(offeredNumber)
                        : string.CompareOrdinal(installedPart, offeredPart);
                    if (order != 0)
                    {
                        return order < 0;
                    }
                }
                return false;
            }
        }
    }
}
