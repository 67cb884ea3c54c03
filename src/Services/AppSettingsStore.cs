/*
 * Persists SwitcherSettings as indented JSON in a single file whose path is fixed when the store
 * is built.
 */
using System.Text.Json;
using CodexSwitcher.Models;

namespace CodexSwitcher.Services;

/// <summary>
/// Reads and writes settings.json, by default in LocalApplicationData/CodexSwitcher.
/// </summary>
internal sealed class AppSettingsStore
{
    private readonly string _path;

    public AppSettingsStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexSwitcher");
        _path = Path.Combine(directory, "settings.json");
    }

    /// <summary>
    /// A missing file, or a file holding the JSON literal null, gives fresh defaults: no profiles,
    /// setup not completed and StartCodexAfterSwitch true. Malformed JSON is not caught, so the
    /// JsonException reaches the caller.
    /// </summary>
    public SwitcherSettings Load() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<SwitcherSettings>(File.ReadAllText(_path)) ?? new() : new();

    public void Save(SwitcherSettings settings)
    {
        // The folder is created first because WriteAllText fails when it is missing. Any existing
        // file is then replaced whole.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
