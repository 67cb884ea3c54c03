/*
 * Checks CodexProcessService against real Codex processes, which the StandIn base class starts and
 * later force-stops after each test.
 */
using CodexSwitcher.Models;
using Xunit;

namespace CodexSwitcher.Tests;

public sealed class CodexProcessServiceTests : StandIn
{
    [Fact]
    public void ActivityTellsStoppedRunningAndBusy()
    {
        Assert.Equal(CodexActivityKind.Stopped, Processes.GetActivity().Kind);
        Start();
        var idle = Processes.GetActivity();
        Assert.Equal((CodexActivityKind.Running, 1, "Codex is open"), (idle.Kind, idle.ProcessCount, idle.Detail));
        Start("--busy");
        var busy = Processes.GetActivity();
        // The busy instance joins the idle one that is still running. The count is therefore 2,
        // and their combined CPU time passes the tenth-of-a-core threshold.
        Assert.Equal((CodexActivityKind.PossiblyBusy, 2), (busy.Kind, busy.ProcessCount));
    }

    [Fact]
    public async Task CloseGracefullyThenForceStop()
    {
        Start();
        Assert.True(await Processes.CloseGracefullyAsync(TimeSpan.FromSeconds(5)));
        Start("--ignore-close");
        // The first instance has already closed. The --ignore-close instance survives the close
        // request, so a one-second wait returns false and only ForceStop ends it.
        Assert.False(await Processes.CloseGracefullyAsync(TimeSpan.FromSeconds(1)));
        Processes.ForceStop();
        Assert.True(WaitFor(() => !Processes.GetActivity().IsRunning));
    }

    [Fact]
    public void StartDesktopAppStartsCodexFromPath()
    {
        // This works only because StandIn puts the Codex folder first on PATH.
        Processes.StartDesktopApp();
        Assert.True(WaitFor(() => Processes.GetActivity().IsRunning));
    }
}
