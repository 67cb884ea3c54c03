using System.Diagnostics;
using CodexSwitcher.Models;

namespace CodexSwitcher.Services;

/// <summary>
/// Finds the ChatGPT and Codex desktop apps, tray and background processes included, tells what
/// they are doing, closes or force-stops them and starts Codex again.
/// </summary>
internal sealed class CodexProcessService
{
    private static readonly string[] ProcessNames = ["ChatGPT", "Codex"];

    public CodexActivity GetActivity()
    {
        var processes = FindProcesses();
        if (processes.Count == 0)
            return new CodexActivity(CodexActivityKind.Stopped, 0, Localization.T("Codex is not running"));
        if (processes.Any(process => Try<string?>(() => process.MainWindowTitle, null)?.IndexOf("approval", StringComparison.OrdinalIgnoreCase) >= 0))
            return new CodexActivity(CodexActivityKind.WaitingForApproval, processes.Count, Localization.T("Codex is waiting for approval"));

        // A quarter second sample; a tenth of one core or more counts as work in progress.
        var sample = TimeSpan.FromMilliseconds(250);
        var before = processes.Select(ProcessorTime).ToList();
        Thread.Sleep(sample);
        var used = processes.Select((process, index) => ProcessorTime(process) - before[index]).Aggregate(TimeSpan.Zero, (sum, time) => sum + time);
        return used.Ticks * 10 >= sample.Ticks
            ? new CodexActivity(CodexActivityKind.PossiblyBusy, processes.Count, Localization.T("Codex appears to be working on a task"))
            : new CodexActivity(CodexActivityKind.Running, processes.Count, Localization.T("Codex is open"));
    }

    /// <summary>
    /// Asks each process to close, then waits until none is left or the time is up.
    /// </summary>
    public async Task<bool> CloseGracefullyAsync(TimeSpan timeout)
    {
        foreach (var process in FindProcesses()) Try(process.CloseMainWindow, false);
        var deadline = DateTime.UtcNow + timeout;
        while (FindProcesses().Count > 0)
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(250);
        }
        return true;
    }

    public void ForceStop()
    {
        foreach (var process in FindProcesses()) Try(() => { process.Kill(); return true; }, false);
    }

    public void StartDesktopApp() => Process.Start(new ProcessStartInfo("Codex") { UseShellExecute = true })?.Dispose();

    private static List<Process> FindProcesses() => [.. ProcessNames.SelectMany(Process.GetProcessesByName)];

    private static TimeSpan ProcessorTime(Process process) => Try(() => process.TotalProcessorTime, TimeSpan.Zero);

    // A process can exit, or be out of reach, between being found and being read.
    private static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { return fallback; }
    }
}
