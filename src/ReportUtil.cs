/*
 * Builds one query string from an update's outcome and the device details in SharedCommon. It
 * sends that string as a single GET to a fixed address and never reads the answer. Any failure,
 * including a timeout, only reaches the debug log.
 */
using System;
using System.Net;
using System.Web;

namespace MitaLia
{
    /// <summary>
    /// Reports update outcomes to the vendor's logging site; reporting never stops a job.
    /// </summary>
    internal static class ReportUtil
    {
        private const string REPORT_URL = "https://reports.vendor.example/updates/log.aspx";

        /// <summary>
        /// Sends one outcome as an HTTP GET. isValidation selects the record's kind: the check
        /// after a restart, or the install itself.
        /// </summary>
        internal static void SendUpdateIISLog(Update update, bool isValidation)
        {
            try
            {
                // The collection returned for an empty string URL-encodes its keys and values when
                // turned into text, so no value needs escaping by hand.
                var query = HttpUtility.ParseQueryString(string.Empty);
                query["kind"] = isValidation ? "validation" : "install";
                // The package name is sent when it has text; SoftwareID goes instead only when
                // SPName is null or empty.
                query["sp"] = !string.IsNullOrEmpty(update.SPName) ? update.SPName : update.SoftwareID;
                query["version"] = update.SPVersion;
                query["result"] = update.Result.ToString();
                query["exitcode"] = update.SPExitCode;
                query["mode"] = update.Mode;
                query["auto"] = update.Auto;
                query["downloadtime"] = update.DownloadTime.ToString();
                query["installtime"] = update.InstallTime.ToString();
                query["session"] = SharedCommon.SessionID;
                query["sn"] = update.SerialNumber;
                query["sysid"] = SharedCommon.SysID;
                query["pn"] = SharedCommon.ProductNumber;
                query["os"] = SharedCommon.WindowNTVersion;
                query["locale"] = SharedCommon.Locale;
                query["client"] = SharedCommon.Client;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(REPORT_URL + "?" + query);
                request.Proxy = WebUtil.GetProxy();
                // Timeout is in milliseconds, so a report waits at most 10000 ms, ten seconds, for
                // a response.
                request.Timeout = 10000;
                // The response is disposed at once to free the connection; its body is never read.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogDebugMessage("SendUpdateIISLog failed: " + ex.Message);
            }
        }
    }
}
