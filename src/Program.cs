/*
 * With --smoke-test, Main returns the code from SmokeTests.Run and shows no window. Otherwise one
 * AppSettingsStore is shared by ProfileManager and MainForm, and Main returns 0 once the main form
 * closes.
 */
using System.Windows.Forms;
using CodexSwitcher.Services;
using CodexSwitcher.UI;

namespace CodexSwitcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--smoke-test")) return SmokeTests.Run();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var store = new AppSettingsStore();
        var profiles = new ProfileManager(settingsStore: store);
        var switcher = new SwitchCoordinator(profiles, new CodexProcessService());
        Application.Run(new MainForm(profiles, switcher, store));
        return 0;
    }
}
