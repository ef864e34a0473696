/*
 * Outcome states an action can end in, from postponed to skipped.
 */
namespace MitaLia
{
    public enum ActionCompletion
    {
        Postponed,
        Completed,
        Deleted,
        Failed,
        Cancelled,
        Skipped
    }
}
