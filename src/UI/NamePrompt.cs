using System.Drawing;
using System.Windows.Forms;
using CodexSwitcher.Services;

namespace CodexSwitcher.UI;

/// <summary>
/// Asks for a profile name. OK passes on whatever the box holds, an empty box too, so that the
/// services' own check answers it; Cancel gives null.
/// </summary>
internal static class NamePrompt
{
    public static string? Ask(IWin32Window owner, string question, string name = "")
    {
        using var form = new Form
        {
            Text = "CodexSwitcher", ClientSize = new Size(360, 110), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false
        };
        var box = new TextBox { Text = name, Bounds = new Rectangle(12, 40, 336, 24) };
        var ok = new Button { Text = Localization.T("OK"), DialogResult = DialogResult.OK, Bounds = new Rectangle(192, 74, 75, 26) };
        var cancel = new Button { Text = Localization.T("Cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(273, 74, 75, 26) };
        form.Controls.AddRange([new Label { Text = question, Bounds = new Rectangle(12, 12, 336, 22) }, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
