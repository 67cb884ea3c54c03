/*
 * Coordinates a profile change with the running ChatGPT and Codex apps. It detects the active
 * profile, asks the user to confirm a repair or a close, and stops the processes before calling
 * exactly one ProfileManager operation. Folders change only after a final check finds nothing
 * running, and the app is restarted afterwards when the settings ask for it. Every path ends in a
 * SwitchResult; an exception from the profile step becomes a Failure carrying its message.
 */
using System.Windows.Forms;
using CodexSwitcher.Models;

namespace CodexSwitcher.Services;

internal sealed class SwitchCoordinator
{
    private readonly ProfileManager _profiles;
    private readonly CodexProcessService _processes;

    public SwitchCoordinator(ProfileManager profiles, CodexProcessService processes)
    {
        _profiles = profiles;
        _processes = processes;
    }

    /// <summary>
    /// The repair prompt appears only when no active profile is detected; setupName takes
    /// precedence over repairUnknown when the final operation is chosen.
    /// </summary>
    public async Task<SwitchResult> SwitchAsync(ProfileDefinition target, IWin32Window owner, bool repairUnknown = false,
        string? setupName = null)
    {
        var current = _profiles.DetectActiveProfile();
        if (repairUnknown && current is null)
        {
            var repair = MessageBox.Show(
                owner,
                Localization.F($"Set {target.Name} as the current profile?\n\nIf its folder is missing, existing .codex data will become this profile. If both contain data, .codex will be saved as a separate Recovered profile. If no data remains, a fresh profile will be created and you will need to sign in."),
                Localization.T("Recover current profile"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (repair != DialogResult.Yes) return SwitchResult.Cancelled();
        }
        // When the target is already active in link mode, no folders move and Codex is only
        // started if it is not running; if UsesJunction is false, the switch proceeds even for the
        // same profile.
        if (current?.Id == target.Id && _profiles.UsesJunction)
        {
            if (!_processes.GetActivity().IsRunning) _processes.StartDesktopApp();
            return SwitchResult.Success(Localization.F($"{target.Name} is already active."));
        }

        var activity = _processes.GetActivity();
        if (activity.IsRunning)
        {
            // The busy and approval-waiting kinds show their Detail text; plain Running gets a
            // generic warning instead.
            string state = activity.IsPotentiallyUnsafeToClose
                ? Localization.F($"{activity.Detail}. Stop Codex and switch to {target.Name}?")
                : Localization.F($"Codex is open. Its active-task state cannot be guaranteed. Close it and switch to {target.Name}?");
            var confirm = MessageBox.Show(
                owner,
                state + Localization.T("\n\nSwitcher will close ChatGPT and Codex, including tray/background processes. It will try a normal close first, then force-stop any remaining processes after 20 seconds. Unsaved work may be lost and active tasks will be interrupted.\n\nClose the apps and continue?"),
                Localization.T("Confirm account switch"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return SwitchResult.Cancelled();

            // The graceful close gets 20 seconds; after that the processes are force-stopped and
            // polled every 250 ms for up to 5 seconds, roughly 20 checks, before the switch is
            // abandoned.
            bool closed = await _processes.CloseGracefullyAsync(TimeSpan.FromSeconds(20));
            if (!closed)
            {
                _processes.ForceStop();
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (_processes.GetActivity().IsRunning && DateTime.UtcNow < deadline) await Task.Delay(250);
                if (_processes.GetActivity().IsRunning)
                    return SwitchResult.Failure(Localization.T("Some Codex processes are still running. Switching was cancelled."));
            }
        }
        // The state is checked again even when nothing was running at first, which catches an app
        // started while a dialog was open or after the close.
        if (_processes.GetActivity().IsRunning)
            return SwitchResult.Failure(Localization.T("ChatGPT or Codex restarted before switching. No profile folders were changed. Please retry."));

        try
        {

            if (setupName is not null) _profiles.RegisterCurrentProfile(setupName);
            else if (repairUnknown) _profiles.SetSelectedAsCurrent(target);
            else _profiles.SwitchTo(target);
            if (_profiles.Settings.StartCodexAfterSwitch) _processes.StartDesktopApp();
            return SwitchResult.Success(Localization.F($"Switched to {target.Name}."));
        }
        catch (Exception exception)
        {
            return SwitchResult.Failure(exception.Message);
        }
    }
}

/// <summary>
/// WasCancelled separates a user's No from a real failure; Succeeded is false in both cases.
/// </summary>
internal sealed record SwitchResult(bool Succeeded, bool WasCancelled, string Message)
{
    public static SwitchResult Success(string message) => new(true, false, message);
    public static SwitchResult Failure(string message) => new(false, false, message);
    public static SwitchResult Cancelled() => new(false, true, Localization.T("Switch cancelled."));
}
