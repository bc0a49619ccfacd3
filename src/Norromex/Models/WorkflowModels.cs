/*
 * Enumerations that classify branch kinds and the progress states of pipeline stages.
 */
namespace Norromex.Models;

public enum BranchKind
{
    Main,
    Release,
    Other
}

public enum StageStatus
{
    NotStarted,
    Busy,
    Done,
    Failed,
    Cancelled,
    AwaitingApproval
}
