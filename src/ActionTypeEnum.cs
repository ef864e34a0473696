/*
 * Data-contract action kinds with fixed values: Update 0, PrinterDriver 2.
 */
using System.Runtime.Serialization;

namespace MitaLia
{
    [DataContract]
    public enum ActionTypeEnum
    {
        [EnumMember]
        Update = 0,
        [EnumMember]
        PrinterDriver = 2
    }
}
