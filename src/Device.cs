/*
 * Serializable record of one device: its serial number, the date of its last scan and the updates
 * found for it.
 */
namespace MitaLia
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class Device
    {
        [DataMember]
        public DateTime LastScanDate { get; set; }
        [DataMember]
        public string SerialNumber { get; set; }
        [DataMember]
        public List<Update> Updates { get; set; }
    }
}
