// Stand-in for the ChatGPT and Codex desktop apps, which cannot run here. Its apphost is named
// Codex, so CodexSwitcher finds, closes and starts it as it would the real app. It runs until asked
// to close (SIGTERM); --busy keeps one core busy as an app at work does; --ignore-close ignores the
// close request, so only a force stop ends it.
using System.Runtime.InteropServices;

using var ignoreClose = args.Contains("--ignore-close")
    ? PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => context.Cancel = true)
    : null;
if (args.Contains("--busy"))
    while (true) { }
Thread.Sleep(Timeout.Infinite);
