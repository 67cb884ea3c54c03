/*
 * Holds an observed Codex process state with its process count and a detail text.
 */
namespace CodexSwitcher.Models;

internal enum CodexActivityKind
{
    Stopped,
    Running,
    PossiblyBusy,
    WaitingForApproval
}

internal sealed record CodexActivity(CodexActivityKind Kind, int ProcessCount, string Detail)
{
    /// <summary>
    /// Any kind except Stopped counts as running; only the busy and approval-waiting kinds are
    /// flagged as unsafe to close.
    /// </summary>
    public bool IsRunning => Kind != CodexActivityKind.Stopped;
    public bool IsPotentiallyUnsafeToClose =>
        Kind is CodexActivityKind.PossiblyBusy or CodexActivityKind.WaitingForApproval;
}
