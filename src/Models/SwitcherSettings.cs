namespace CodexSwitcher.Models;

/// <summary>
/// The program's own settings, saved as settings.json by AppSettingsStore.
/// </summary>
internal sealed class SwitcherSettings
{
    public string? ActiveProfileId { get; set; }
    public List<ProfileDefinition> Profiles { get; set; } = [];
    public bool SetupCompleted { get; set; }
    public bool StartCodexAfterSwitch { get; set; } = true;
}
