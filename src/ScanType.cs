namespace MitaLia
{
    /// <summary>
    /// How the run was started; Manual, the default, is a run the user started.
    /// </summary>
    public enum ScanType
    {
        Manual = 0,
        Weekly,
        Background
    }
}
