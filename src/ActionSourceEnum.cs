/*
 * Byte-sized data-contract enum of the two sources an action can come from.
 */
using System.Runtime.Serialization;

namespace MitaLia
{
    [DataContract]
    public enum ActionSourceEnum : byte
    {
        [EnumMember]
        SUDF,
        [EnumMember]
        SSF
    }
}
