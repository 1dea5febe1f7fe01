/*
 * Lifecycle of a supervised operation: queued, running, then one of four end states.
 */
namespace TalviBex.Core.Operations;

public enum SupervisedOperationState
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled,
    TimedOut
}
