using System.Diagnostics;
using CodexSwitcher.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodexSwitcher.Tests;

/// <summary>
/// Runs the Codex stand-in from stubs/ and a throwaway folder; stops every Codex process at the end.
/// </summary>
public abstract class StandIn : IDisposable
{
    protected static readonly string StandInFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Codex/bin/Debug/net10.0"));
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "CodexSwitcherTests", Guid.NewGuid().ToString("N"));
    internal readonly CodexProcessService Processes = new();

    protected StandIn()
    {
        Localization.Language = "en";
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(StandInFolder)) Environment.SetEnvironmentVariable("PATH", StandInFolder + Path.PathSeparator + path);
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// Started through a shell so that it is not this process's child and its CPU time is read.
    /// </summary>
    protected static void Start(string arguments = "")
    {
        Process.Start("/bin/sh", $"-c '\"{StandInFolder}/Codex\" {arguments} &'")!.WaitForExit();
        WaitFor(() => Process.GetProcessesByName("Codex").Length > 0);
        Thread.Sleep(1000);
    }

    protected static bool WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(100);
        return condition();
    }

    protected void StopAll()
    {
        Processes.ForceStop();
        WaitFor(() => Process.GetProcessesByName("Codex").Length == 0);
    }

    public void Dispose()
    {
        StopAll();
        var codex = Path.Combine(Root, ".codex");
        if (new DirectoryInfo(codex).LinkTarget is not null) File.Delete(codex);
        Directory.Delete(Root, true);
    }
}
