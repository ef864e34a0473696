using System.Runtime.Serialization;

namespace MitaLia
{
    /// <summary>
    /// Outcome of detecting, postponing or installing an update. Unknown, None, Detected and
    /// NewDetected are one value, the default: a freshly detected update that nothing has acted on.
    /// </summary>
    [DataContract]
    public enum IssueResult
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        None = Unknown,
        [EnumMember]
        Detected = Unknown,
        [EnumMember]
        NewDetected = Unknown,
        [EnumMember]
        Postpone1Day,
        [EnumMember]
        Postpone1Week,
        [EnumMember]
        Postpone1Month,
        [EnumMember]
        PostponeNever,
        [EnumMember]
        SuccessReboot,
        [EnumMember]
        SuccessNoReboot,
        [EnumMember]
        FailDetect,
        [EnumMember]
        FailDownload,
        [EnumMember]
        FailSignatureCode,
        [EnumMember]
        FailInvalidDetailFile,
        [EnumMember]
        FailTimeout,
        [EnumMember]
        FailInstall,
        [EnumMember]
        FailUnknownReturnCode,
        [EnumMember]
        FailInvalidSilentCommand,
        [EnumMember]
        StoppedInstall,
        [EnumMember]
        Skipped,
        [EnumMember]
        Cancel,
        [EnumMember]
        UserCancelled
    }
}
