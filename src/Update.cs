/*
 * Describes one detected update as a data contract: its source, importance and type, the package
 * to run with its silent-install command and expected return codes, detection and install results,
 * timings, failure counters and a history of install attempts. Only properties marked DataMember
 * take part in serialization. ShallowCopy gives a second Update that shares every reference-type
 * member with the first, and InstallHistory is created on first read, so it is never null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security;

namespace MitaLia
{
    /// <summary>
    /// The KnownType attributes register the three enums and IssueResult with the data contract
    /// serializer next to Update.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ActionSourceEnum))]
    [KnownType(typeof(ActionImportanceEnum))]
    [KnownType(typeof(ActionTypeEnum))]
    [KnownType(typeof(IssueResult))]
    public class Update
    {
        #region public Things we use for sending in reports

        [DataMember]
        public ActionSourceEnum ActionSource { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public ActionImportanceEnum ActionImportance { get; set; }

        [DataMember]
        public ActionTypeEnum ActionType { get; set; }

        [DataMember]
        public IssueResult Result { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public string UrlResult { get; set; }

        [DataMember]
        public string UrlResultUI { get; set; }

        [DataMember]
        public Boolean ExceptionSP { get; set; }

        [DataMember]
        public string CategoryRaw { get; set; }

        [DataMember]
        public string Symptom { get; set; }

        [DataMember]
        public string AdditionalInfo { get; set; }

        [DataMember]
        public string SPName { get; set; }

        [DataMember]
        public string SPVersion { get; set; }

        [DataMember]
        public string SPType { get; set; }

        [DataMember]
        public string SPId { get; set; }

        [DataMember]
        public string SPSize { get; set; }

        [DataMember]
        public Boolean IsBiosException { get; set; }

        [DataMember]
        public Boolean IsRebootRequired { get; set; }

        [DataMember]
        public String SilentInstallString { get; set; }

        [DataMember]
        public string ExecutableName { get; set; }

        [DataMember]
        public string TempDirectory { get; set; }

        /// <summary>
        /// The return codes are kept as text rather than as numbers.
        /// </summary>
        [DataMember]
        public string NoRebootSuccessReturnCode { get; set; }

        [DataMember]
        public string NoRebootFailureReturnCode { get; set; }

        [DataMember]
        public string RebootSuccessReturnCode { get; set; }

        [DataMember]
        public string NoRebootCancelReturnCode { get; set; }

        [DataMember]
        public string SPExitCode { get; set; }

        [DataMember]
        public bool IsApplicable { get; set; }

        [DataMember]
        public bool CanBeDetected { get; set; }

        [DataMember]
        public string Auto { get; set; }

        [DataMember]
        public string Mode { get; set; }

        /// <summary>
        /// Start to IsSpDownloaded(.EXE is in TempDirectory)
        /// </summary>
        [DataMember]
        public int DownloadTime { get; set; }

        /// <summary>
        /// Start to IsInstalled
        /// </summary>
        [DataMember]
        public int InstallTime { get; set; }

        /// <summary>
        /// Currently, used only for Detection, Install - use IssueResult
        /// </summary>
        [DataMember]
        public IssueResult PostponeStatus { get; set; }

        /// <summary>
        /// These dates are nullable, so null marks a date that was never recorded, and a member
        /// missing from serialized data stays null.
        /// </summary>
        [DataMember]
        public DateTime? StatusChangeDate { get; set; }

        [DataMember]
        public DateTime? DetectedDate { get; set; }

        [DataMember]
        public DateTime? SizeGetDate { get; set; }

        /// <summary>
        /// SoftwareID identifies the Softpaq
        /// </summary>
        [DataMember]
        public string SoftwareID { get; set; }

        [DataMember]
        public SecureString CheckSum { get; set; }

        [DataMember]
        public string Cdn { get; set; }

        /// <summary>
        /// Backing field for InstallHistory; it stays null until the getter or the setter assigns
        /// it.
        /// </summary>
        private List<InstallHistory> _installHistory;
        [DataMember]
        public List<InstallHistory> InstallHistory { get { if (_installHistory == null) { _installHistory = new List<InstallHistory>(); } return _installHistory; } set { _installHistory = value; } }

        /// <summary>
        /// Like the other counters, an int that starts at 0 and is read back as 0 when absent from
        /// serialized data.
        /// </summary>
        [DataMember]
        public int LoudFailCount { get; set; }

        [DataMember]
        public int SilentFailCount { get; set; }

        [DataMember]
        public int CancelCount { get; set; }

        [DataMember]
        public int TimeoutCount { get; set; }

        [DataMember]
        public bool IsPending { get; set; }

        /// <summary>
        /// used to record the full version date for Pending related software since softpaq.datePublished cannot be saved in CVA Device file
        /// </summary>
        [DataMember]
        public DateTime? PendingDate { get; set; }

        #endregion

        /// <summary>
        /// MemberwiseClone copies each field: value members such as the counters become
        /// independent, but the copy shares the same InstallHistory list, CheckSum and other
        /// references, so an entry added to one history shows in the other, while assigning a new
        /// list to one does not. If the list had not been created yet, each copy later makes its
        /// own.
        /// </summary>
        public Update ShallowCopy()
        {
            return (Update)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Install history info for update item
    /// </summary>
    [DataContract]
    public class InstallHistory
    {
        /// <summary>
        /// One entry of Update.InstallHistory: the result an install attempt ended with, and when
        /// it happened.
        /// </summary>
        [DataMember]
        public IssueResult Result { get; set; }

        [DataMember]
        public DateTime InstallDate { get; set; }
    }

}
