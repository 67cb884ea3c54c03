/*
 * Modal dialog that edits the profile list through ProfileManager. Every button goes through the
 * same AddButton click handler. That handler disables the dialog, runs the action, shows any
 * exception in an error box, then re-enables the dialog and rebuilds the list while keeping the
 * selection by Id. "Set as current" runs a switch with repairUnknown set, and its result is shown
 * over this dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using CodexSwitcher.Models;
using CodexSwitcher.Services;

namespace CodexSwitcher.UI;

/// <summary>
/// Adds, renames and deletes profiles, and sets the selected one as current when .codex is not
/// recognized.
/// </summary>
internal sealed class ManageProfilesForm : Form
{
    private readonly ProfileManager _profiles;
    private readonly SwitchCoordinator _switcher;
    private readonly ListBox _list = new() { Bounds = new Rectangle(12, 12, 260, 196) };

    public ManageProfilesForm(ProfileManager profiles, SwitchCoordinator switcher)
    {
        _profiles = profiles;
        _switcher = switcher;
        Text = Localization.T("Manage profiles");
        ClientSize = new Size(430, 220);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        Controls.Add(_list);
        AddButton(0, "Add", () =>
        {
            var name = NamePrompt.Ask(this, Localization.T("Name of the new profile:"));
            // Cancel adds nothing. An empty or invalid name still reaches AddProfile, and the
            // shared handler shows the exception that AddProfile throws.
            if (name is not null) _profiles.AddProfile(name);
        });
        AddButton(1, "Rename", () =>
        {
            if (_list.SelectedItem is not ProfileDefinition profile) return;
            var name = NamePrompt.Ask(this, Localization.T("New name of the profile:"), profile.Name);
            if (name is not null) _profiles.RenameProfile(profile, name);
        });
        AddButton(2, "Delete", () =>
        {
            // The default button is No (Button2), so pressing Enter does not delete. Without a
            // selection, the button does nothing.
            if (_list.SelectedItem is not ProfileDefinition profile || MessageBox.Show(this,
                    Localization.F($"Delete {profile.Name}? Its folder is kept under a new name."), Localization.T("Delete"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var kept = _profiles.DeleteProfile(profile);
            // A null from DeleteProfile gives the short message. Otherwise the returned location
            // is named in the message.
            MessageBox.Show(this, kept is null ? Localization.F($"{profile.Name} was deleted.") : Localization.F($"{profile.Name} was deleted. Its data is kept in {kept}"), Localization.T("Delete"));
        });
        AddButton(3, "Set as current", async () =>
        {
            if (_list.SelectedItem is ProfileDefinition profile)
                MainForm.ShowResult(this, await _switcher.SwitchAsync(profile, this, repairUnknown: true));
        });
        // The action is empty. Setting DialogResult to Cancel on the button is what closes the
        // modal dialog.
        AddButton(4, "Close", () => { }).DialogResult = DialogResult.Cancel;
        RefreshList();
    }

    /// <summary>
    /// Wraps a synchronous action in an already completed task, so both kinds of action share one
    /// click handler.
    /// </summary>
    private Button AddButton(int row, string text, Action action) => AddButton(row, text, () => { action(); return Task.CompletedTask; });

    private Button AddButton(int row, string text, Func<Task> action)
    {
        // Buttons stack in the right-hand column, 40 pixels apart. For example, row 4 (Close) sits
        // at y = 12 + 4 × 40 = 172.
        var button = new Button { Text = Localization.T(text), Bounds = new Rectangle(284, 12 + row * 40, 134, 30) };
        button.Click += async (_, _) =>
        {
            Enabled = false;
            try { await action(); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "CodexSwitcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { Enabled = true; RefreshList(); }
        };
        Controls.Add(button);
        return button;
    }

    private void RefreshList()
    {
        // Skips the refresh once the dialog has been disposed, which can happen when an awaited
        // action finishes after the dialog is gone.
        if (IsDisposed) return;
        // The Id is read before DataSource is replaced, because a new data source resets the
        // selection.
        var selected = (_list.SelectedItem as ProfileDefinition)?.Id;
        var profiles = _profiles.Profiles;
        _list.DataSource = profiles;
        _list.SelectedItem = profiles.FirstOrDefault(profile => profile.Id == selected);
    }
}
