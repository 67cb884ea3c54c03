/*
 * Runs SwitchCoordinator against real folders under the temporary Root and real Codex processes.
 * It covers a normal switch, a repeat switch, a profile whose folder is gone and first-time setup
 * of unnamed .codex data.
 */
using CodexSwitcher.Models;
using CodexSwitcher.Services;
using Xunit;

namespace CodexSwitcher.Tests;

public sealed class SwitchCoordinatorTests : StandIn
{
    [Fact]
    public async Task SwitchLinksTheTargetAndStartsCodex()
    {
        var manager = new ProfileManager(Root, new AppSettingsStore(Path.Combine(Root, "settings")));
        var switcher = new SwitchCoordinator(manager, Processes);
        // A plain .codex folder exists before Initialize is called.
        Directory.CreateDirectory(manager.ActivePath);
        manager.Initialize("Home");
        var work = manager.AddProfile("Work");

        var result = await switcher.SwitchAsync(work, null!);
        Assert.Equal((true, "Switched to Work."), (result.Succeeded, result.Message));
        // LinkTarget returns the stored link text unchanged, so it must equal StoragePath exactly,
        // not just resolve to the same folder.
        Assert.Equal(manager.StoragePath(work), new DirectoryInfo(manager.ActivePath).LinkTarget);
        // StartCodexAfterSwitch keeps its default of true here, so the switch starts Codex.
        Assert.True(WaitFor(() => Processes.GetActivity().IsRunning));
        StopAll();

        // Switching again to the profile that is already linked returns only the "already active"
        // message.
        Assert.Equal("Work is already active.", (await switcher.SwitchAsync(work, null!)).Message);
        StopAll();

        var gone = manager.AddProfile("Gone");
        Directory.Delete(manager.StoragePath(gone), true);
        // With its folder deleted, the switch fails, and the message names the missing storage
        // path.
        result = await switcher.SwitchAsync(gone, null!);
        Assert.Equal((false, $"Target profile directory is missing: {manager.StoragePath(gone)}"), (result.Succeeded, result.Message));
    }

    [Fact]
    public async Task SetupRegistersUnknownCodexData()
    {
        var store = new AppSettingsStore(Path.Combine(Root, "settings"));
        // StartCodexAfterSwitch is saved as false, which is why the final check expects no Codex
        // running.
        store.Save(new SwitcherSettings { StartCodexAfterSwitch = false });
        var manager = new ProfileManager(Root, store);
        Directory.CreateDirectory(manager.ActivePath);
        // A file placed in .codex lets the test confirm after setup that the data is still
        // reachable through .codex.
        File.WriteAllText(Path.Combine(manager.ActivePath, "history.txt"), "history");
        Assert.True(manager.ShouldShowStartupSetup);

        var result = await new SwitchCoordinator(manager, Processes).SwitchAsync(new ProfileDefinition("", "Mine", ""), null!, setupName: "Mine");
        Assert.Equal((true, "Switched to Mine."), (result.Succeeded, result.Message));
        Assert.Equal("Mine", manager.DetectActiveProfile()?.Name);
        Assert.True(manager.UsesJunction && File.Exists(Path.Combine(manager.ActivePath, "history.txt")));
        // Waits a second so that a Codex start, had one happened, would show up in the activity
        // check.
        Thread.Sleep(1000);
        Assert.False(Processes.GetActivity().IsRunning);
    }
}
