using CodexSwitcher.Services;

namespace CodexSwitcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--smoke-test")) return SmokeTests.Run();
        return 0;
    }
}
