/*
 * Main window: a fixed 420x280 form with a label for the recognized profile, the saved profiles, a
 * start-after-switch box and two buttons. Switches go through Run, which disables the whole form
 * while SwitchCoordinator works, then shows the result and reloads everything from ProfileManager.
 * Toggling the check box saves the settings at once through the shared store. After the form is
 * first shown, StartUp either opens the manage dialog or keeps asking for a name for the existing
 * .codex data.
 */
using System.Drawing;
using System.Windows.Forms;
using CodexSwitcher.Models;
using CodexSwitcher.Services;

namespace CodexSwitcher.UI;

/// <summary>
/// Shows the current profile and the profiles, switches to the selected one and holds the
/// start-after-switch setting.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ProfileManager _profiles;
    private readonly SwitchCoordinator _switcher;
    private readonly AppSettingsStore _store;
    private readonly Label _current = new() { Bounds = new Rectangle(12, 12, 396, 22) };
    private readonly ListBox _list = new() { Bounds = new Rectangle(12, 40, 396, 160) };
    private readonly CheckBox _startCodex = new() { Bounds = new Rectangle(12, 208, 396, 24) };

    public MainForm(ProfileManager profiles, SwitchCoordinator switcher, AppSettingsStore store)
    {
        _profiles = profiles;
        _switcher = switcher;
        _store = store;
        Text = "CodexSwitcher";
        ClientSize = new Size(420, 280);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        _startCodex.Text = Localization.T("Start Codex after switching");
        var open = new Button { Text = Localization.T("Open / switch"), Bounds = new Rectangle(12, 240, 190, 28) };
        var manage = new Button { Text = Localization.T("Manage profiles"), Bounds = new Rectangle(218, 240, 190, 28) };
        open.Click += async (_, _) =>
        {
            // Nothing happens when no profile is selected.
            if (_list.SelectedItem is ProfileDefinition target) await Run(() => _switcher.SwitchAsync(target, this));
        };
        manage.Click += (_, _) => OpenManage();
        Controls.AddRange([_current, _list, _startCodex, open, manage]);
        // The first refresh runs before the CheckedChanged handler is attached, so loading the
        // saved value into the box does not write the file again.
        RefreshView();
        // Later refreshes set Checked while this handler is attached. They save only when the
        // value really changes, because CheckedChanged fires only on a change.
        _startCodex.CheckedChanged += (_, _) =>
        {
            // The whole object returned by Settings is saved, with only this flag changed.
            var settings = _profiles.Settings;
            settings.StartCodexAfterSwitch = _startCodex.Checked;
            _store.Save(settings);
        };
        // StartUp waits for Shown, so its prompts open over a visible main window.
        Shown += async (_, _) => await StartUp();
    }

    /// <summary>
    /// Shows a switch result that is not a cancellation, with an error icon for a failure.
    /// </summary>
    public static void ShowResult(IWin32Window owner, SwitchResult result)
    {
        // A cancelled result shows nothing. Any other result shows its message, with an error icon
        // unless it succeeded.
        if (!result.WasCancelled)
            MessageBox.Show(owner, result.Message, "CodexSwitcher", MessageBoxButtons.OK,
                result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    private async Task StartUp()
    {
        // The name is asked again after a refusal, until setup is done or cancelled.
        if (!_profiles.ShouldShowStartupSetup && _profiles.NeedsCurrentProfileSetup) OpenManage();
        // Each pass asks for a name, and Cancel (null) ends the loop. The profile passed carries
        // an empty id and path and the trimmed name, while setupName gets the text exactly as
        // typed. The loop repeats while ShouldShowStartupSetup stays true, for example after a
        // name is refused.
        while (_profiles.ShouldShowStartupSetup && NamePrompt.Ask(this, Localization.T("Name the Codex data now in .codex:")) is { } name)
            await Run(() => _switcher.SwitchAsync(new ProfileDefinition("", name.Trim(), ""), this, setupName: name));
    }

    private async Task Run(Func<Task<SwitchResult>> action)
    {
        // Disabling the form blocks a second click during the await. The finally block re-enables
        // it and refreshes the view even when the action throws.
        Enabled = false;
        try { ShowResult(this, await action()); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "CodexSwitcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Enabled = true; RefreshView(); }
    }

    private void OpenManage()
    {
        // The using block disposes the dialog after it closes modally. The refresh that follows
        // picks up any profiles it added, renamed or deleted.
        using (var dialog = new ManageProfilesForm(_profiles, _switcher)) dialog.ShowDialog(this);
        RefreshView();
    }

    private void RefreshView()
    {
        var settings = _profiles.Settings;
        var active = _profiles.DetectActiveProfile();
        _current.Text = Localization.T("Current profile") + ": " + (active?.Name ?? Localization.T("none recognized"));
        _list.DataSource = settings.Profiles;
        // Entries are matched by Id to the detected profile, not by object reference.
        _list.SelectedItem = settings.Profiles.FirstOrDefault(profile => profile.Id == active?.Id);
        _startCodex.Checked = settings.StartCodexAfterSwitch;
    }
}
