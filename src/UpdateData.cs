using System;
using System.Collections.Generic;

namespace MitaLia
{
    /// <summary>
    /// Contents of Updates.json: every scanned device with its updates.
    /// </summary>
    public class UpdateData
    {
        public List<Device> Devices { get; set; }

        public DateTime LastCheck { get; set; }

        public string SesionID { get; set; }

        public bool? AutoInstall { get; set; }
    }

    /// <summary>
    /// Contents of UpdatesLight.json, the summary left for the support framework.
    /// </summary>
    public class HPSAUpdateData
    {
        public string InstallLevel { get; set; }

        public bool? AutoInstall { get; set; }

        public int ScanDayofWeekSetting { get; set; }

        public int ScanTimeSetting { get; set; }

        public List<DeviceUpdateInterchange> Updates { get; set; }
    }

    /// <summary>
    /// One update of the summary, with its status history.
    /// </summary>
    public class DeviceUpdateInterchange
    {
        public string Title { get; set; }

        public string DateSaved { get; set; }

        public string Description { get; set; }

        public string HelpUrl { get; set; }

        public int Severity { get; set; }

        public double Size { get; set; }

        public string SizeUnit { get; set; }

        public string SoftwareId { get; set; }

        public string Version { get; set; }

        public int Source { get; set; }

        public int Type { get; set; }

        public string AssociatedDevice { get; set; }

        public bool IsDeleted { get; set; }

        public List<DeviceUpdateStatusHistoryInterchange> StatusHistory { get; set; }
    }

    /// <summary>
    /// One status change of a summary update; Result2 is the installer's exit code, when known.
    /// </summary>
    public class DeviceUpdateStatusHistoryInterchange
    {
        public string ChangeDate { get; set; }

        public int Result { get; set; }

        public int Status { get; set; }

        public int? Result2 { get; set; }
    }
}
