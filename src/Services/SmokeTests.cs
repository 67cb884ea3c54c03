/*
 * Runs an end-to-end self-check of localization and profile storage in a throwaway folder under
 * the temp directory. It returns 0 on success, 3 when a translation check fails and 2 when any
 * later step throws. The stages build on each other: profiles are created and switched, then their
 * links are deleted or redirected and their storage moved away, and the manager must detect,
 * repair or migrate each layout. A second manager with empty settings checks recovery from disk
 * alone, and a separate onboarding root covers first-run registration, rename and deletion.
 */
using CodexSwitcher.Models;

namespace CodexSwitcher.Services;

internal static class SmokeTests
{
    public static int Run()
    {
        // Switches the shared language to Russian so both T and the interpolated F are compared
        // with known text; it is set back to "en" before the storage checks.
        Localization.Language = "ru";
        if (Localization.T("Current profile") != "Текущий профиль" ||
            Localization.F($"Switched to {"Personal"}.") != "Выбран профиль Personal.")
        {
            return 3;
        }
        Localization.Language = "en";
        if (Localization.T("Current profile") != "Current profile") return 3;

        // A GUID-named root keeps repeated runs apart, and the settings folder "local" sits beside
        // the profile root rather than inside .codex.
        var root = Path.Combine(Path.GetTempPath(), "CodexSwitcherSmoke", Guid.NewGuid().ToString("N"));
        var local = Path.Combine(root, "local");

        try
        {
            // Pre-existing .codex content is what Initialize must carry into the first profile;
            // alpha.txt later serves as Home's marker file.
            Directory.CreateDirectory(Path.Combine(root, ".codex"));
            File.WriteAllText(Path.Combine(root, ".codex", "alpha.txt"), "alpha");
            var store = new AppSettingsStore(local);
            var manager = new ProfileManager(root, store);
            manager.Initialize("Home");
            var home = manager.Profiles.Single(profile => profile.Name == "Home");
            // Requires both that the manager reports link mode and that the marker now sits in
            // Home's own storage directory.
            Require(manager.UsesJunction && File.Exists(Path.Combine(manager.StoragePath(home), "alpha.txt")),
                "Initial data must live in permanent storage.");

            // Each profile gets its own marker file, so after a switch the file visible under
            // root/.codex shows which storage is mounted.
            var work = manager.AddProfile("Work");
            var client = manager.AddProfile("Client EU");
            File.WriteAllText(Path.Combine(manager.StoragePath(work), "work.txt"), "work");
            File.WriteAllText(Path.Combine(manager.StoragePath(client), "client.txt"), "client");

            // A round trip Work, Client EU, Home is judged by the detected name and the visible
            // marker; the count of 3 also shows that switching created no extra profiles.
            manager.SwitchTo(work);
            var detectedWork = manager.DetectActiveProfile();
            bool workOk = detectedWork?.Name == "Work" &&
                File.Exists(Path.Combine(root, ".codex", "work.txt")) &&
                manager.Profiles.Count == 3;

            manager.SwitchTo(client);
            var detectedClient = manager.DetectActiveProfile();
            bool clientOk = detectedClient?.Name == "Client EU" &&
                File.Exists(Path.Combine(root, ".codex", "client.txt"));

            manager.SwitchTo(home);
            var detectedHome = manager.DetectActiveProfile();
            bool homeOk = detectedHome?.Name == "Home" &&
                File.Exists(Path.Combine(root, ".codex", "alpha.txt"));
            Require(workOk && clientOk && homeOk, "Switch round trip failed.");
            Require(manager.Profiles.All(p => Directory.Exists(manager.StoragePath(p))),
                "All storage folders must remain present.");

            // A file written through ActivePath must appear in Home's storage, proving the active
            // path resolves to that storage.
            File.WriteAllText(Path.Combine(manager.ActivePath, "through-link.txt"), "persisted");
            Require(File.Exists(Path.Combine(manager.StoragePath(home), "through-link.txt")),
                "Writes must reach permanent storage.");

            // This manager shares the profile root but starts with an empty settings folder, so
            // its three profiles and active Home must come from disk alone.
            var recoveredLocal = Path.Combine(root, "fresh-settings");
            var recovered = new ProfileManager(root, new AppSettingsStore(recoveredLocal));
            Require(recovered.Profiles.Count == 3 && recovered.DetectActiveProfile()?.Id == home.Id,
                "Recovery without settings failed.");

            // Deleting ActivePath removes only the link; detection must then return null instead
            // of a remembered ID, and SwitchTo must recreate the link.
            Directory.Delete(manager.ActivePath);
            Require(recovered.DetectActiveProfile() is null,
                "Missing links must not use cached active IDs.");
            recovered.SwitchTo(home);
            Require(recovered.DetectActiveProfile()?.Id == home.Id,
                "Restoring a missing junction failed.");
            // Moves Home's real storage into .codex and deletes every profile.json, which leaves a
            // plain folder and no metadata; Home's copy is found at ActivePath because it now
            // lives there.
            Directory.Delete(manager.ActivePath);
            Directory.Move(manager.StoragePath(home), manager.ActivePath);

            foreach (var profile in manager.Profiles)
            {
                string dir = profile.Id == home.Id
                    ? manager.ActivePath
                    : manager.StoragePath(profile);
                File.Delete(Path.Combine(dir, "profile.json"));
            }
            // Switching from that layout must restore link mode, return alpha.txt to Home's
            // storage and write profile.json for all three profiles.
            manager.SwitchTo(work);
            bool migratedActive = manager.UsesJunction && manager.DetectActiveProfile()?.Id == work.Id;
            bool originalStillPermanent = File.Exists(Path.Combine(manager.StoragePath(home), "alpha.txt"));
            Require(migratedActive && originalStillPermanent, "Legacy migration failed.");
            Require(manager.Profiles.All(p => File.Exists(Path.Combine(manager.StoragePath(p), "profile.json"))),
                "Migration must add metadata to every profile.");

            // A folder unknown to every profile becomes the link target; detection must not match
            // it, and SwitchTo must throw InvalidOperationException while keep.txt stays
            // reachable.
            Directory.Delete(manager.ActivePath);
            var unknown = Path.Combine(root, "unrecognized");
            Directory.CreateDirectory(unknown);
            File.WriteAllText(Path.Combine(unknown, "keep.txt"), "keep");
            DirectoryJunction.Create(manager.ActivePath, unknown);
            Require(manager.DetectActiveProfile() is null, "Unknown targets must not use cached settings.");
            bool blocked = false;
            try { manager.SwitchTo(home); } catch (InvalidOperationException) { blocked = true; }
            Require(blocked && File.Exists(Path.Combine(manager.ActivePath, "keep.txt")),
                "Unknown links must remain untouched.");

            // A link to a missing folder counts as broken: there is no active profile, yet
            // SetSelectedAsCurrent repairs it to Home without touching the unrelated folder.
            Directory.Delete(manager.ActivePath);
            DirectoryJunction.Create(manager.ActivePath, Path.Combine(root, "missing-target"));
            Require(manager.DetectActiveProfile() is null,
                "Broken junctions must have no active profile.");
            manager.SetSelectedAsCurrent(home);
            Require(manager.DetectActiveProfile()?.Id == home.Id,
                "Repair must activate the selected profile.");
            Require(File.Exists(Path.Combine(unknown, "keep.txt")),
                "Recovery must preserve other profile data.");

            // Pointing the link back at the unknown folder and repairing to Work must activate
            // Work while keep.txt stays where it was.
            Directory.Delete(manager.ActivePath);
            DirectoryJunction.Create(manager.ActivePath, unknown);
            manager.SetSelectedAsCurrent(work);
            Require(manager.DetectActiveProfile()?.Id == work.Id &&
                File.Exists(Path.Combine(unknown, "keep.txt")),
                "Unknown target recovery must preserve its contents.");

            // Home's storage is moved aside and a regular .codex with new data replaces the link;
            // recovery must adopt that folder as Home's storage.
            Directory.Delete(manager.ActivePath);
            Directory.Move(manager.StoragePath(home), Path.Combine(root, "saved-home"));
            Directory.CreateDirectory(manager.ActivePath);
            File.WriteAllText(Path.Combine(manager.ActivePath, "current-data.txt"), "preserve me");
            manager.SetSelectedAsCurrent(home);
            Require(manager.DetectActiveProfile()?.Id == home.Id &&
                File.ReadAllText(Path.Combine(manager.StoragePath(home), "current-data.txt")) == "preserve me",
                "Recovery must adopt regular .codex into missing selected storage.");
            // Client's storage is moved away to show that a profile missing on disk does not stop
            // a switch to another profile.
            Directory.Move(manager.StoragePath(client), Path.Combine(root, "saved-client"));
            manager.SwitchTo(work);
            Require(manager.DetectActiveProfile()?.Id == work.Id, "Deleted unrelated profiles must not block switching.");

            // Now Home's storage and a regular .codex both hold data, so .codex must go to exactly
            // one new profile named "Recovered …" while Home keeps current-data.txt.
            Directory.Delete(manager.ActivePath);
            Directory.CreateDirectory(manager.ActivePath);
            File.WriteAllText(Path.Combine(manager.ActivePath, "unrecognized-data.txt"), "preserve both");
            manager.SetSelectedAsCurrent(home);
            var recoveredExisting = manager.Profiles.Single(p => p.Name.StartsWith("Recovered "));
            Require(File.Exists(Path.Combine(manager.StoragePath(recoveredExisting), "unrecognized-data.txt")) &&
                File.Exists(Path.Combine(manager.StoragePath(home), "current-data.txt")),
                "Both existing directories must be preserved.");

            // Client's storage is still absent, so repairing a broken link to Client must create
            // fresh storage that includes profile.json.
            Directory.Delete(manager.ActivePath);
            DirectoryJunction.Create(manager.ActivePath, Path.Combine(root, "deleted-profile"));
            manager.SetSelectedAsCurrent(client);
            Require(manager.DetectActiveProfile()?.Id == client.Id &&
                File.Exists(Path.Combine(manager.StoragePath(client), "profile.json")),
                "Deleted selected storage must be recreated for a broken link.");
            Console.WriteLine("Smoke tests passed: permanent storage, junction switching, metadata recovery, missing link detection, and legacy migration.");
            // Onboarding uses its own root and settings folder, so the profiles above play no part
            // in first-run detection.
            var onboardingRoot = Path.Combine(root, "onboarding");
            Directory.CreateDirectory(Path.Combine(onboardingRoot, ".codex"));
            File.WriteAllText(Path.Combine(onboardingRoot, ".codex", "existing-history.txt"), "history");
            var first = new ProfileManager(onboardingRoot, new AppSettingsStore(Path.Combine(root, "onboarding-settings")));
            // Existing .codex data with no settings must trigger setup, and registering must keep
            // that data visible through the new link.
            Require(first.NeedsCurrentProfileSetup, "First install must prompt for the current profile.");
            first.RegisterCurrentProfile("My account");
            Require(!first.NeedsCurrentProfileSetup && first.UsesJunction &&
                File.Exists(Path.Combine(first.ActivePath, "existing-history.txt")),
                "Onboarding must preserve existing Codex data.");
            // A new manager over the same settings stands in for a restart: it must find "My
            // account" active without asking for setup.
            var restart = new ProfileManager(onboardingRoot, new AppSettingsStore(Path.Combine(root, "onboarding-settings")));
            Require(!restart.ShouldShowStartupSetup && restart.DetectActiveProfile()?.Name == "My account",
                "Upgrade must reuse existing current profile without prompting.");

            // Turns .codex back into a regular folder with new data and moves the registered
            // storage aside; setup must prompt again, and re-registering the same name must reuse
            // the old ID and adopt new-history.txt.
            var activeExistingProfile = first.DetectActiveProfile()!;
            Directory.Delete(first.ActivePath);
            Directory.Move(first.StoragePath(activeExistingProfile), Path.Combine(onboardingRoot, "old-data"));
            Directory.CreateDirectory(first.ActivePath);
            File.WriteAllText(Path.Combine(first.ActivePath, "new-history.txt"), "new history");
            Require(first.NeedsCurrentProfileSetup, "Stale settings must prompt again.");
            Require(first.ShouldShowStartupSetup, "Missing profiles must still allow onboarding.");
            first.RegisterCurrentProfile("My account");
            Require(first.DetectActiveProfile()?.Id == activeExistingProfile.Id &&
                File.Exists(Path.Combine(first.StoragePath(activeExistingProfile), "new-history.txt")),
                "Setup must reuse a missing named profile and adopt current data.");

            // After the rename, detection must report the new name; deleting the only profile must
            // throw InvalidOperationException.
            first.RenameProfile(activeExistingProfile, "Renamed account");
            Require(first.DetectActiveProfile()?.Name == "Renamed account", "Rename must update active metadata.");
            bool lastBlocked = false;
            try { first.DeleteProfile(activeExistingProfile); }
            catch (InvalidOperationException) { lastBlocked = true; }
            Require(lastBlocked, "Last profile must not be deleted.");

            // DeleteProfile returns a backup path: the profile leaves the list, but its file must
            // survive under that path.
            var disposable = first.AddProfile("Disposable");
            File.WriteAllText(Path.Combine(first.StoragePath(disposable), "keep.txt"), "recoverable");
            var backup = first.DeleteProfile(disposable);
            Require(first.Profiles.Count == 1 && backup != null &&
                File.Exists(Path.Combine(backup, "keep.txt")),
                "Deletion must remove the profile but preserve recoverable data.");
            // With the link gone but one valid profile left, startup must open management instead
            // of the naming setup.
            Directory.Delete(first.ActivePath);
            Require(!first.ShouldShowStartupSetup,
                "Existing valid profiles must open management rather than duplicate naming setup when link is missing.");
            Console.WriteLine("Startup onboarding, rename, recoverable deletion, and last-profile protection passed.");
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception, including a failed Require, is printed and mapped to exit code 2.
            Console.Error.WriteLine(exception);
            return 2;
        }
        finally
        {
            // A link at .codex is removed on its own before the recursive delete of root; cleanup
            // errors are swallowed so they never change the returned code.
            try
            {
                var codex = Path.Combine(root, ".codex");
                if (new DirectoryInfo(codex).LinkTarget is not null) Directory.Delete(codex);
            }
            catch { }
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the message, which the catch in Run reports before
    /// returning 2.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
