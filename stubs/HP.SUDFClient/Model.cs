// Stand-in for the vendor's PC update catalog client (HP.SUDFClient), which no registry serves:
// the scan parameters and results that MitaLia reads.
using System.Collections.Generic;
using System.ComponentModel;
using System;
using HP.SUDFClient.ScanResult;

namespace HP.SUDFClient.ScanParams
{
    public class SUDFParams
    {
        public string Client { get; set; }
        public string Country { get; set; }
        public string Language { get; set; }
        public string SysId { get; set; }
        public string Auto { get; set; }
        public string Optin { get; set; }
        public string SessionID { get; set; }
    }

    public class CustomScanParams
    {
        public List<string> GUIDList { get; set; }
    }
}

namespace HP.SUDFClient.ScanResult
{
    public interface IScanResult
    {
        string GUID { get; }
    }
}

namespace HP.SUDFClient.Model
{
    /// <summary>
    /// One catalog entry as a scan reports it. ReturnCodes are "code:S|F|C:R|N".
    /// </summary>
    public class SUDFUpdateResult : IScanResult
    {
        public string GUID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string SilentInstall { get; set; }
        public string Code { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string Category { get; set; }
        public int AutoInstall { get; set; }
        public int Severity { get; set; }
        public string Location { get; set; }
        public List<string> ReturnCodes { get; set; }
    }
}

namespace HP.SUDFClient
{
    public class ScanCompletedEventArgs : AsyncCompletedEventArgs
    {
        public ScanCompletedEventArgs(List<IScanResult> scanResult, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            ScanResult = scanResult;
        }

        public List<IScanResult> ScanResult { get; private set; }
    }

    public class ScanProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public ScanProgressChangedEventArgs(string scanEventDetails, object userState)
            : base(0, userState)
        {
            ScanEventDetails = scanEventDetails;
        }

        /// <summary>
        /// The step tag of the event, such as "[3]".
        /// </summary>
        public string ScanEventDetails { get; private set; }
    }
}
