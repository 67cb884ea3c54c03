using System.Runtime.InteropServices;
using System.Text;

namespace CodexSwitcher.Services;

/// <summary>
/// net48 has no DirectoryInfo.LinkTarget and no Path.GetFullPath(path, basePath), which the profile
/// code calls; these extension members supply both. Under Mono the link is a symbolic link, read
/// through libc's readlink; a path that is no link gives null.
/// </summary>
internal static class NetFrameworkExtensions
{
    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);

    extension(DirectoryInfo directory)
    {
        public string? LinkTarget
        {
            get
            {
                var buffer = new byte[4096];
                int length = readlink(directory.FullName, buffer, buffer.Length);
                return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
            }
        }
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath) =>
            Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
    }
}
