/*
 * Steps of an automatic run, in declared order: scan, install, complete.
 */
namespace MitaLia
{
    public enum AutoScanStep
    {
        Scan,
        Install,
        Complete
    }
}
