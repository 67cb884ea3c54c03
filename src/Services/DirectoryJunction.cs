using System.Runtime.InteropServices;

namespace CodexSwitcher.Services;

/// <summary>
/// Makes .codex a link to a profile folder: a symbolic link through libc, as Mono runs it.
/// </summary>
internal static class DirectoryJunction
{
    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string targetPath, string linkPath);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr realpath(string path, IntPtr resolved);

    [DllImport("libc")]
    private static extern void free(IntPtr pointer);

    /// <summary>
    /// Throws an IOException when the link cannot be made, so that callers undo their moves.
    /// </summary>
    public static void Create(string linkPath, string targetPath)
    {
        if (symlink(Path.GetFullPath(targetPath), linkPath) != 0)
            throw new IOException(Localization.F($"Could not link {linkPath} to {targetPath} (error {Marshal.GetLastWin32Error()})."));
    }

    /// <summary>
    /// The resolved full path of an existing path; an IOException when it does not exist.
    /// </summary>
    public static string NormalizeExistingPath(string path)
    {
        var resolved = realpath(Path.GetFullPath(path), IntPtr.Zero);
        if (resolved == IntPtr.Zero)
            throw new IOException(Localization.F($"Path does not exist: {path}"));
        try { return Marshal.PtrToStringAnsi(resolved)!; }
        finally { free(resolved); }
    }
}
