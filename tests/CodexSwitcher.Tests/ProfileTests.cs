/*
 * Tests settings persistence and ProfileManager's naming and deletion rules, each test in a fresh
 * temporary Root.
 */
using CodexSwitcher.Models;
using CodexSwitcher.Services;
using Xunit;

namespace CodexSwitcher.Tests;

public sealed class ProfileTests : StandIn
{
    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, SmokeTests.Run());

    [Fact]
    public void SettingsRoundTrip()
    {
        var store = new AppSettingsStore(Path.Combine(Root, "settings"));
        var defaults = store.Load();
        // A store with no file yet gives the defaults: no active id, no profiles, setup not
        // completed and StartCodexAfterSwitch true.
        Assert.Equal((null, 0, false, true), (defaults.ActiveProfileId, defaults.Profiles.Count, defaults.SetupCompleted, defaults.StartCodexAfterSwitch));
        var profile = new ProfileDefinition("abc", "Work", ".codex-profile-abc");
        store.Save(new SwitcherSettings { ActiveProfileId = "abc", Profiles = [profile], SetupCompleted = true, StartCodexAfterSwitch = false });
        var loaded = store.Load();
        Assert.Equal(("abc", profile, true, false), (loaded.ActiveProfileId, loaded.Profiles.Single(), loaded.SetupCompleted, loaded.StartCodexAfterSwitch));
    }

    [Fact]
    public void RulesRefuseBadNamesAndTheActiveProfile()
    {
        var manager = new ProfileManager(Root, new AppSettingsStore(Path.Combine(Root, "settings")));
        manager.Initialize("Home");
        Assert.Equal("Profile name must contain between 1 and 40 characters.", Assert.Throws<ArgumentException>(() => manager.AddProfile(" ")).Message);
        // "home" is refused because "Home" exists, so the duplicate check ignores case, while the
        // message quotes the name just entered.
        Assert.Equal("A profile named 'home' already exists.", Assert.Throws<ArgumentException>(() => manager.AddProfile("home")).Message);
        manager.AddProfile("Work");
        // Work exists by this point, so the refusal comes from the active-profile rule and not
        // from the last-profile rule.
        Assert.Equal("Switch to another profile before deleting this one.",
            Assert.Throws<InvalidOperationException>(() => manager.DeleteProfile(manager.DetectActiveProfile()!)).Message);
    }
}
