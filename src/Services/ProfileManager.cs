/*
 * Keeps several Codex data folders side by side in the home directory and switches between them by
 * making .codex a directory junction to one .codex-profile-<id> folder. The profile list comes
 * from AppSettingsStore, merged on every read with the profile.json metadata found on disk. Each
 * profile folder also holds a marker file with its Id and a config.toml set to file-based
 * credential storage. DetectActiveProfile works out which profile .codex currently is, from the
 * junction target or, for a plain folder, from its marker. The public operations check this first
 * and refuse layouts they do not expect. The operations that move folders or replace the junction
 * try to put the previous layout back when a later step throws.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CodexSwitcher.Models;

namespace CodexSwitcher.Services;

internal sealed class ProfileManager
{
    /// <summary>
    /// Name of the file inside a profile folder that holds the profile Id as plain text;
    /// DetectActiveProfile reads it when .codex is a real folder rather than a junction.
    /// </summary>
    private const string MarkerFileName = ".codex-switcher-profile";
    private readonly string _userRoot;
    private readonly AppSettingsStore _settingsStore;

    /// <summary>
    /// Both arguments can be supplied to use another home directory or settings store; by default
    /// profiles live directly in the user's profile folder.
    /// </summary>
    public ProfileManager(string? userRoot = null, AppSettingsStore? settingsStore = null)
    {
        _userRoot = userRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _settingsStore = settingsStore ?? new AppSettingsStore();
    }
    /// <summary>
    /// The .codex path that switching acts on: a junction to one profile folder after setup, a
    /// plain folder before it.
    /// </summary>
    public string ActivePath => Path.Combine(_userRoot, ".codex");
    /// <summary>
    /// Built afresh on every read: stored settings are loaded, then each non-link .codex-profile-*
    /// folder with a readable profile.json replaces any stored entry with the same Id, so the disk
    /// copy wins and folders missing from settings are picked up. The merge is not saved here;
    /// callers that change the result and save it also write the discovered entries back.
    /// </summary>
    public SwitcherSettings Settings
    {
        get
        {
            var settings = _settingsStore.Load();
            foreach (var directory in Directory.EnumerateDirectories(_userRoot, ".codex-profile-*"))
            {
                // Links are skipped so a link named like a profile folder is not read as a profile
                // of its own.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                var discovered = ReadMetadata(directory);
                if (discovered is not null)
                {
                    settings.Profiles.RemoveAll(p => p.Id == discovered.Id);
                    settings.Profiles.Add(discovered);
                }
            }

            // Any known profile, stored or discovered, marks setup as completed in this returned
            // copy.
            if (settings.Profiles.Count > 0)
                settings.SetupCompleted = true;

            return settings;
        }
    }
    public IReadOnlyList<ProfileDefinition> Profiles => Settings.Profiles;
    /// <summary>
    /// True for any kind of link at .codex; it is read from disk each time, so it turns true as
    /// soon as a method replaces the folder with a junction.
    /// </summary>
    public bool UsesJunction => new DirectoryInfo(ActivePath).LinkTarget is not null;
    public bool NeedsCurrentProfileSetup => DetectActiveProfile() is null;
    /// <summary>
    /// Startup setup is offered only when .codex is unrecognized and no listed profile has an
    /// existing folder whose profile.json carries that profile's Id.
    /// </summary>
    public bool ShouldShowStartupSetup => NeedsCurrentProfileSetup && !Profiles.Any(profile =>
        Directory.Exists(StoragePath(profile))
        && ReadMetadata(StoragePath(profile))?.Id == profile.Id);

    /// <summary>
    /// Turns an unrecognized .codex into a named profile. A name matching a listed profile,
    /// ignoring case, reuses that entry only if its folder does not exist yet. Otherwise a new
    /// entry is saved first. In both cases SetSelectedAsCurrent then moves the data into that
    /// profile's folder.
    /// </summary>
    public void RegisterCurrentProfile(string name)
    {
        if (!NeedsCurrentProfileSetup)
            throw new InvalidOperationException(Localization.T("The current profile is already recognized."));

        var settings = Settings;
        var selectedExisting = settings.Profiles
            .FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        // When an existing entry is reused, an empty list is passed, so only length and control
        // characters are checked.
        ValidateName(name, selectedExisting is null ? settings.Profiles : []);
        if (selectedExisting is not null && (Directory.Exists(StoragePath(selectedExisting)) || File.Exists(StoragePath(selectedExisting))))
            throw new InvalidOperationException(Localization.T("That name belongs to another saved profile. Enter a different name for the current Codex data."));
        // A link whose target folder still exists is refused, since SetSelectedAsCurrent would
        // replace that link and leave the folder behind it outside every profile.
        if (UsesJunction && Directory.Exists(ActivePath))
            throw new InvalidOperationException(Localization.T(".codex points to an unrecognized existing folder. Use Manage profiles to recover it without moving its data."));
        var profile = selectedExisting ?? CreateDefinition(name.Trim());
        if (selectedExisting is null)
        {
            settings.Profiles.Add(profile);
            _settingsStore.Save(settings);
        }

        SetSelectedAsCurrent(profile);
    }

    /// <summary>
    /// Accepts only a single relative folder name and resolves it under the user root, so a stored
    /// value cannot point elsewhere or at .codex itself. For example, "sub/dir" is rejected because
    /// GetFileName returns "dir", and empty, "." and ".." are rejected outright.
    /// </summary>
    public string StoragePath(ProfileDefinition profile)
    {
        if (string.IsNullOrWhiteSpace(profile.StorageDirectory) || profile.StorageDirectory is "." or ".." or ".codex"
            || Path.IsPathRooted(profile.StorageDirectory) || Path.GetFileName(profile.StorageDirectory) != profile.StorageDirectory)
            throw new InvalidOperationException(Localization.F($"Profile '{profile.Name}' has an invalid storage directory."));
        return Path.Combine(_userRoot, profile.StorageDirectory);
    }

    /// <summary>
    /// A junction target is matched against each profile's existing folder, both as a full path and
    /// through DirectoryJunction.NormalizeExistingPath, and the match also needs profile.json
    /// carrying that profile's Id. A plain .codex folder is matched through its marker. The result
    /// is null for a missing .codex, an unmatched junction or marker, or an IOException while
    /// reading the link. A junction never falls back to the marker.
    /// </summary>
    public ProfileDefinition? DetectActiveProfile()
    {
        var settings = Settings;
        if (UsesJunction)
        {
            try
            {
                var target = new DirectoryInfo(ActivePath).LinkTarget;
                // Link targets can come back in the \\?\ extended-length form; dropping those four
                // characters lets them compare with ordinary paths, e.g.
                // \\?\C:\home\.codex-profile-x becomes C:\home\.codex-profile-x.
                if (target?.StartsWith(@"\\?\", StringComparison.Ordinal) == true)
                    target = target[4..];
                // A relative target is resolved against the user root, where the junction itself
                // lives.
                if (target is not null) target = Path.GetFullPath(target, _userRoot);
                return settings.Profiles.FirstOrDefault(profile =>
                    target is not null && Directory.Exists(StoragePath(profile)) && (string.Equals(Path.GetFullPath(StoragePath(profile)), target, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(DirectoryJunction.NormalizeExistingPath(StoragePath(profile)), DirectoryJunction.NormalizeExistingPath(target), StringComparison.OrdinalIgnoreCase))
                        && ReadMetadata(StoragePath(profile))?.Id == profile.Id);
            }
            catch (IOException) { return null; }
        }

        if (!Directory.Exists(ActivePath))
            return null;

        var marker = ReadMarker(ActivePath);
        if (!string.IsNullOrWhiteSpace(marker))
        {
            // The marker may hold an Id or a name, both compared ignoring case; Id matches are not
            // preferred, so the first listed profile matching either one wins.
            var byMarker = settings.Profiles.FirstOrDefault(profile =>
                profile.Id.Equals(marker, StringComparison.OrdinalIgnoreCase)
                || profile.Name.Equals(marker, StringComparison.OrdinalIgnoreCase));
            if (byMarker is not null)
                return byMarker;
        }

        return null;
    }

    /// <summary>
    /// First-time setup that adopts the existing .codex as the only profile, creating it empty if
    /// missing. Marker, credential setting and metadata are written inside .codex before it is
    /// renamed to the new profile folder, so they move with the data. .codex is then recreated as a
    /// junction to that folder. The saved settings are replaced outright with just this profile.
    /// </summary>
    public void Initialize(string currentProfileName)
    {
        ValidateName(currentProfileName, []);

        if (!Directory.Exists(ActivePath))
            Directory.CreateDirectory(ActivePath);

        // Setup needs .codex to be the real data folder; a link or junction is refused before
        // anything is written.
        if ((File.GetAttributes(ActivePath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException(Localization.F($"{ActivePath} is currently a link or junction. Restore it to a normal directory before setup."));

        var current = CreateDefinition(currentProfileName.Trim());
        var currentStoragePath = StoragePath(current);
        WriteMarker(ActivePath, current.Id);
        EnsureFileCredentialStore(ActivePath);
        WriteMetadata(ActivePath, current);
        Directory.Move(ActivePath, currentStoragePath);
        try
        {
            DirectoryJunction.Create(ActivePath, currentStoragePath);
        }
        catch
        {
            // Setup is not complete unless this final junction exists. If the
            // operating system refused it (for example, no link privilege),
            // reversing this rename restores Codex to its original location.
            Directory.Move(currentStoragePath, ActivePath);
            throw;
        }

        // Saved only after the junction exists, so a failed setup leaves the stored settings
        // untouched.
        _settingsStore.Save(new SwitcherSettings
        {
            ActiveProfileId = current.Id,
            Profiles = [current],
            SetupCompleted = true,
            StartCodexAfterSwitch = true
        });
    }

    /// <summary>
    /// Creates an empty profile folder with marker, metadata and credential setting, then records
    /// it in settings; an already existing generated path is refused rather than reused.
    /// </summary>
    public ProfileDefinition AddProfile(string name)
    {
        var settings = Settings;
        ValidateName(name, settings.Profiles);
        var profile = CreateDefinition(name.Trim());
        var path = StoragePath(profile);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException(Localization.F($"The generated profile path already exists: {path}"));

        Directory.CreateDirectory(path);
        try
        {
            WriteMarker(path, profile.Id);
            WriteMetadata(path, profile);
            EnsureFileCredentialStore(path);
            settings.Profiles.Add(profile);
            _settingsStore.Save(settings);
            return profile;
        }
        catch
        {
            // Cleanup is best effort: a delete failure is swallowed so the caller sees the
            // original exception.
            try { Directory.Delete(path, recursive: true); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Points .codex at another profile. The target is looked up again by Id so the current stored
    /// or discovered entry is used. With no recognized active profile, .codex is only linked when
    /// nothing exists there yet. Otherwise a plain .codex folder is first moved to the active
    /// profile's storage path and linked, and the junction is then repointed at the target.
    /// </summary>
    public void SwitchTo(ProfileDefinition target)
    {
        var settings = Settings;
        target = settings.Profiles.FirstOrDefault(profile => profile.Id == target.Id)
            ?? throw new InvalidOperationException(Localization.T("The selected profile no longer exists."));

        var active = DetectActiveProfile();
        if (active is null)
        {
            // Anything unrecognized already at .codex is left alone; only a completely absent
            // .codex is linked straight to the target.
            if (Directory.Exists(ActivePath) || File.Exists(ActivePath) || UsesJunction)
                throw new InvalidOperationException(Localization.T("The .codex folder or link is unrecognized. It has not been changed."));
            var adoptedPath = StoragePath(target);
            if (!Directory.Exists(adoptedPath) || (File.GetAttributes(adoptedPath) & FileAttributes.ReparsePoint) != 0
                || ReadMetadata(adoptedPath)?.Id != target.Id)
                throw new IOException(Localization.T("The selected profile folder is missing or invalid."));
            EnsureFileCredentialStore(adoptedPath);
            DirectoryJunction.Create(ActivePath, adoptedPath);
            settings.ActiveProfileId = target.Id;
            _settingsStore.Save(settings);
            return;
        }

        var currentPath = StoragePath(active);
        var targetPath = StoragePath(target);

        if (!Directory.Exists(ActivePath))
            throw new DirectoryNotFoundException(Localization.F($"Active Codex directory is missing: {ActivePath}"));

        if (active.Id != target.Id && !Directory.Exists(targetPath))
            throw new DirectoryNotFoundException(Localization.F($"Target profile directory is missing: {targetPath}"));

        // In plain-folder mode the active data is about to move to its storage path, so that path
        // must still be free.
        if (!UsesJunction && Directory.Exists(currentPath))
            throw new IOException(Localization.F($"Cannot switch safely because {currentPath} already exists. No folders were changed."));

        // Before anything moves, profile.json is added where missing and checked: always for the
        // active and target profiles, and in plain-folder mode for every other profile with a real
        // folder. The active folder is .codex itself while it is still plain. WriteMetadata throws
        // on an Id mismatch, which stops the switch with no folder moved.
        foreach (var profile in settings.Profiles)
        {
            var profilePath = profile.Id == active.Id && !UsesJunction ? ActivePath : StoragePath(profile);
            if (profile.Id == active.Id || profile.Id == target.Id || (!UsesJunction && Directory.Exists(profilePath) && (File.GetAttributes(profilePath) & FileAttributes.ReparsePoint) == 0))
            {
                if (!Directory.Exists(profilePath) || (File.GetAttributes(profilePath) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(Localization.F($"Profile folder is missing or is itself a link: {profilePath}"));
                WriteMetadata(profilePath, profile);
            }
        }
        // Switching to the already active profile in plain-folder mode targets .codex itself;
        // otherwise the credential setting and marker go into the target's storage folder.
        EnsureFileCredentialStore(active.Id == target.Id && !UsesJunction ? ActivePath : targetPath);
        WriteMarker(active.Id == target.Id && !UsesJunction ? ActivePath : targetPath, target.Id);

        // Converts a plain .codex into the junction layout: the folder moves to the active
        // profile's storage path and .codex becomes a junction to it, with the rename reversed if
        // the junction fails. From here on UsesJunction reads true.
        if (!UsesJunction)
        {
            Directory.Move(ActivePath, currentPath);
            try
            {
                DirectoryJunction.Create(ActivePath, currentPath);
            }
            catch
            {
                Directory.Move(currentPath, ActivePath);
                throw;
            }
        }
        // Directory.Delete without recursion removes only the junction, not the folder it points
        // at; if the new junction fails, the one to the active folder is recreated.
        if (active.Id != target.Id)
        {
            Directory.Delete(ActivePath);
            try
            {
                DirectoryJunction.Create(ActivePath, targetPath);
            }
            catch
            {
                DirectoryJunction.Create(ActivePath, currentPath);
                throw;
            }
        }

        // Settings are saved last, so a failure above leaves the stored active Id unchanged.
        settings.ActiveProfileId = target.Id;
        settings.SetupCompleted = true;
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// Makes target current when .codex is unrecognized. A plain .codex folder is kept: it moves
    /// into the target's folder if that folder does not exist yet, or otherwise into a new
    /// "Recovered" profile. A previous junction is removed and replaced. If the final junction
    /// fails, the old link or the moved folder is put back.
    /// </summary>
    public void SetSelectedAsCurrent(ProfileDefinition target)
    {
        if (DetectActiveProfile() is not null)
            throw new InvalidOperationException(Localization.T("A current profile is already recognized. Use Open / switch."));
        target = Profiles.FirstOrDefault(p => p.Id == target.Id)
            ?? throw new InvalidOperationException(Localization.T("The selected profile no longer exists. Add a new profile first."));
        var targetPath = StoragePath(target);
        // Read before anything changes, so the old link can be recreated on failure.
        var linkTarget = new DirectoryInfo(ActivePath).LinkTarget;
        if (File.Exists(targetPath) || new DirectoryInfo(targetPath).LinkTarget is not null)
            throw new IOException(Localization.T("The selected profile path is a file or link. It has not been changed."));
        if (Directory.Exists(targetPath) && ReadMetadata(targetPath)?.Id != target.Id)
            throw new IOException(Localization.T("The selected profile folder has invalid metadata. It has not been changed."));
        if (linkTarget is null && File.Exists(ActivePath))
            throw new IOException(Localization.T(".codex is a file. Move it to a backup location first."));

        var settings = Settings;
        string? recoveredPath = null;
        if (linkTarget is null && Directory.Exists(ActivePath))
        {
            // With the target folder absent, .codex becomes the target's data; with it present,
            // .codex becomes a new profile named "Recovered" plus the local time as yyyy-MM-dd
            // HH-mm-ss, and the target keeps its own folder.
            var recoveredProfile = Directory.Exists(targetPath) ? CreateDefinition("Recovered " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")) : target;
            recoveredPath = StoragePath(recoveredProfile);
            Directory.Move(ActivePath, recoveredPath);
            try
            {
                var oldMetadata = Path.Combine(recoveredPath, "profile.json");
                // A profile.json carried over from the unrecognized folder is set aside under a
                // unique name; otherwise WriteMetadata would keep it or throw on its Id.
                if (File.Exists(oldMetadata)) File.Move(oldMetadata, oldMetadata + ".before-recovery-" + Guid.NewGuid().ToString("N"));
                WriteMetadata(recoveredPath, recoveredProfile);
                WriteMarker(recoveredPath, recoveredProfile.Id);
                // A new recovered profile is only added to the in-memory list and is saved
                // together with the new active Id at the end.
                if (recoveredProfile.Id != target.Id) settings.Profiles.Add(recoveredProfile);
            }
            catch { Directory.Move(recoveredPath, ActivePath); throw; }
        }
        try
        {
            // Created only when missing, so an existing target folder keeps its files and
            // metadata.
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
                WriteMetadata(targetPath, target);
                WriteMarker(targetPath, target.Id);
            }
            EnsureFileCredentialStore(targetPath);
        }
        catch { if (recoveredPath is not null) Directory.Move(recoveredPath, ActivePath); throw; }
        // Only a junction is deleted here, with File.Delete because its target may be gone; a plain
        // .codex folder was already moved out above.
        if (linkTarget is not null) File.Delete(ActivePath);
        try { DirectoryJunction.Create(ActivePath, targetPath); }
        catch
        {
            if (linkTarget is not null) DirectoryJunction.Create(ActivePath, Path.GetFullPath(linkTarget, _userRoot));
            else if (recoveredPath is not null) Directory.Move(recoveredPath, ActivePath);
            throw;
        }
        settings.ActiveProfileId = target.Id;
        settings.SetupCompleted = true;
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// Changes a profile's name in profile.json and in settings, while Id and folder stay the same;
    /// Single throws if the Id is no longer listed. The metadata is edited where the data actually
    /// is, which is .codex when this profile is active and still a plain folder.
    /// </summary>
    public void RenameProfile(ProfileDefinition profile, string name)
    {
        var settings = Settings;
        profile = settings.Profiles.Single(p => p.Id == profile.Id);
        ValidateName(name, [.. settings.Profiles.Where(p => p.Id != profile.Id)]);
        var renamed = profile with { Name = name.Trim() };
        var path = DetectActiveProfile()?.Id == profile.Id && !UsesJunction ? ActivePath : StoragePath(profile);
        if (Directory.Exists(path))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(Localization.T("The profile folder is itself a link."));
            var metadataPath = Path.Combine(path, "profile.json");
            // A missing profile.json is rebuilt with the profile's Id and an empty description; an
            // existing one keeps its description and only the name changes.
            var metadata = File.Exists(metadataPath) ? JsonSerializer.Deserialize<ProfileMetadata>(File.ReadAllText(metadataPath)) : new ProfileMetadata(profile.Id, profile.Name, "");
            if (metadata?.Id != profile.Id) throw new IOException(Localization.T("Profile metadata does not match."));
            // Writing a .tmp file and moving it over the original means a failed write leaves the
            // old profile.json intact.
            File.WriteAllText(metadataPath + ".tmp", JsonSerializer.Serialize(metadata with { Name = renamed.Name }, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(metadataPath + ".tmp", metadataPath, true);
        }
        // Replaced at its own index, so the list order is kept.
        settings.Profiles[settings.Profiles.FindIndex(p => p.Id == profile.Id)] = renamed;
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// Removes a profile from settings and moves its folder to a .codex-deleted-&lt;guid&gt; name
    /// in the user root. Returns that path, or null when the profile had no folder. It refuses to
    /// delete the only profile, the active one, or any profile while the active one is unknown. The
    /// new name does not match .codex-profile-*, so the Settings scan does not find the folder
    /// again.
    /// </summary>
    public string? DeleteProfile(ProfileDefinition profile)
    {
        var settings = Settings;
        if (settings.Profiles.Count <= 1) throw new InvalidOperationException(Localization.T("The last profile cannot be deleted. You can rename it."));
        profile = settings.Profiles.Single(p => p.Id == profile.Id);
        var active = DetectActiveProfile();
        if (active is null || active.Id == profile.Id) throw new InvalidOperationException(Localization.T("Switch to another profile before deleting this one."));
        var path = StoragePath(profile);
        string? deleted = null;
        if (File.Exists(path) || new DirectoryInfo(path).LinkTarget is not null) throw new IOException(Localization.T("The profile path is a file or link. It has not been changed."));
        if (Directory.Exists(path))
        {
            deleted = Path.Combine(_userRoot, ".codex-deleted-" + Guid.NewGuid().ToString("N"));
            Directory.Move(path, deleted);
        }
        settings.Profiles.RemoveAll(p => p.Id == profile.Id);
        // If saving fails the folder is moved back, so settings and disk still agree.
        try { _settingsStore.Save(settings); }
        catch { if (deleted is not null) Directory.Move(deleted, path); throw; }
        return deleted;
    }

    /// <summary>
    /// The Id is the first 12 of the 32 hex digits of a new GUID, and the folder name is built from
    /// it, e.g. Id 0123456789ab gives .codex-profile-0123456789ab.
    /// </summary>
    private static ProfileDefinition CreateDefinition(string name)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        return new ProfileDefinition(id, name, ".codex-profile-" + id);
    }

    /// <summary>
    /// Returns null instead of throwing when profile.json is missing or unreadable, is not valid
    /// JSON, or lacks an Id or name; the storage folder name comes from the directory read, not
    /// from the file.
    /// </summary>
    private static ProfileDefinition? ReadMetadata(string directory)
    {
        try
        {
            var metadataPath = Path.Combine(directory, "profile.json");
            var metadata = JsonSerializer.Deserialize<ProfileMetadata>(File.ReadAllText(metadataPath));
            if (metadata is null || string.IsNullOrWhiteSpace(metadata.Id) || string.IsNullOrWhiteSpace(metadata.Name))
                return null;

            return new ProfileDefinition(metadata.Id, metadata.Name, Path.GetFileName(directory));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes profile.json only when absent. An existing file is never rewritten, even with a
    /// different name, but it must carry the same Id or the call throws. An unparsable file counts
    /// as a mismatch.
    /// </summary>
    private static void WriteMetadata(string directory, ProfileDefinition profile)
    {
        var metadataPath = Path.Combine(directory, "profile.json");
        if (File.Exists(metadataPath))
        {
            if (ReadMetadata(directory)?.Id != profile.Id)
                throw new IOException(Localization.F($"Profile metadata does not match: {metadataPath}"));
            return;
        }
        File.WriteAllText(metadataPath, JsonSerializer.Serialize(new ProfileMetadata(profile.Id, profile.Name, ""), new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Checks the trimmed name: 1 to 40 characters, no control characters, no clash with the list
    /// ignoring case. For example, "  Work  " passes as "Work" but fails if "work" is listed, and
    /// an all-space name trims to length 0 and fails.
    /// </summary>
    private static void ValidateName(string name, IReadOnlyCollection<ProfileDefinition> existing)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 40)
            throw new ArgumentException(Localization.T("Profile name must contain between 1 and 40 characters."));
        if (name.Any(char.IsControl))
            throw new ArgumentException(Localization.T("Profile name cannot contain control characters."));
        if (existing.Any(profile => profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(Localization.F($"A profile named '{name}' already exists."));
    }

    /// <summary>
    /// Any read error is treated like a missing marker and gives null.
    /// </summary>
    private static string? ReadMarker(string directory)
    {
        try
        {
            var markerPath = Path.Combine(directory, MarkerFileName);
            return File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any existing marker.
    /// </summary>
    private static void WriteMarker(string directory, string profileId)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, MarkerFileName), profileId);
    }

    /// <summary>
    /// Shape of profile.json; this class writes Description empty and keeps it unchanged on rename.
    /// </summary>
    private sealed record ProfileMetadata(string Id, string Name, string Description);
    /// <summary>
    /// Makes config.toml set cli_auth_credentials_store to "file", creating the file if missing.
    /// The first line already assigning the key is rewritten in place. Otherwise the line goes at
    /// the very top, where TOML places it in the root table rather than under any [section] that
    /// follows.
    /// </summary>
    private static void EnsureFileCredentialStore(string directory)
    {
        Directory.CreateDirectory(directory); var path = Path.Combine(directory, "config.toml");
        var text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        if (CredentialStoreRegex().IsMatch(text)) text = CredentialStoreRegex().Replace(text, "cli_auth_credentials_store = \"file\"", 1);
        else { if (text.Length > 0 && !text.EndsWith(Environment.NewLine, StringComparison.Ordinal)) text += Environment.NewLine; text = "cli_auth_credentials_store = \"file\"" + Environment.NewLine + text; }
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// (?m) makes ^ and $ match at each line, so a key assignment on any line, even an indented
    /// one, is found.
    /// </summary>
    private static Regex CredentialStoreRegex() => new(@"(?m)^\s*cli_auth_credentials_store\s*=.*$");
}
