using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MitaLia
{
    /// <summary>
    /// Network helpers; every request goes through SharedCommon.ProxyString as WebDownloader's do.
    /// </summary>
    internal static class WebUtil
    {
        /// <summary>
        /// The current user's proxy while it is enabled; of a per-protocol list, the http entry.
        /// </summary>
        internal static string GetIEProxyForCurrentUser()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (key == null || Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 1)
                {
                    return null;
                }
                string proxyServer = key.GetValue("ProxyServer") as string;
                if (string.IsNullOrEmpty(proxyServer) || !proxyServer.Contains("="))
                {
                    return string.IsNullOrEmpty(proxyServer) ? null : proxyServer;
                }
                // "http=host:port;https=host:port"
                string httpEntry = proxyServer.Split(';').FirstOrDefault(o => o.StartsWith("http=", StringComparison.OrdinalIgnoreCase));
                return httpEntry == null ? null : httpEntry.Substring("http=".Length);
            }
        }

        /// <summary>
        /// True when a network other than loopback is up.
        /// </summary>
        internal static bool IsInternetConnected()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(o => o.OperationalStatus == OperationalStatus.Up
                && o.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        /// <summary>
        /// True when the drive of the temp folder, where downloads land, has more free space than
        /// the given number of bytes.
        /// </summary>
        internal static bool HasMoreDiskSpace(double bytes)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace > bytes;
        }

        /// <summary>
        /// The MD5 text of fileName from the checksum service, whose answer also gives the CDN base
        /// that cdn is set to; "" and cdn "" on any failure.
        /// </summary>
        internal static string GetCheckSum(string urlTemplate, string itemId, out string cdn, string fileName, bool ignoreCertSubjectCheck)
        {
            cdn = "";
            try
            {
                string url = urlTemplate.Replace("%country%", SharedCommon.Country).Replace("%lang%", SharedCommon.Language).Replace("%itemid%", itemId);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = GetProxy();
                request.Timeout = 10000;
                string json;
                using (new ServerCertificateValidationScope(request, ignoreCertSubjectCheck))
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }
                ChecksumReply reply = new JavaScriptSerializer().Deserialize<ChecksumReply>(json);
                ChecksumFile file = reply.Files.Find(o => string.Equals(o.Name, fileName, StringComparison.OrdinalIgnoreCase));
                if (file == null || string.IsNullOrEmpty(file.Md5))
                {
                    return "";
                }
                cdn = reply.Cdn ?? "";
                return file.Md5;
            }
            catch (Exception ex)
            {
                LogUtil.LogDebugMessage("GetCheckSum failed: " + ex.Message);
                cdn = "";
                return "";
            }
        }

        /// <summary>
        /// Asks the server for the download size of every update that has none yet; returns true
        /// when any update got a size.
        /// </summary>
        internal static bool SaveActionsSizeWithResultUseCDN(List<Update> updates)
        {
            bool changed = false;
            foreach (Update update in updates)
            {
                if (!string.IsNullOrEmpty(update.SPSize) && update.SPSize != "0")
                {
                    continue;
                }
                try
                {
                    ulong size = new WebDownloader().GetFileSizeFromServer(GetDownloadUrl(update));
                    if (size > 0)
                    {
                        update.SPSize = size.ToString();
                        update.SizeGetDate = DateTime.UtcNow;
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogDebugMessage("No size for " + update.Symptom + ": " + ex.Message);
                }
            }
            return changed;
        }

        /// <summary>
        /// The address InstallUpdates.StartDownload downloads the update from.
        /// </summary>
        private static string GetDownloadUrl(Update update)
        {
            string url = SharedCommon.ScanMode == ScanType.Manual && !string.IsNullOrEmpty(update.UrlResultUI) ? update.UrlResultUI : update.UrlResult;
            Uri uri = new Uri(url);
            string urlBase = uri.Scheme + "://" + uri.Host;
            if (!url.StartsWith("http"))
            {
                url = url.Replace(urlBase, "http://" + uri.Host);
                urlBase = "http://" + uri.Host;
            }
            if (update.ActionType == ActionTypeEnum.PrinterDriver && !string.IsNullOrEmpty(update.Cdn))
            {
                url = url.Replace(urlBase, update.Cdn);
            }
            if (url.Contains(SharedCommon.FTP_SERVER))
            {
                url = url.Replace(urlBase, "http://downloads.vendor.example");
            }
            return url;
        }

        /// <summary>
        /// The path of the device's picture, downloaded from SharedCommon.ProductImage once and kept
        /// in the devices folder; "" when there is no link or the download fails.
        /// </summary>
        internal static string GetDeviceImage(bool refresh)
        {
            try
            {
                string link = SharedCommon.ProductImage;
                if (string.IsNullOrEmpty(link))
                {
                    return "";
                }
                string extension = Path.GetExtension(new Uri(link).AbsolutePath);
                string path = Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, SharedCommon.SerialNumberToScan + (string.IsNullOrEmpty(extension) ? ".png" : extension));
                if (refresh || !File.Exists(path))
                {
                    Directory.CreateDirectory(SharedCommon.DEVICE_FOLDER_PATH);
                    using (WebClient client = new WebClient { Proxy = GetProxy() })
                    {
                        client.DownloadFile(link, path);
                    }
                }
                return path;
            }
            catch (Exception ex)
            {
                LogUtil.LogDebugMessage("GetDeviceImage failed: " + ex.Message);
                return "";
            }
        }

        internal static IWebProxy GetProxy()
        {
            string proxyPath = SharedCommon.ProxyString;
            return string.IsNullOrEmpty(proxyPath) ? WebRequest.DefaultWebProxy : new WebProxy(proxyPath, true);
        }

        /// <summary>
        /// The checksum service's answer: the CDN base ("https://host") and the files' MD5s.
        /// </summary>
        private class ChecksumReply
        {
            public string Cdn { get; set; }

            public List<ChecksumFile> Files { get; set; }
        }

        private class ChecksumFile
        {
            public string Name { get; set; }

            public string Md5 { get; set; }
        }
    }
}
