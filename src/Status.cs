namespace MitaLia
{
    /// <summary>
    /// Status codes of an update's history in the summary for the support framework.
    /// </summary>
    public enum Status
    {
        Detected,
        Postponed,
        Skipped,
        Ignored
    }
}
