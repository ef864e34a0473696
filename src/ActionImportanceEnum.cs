/*
 * Byte-sized importance levels serialized by data contract, with fixed values 0, 1 and 3.
 */
using System.Runtime.Serialization;

namespace MitaLia
{
    [DataContract]
    public enum ActionImportanceEnum : byte
    {
        [EnumMember]
        Critical = 0,

        [EnumMember]
        Recommended = 1,

        [EnumMember]
        Optional = 3
    }
}
