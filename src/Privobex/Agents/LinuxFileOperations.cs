using System.IO;

namespace Privobex.Agents;

/// <summary>
/// File operations that run on a Linux agent, called through <see cref="RemoteMethodInvoker"/>.
/// </summary>
internal static class LinuxFileOperations
{
    /// <summary>
    /// posixFileMode holds Unix permission bits, for example 0b111_101_000 for rwxr-x---.
    /// </summary>
    public static void CreateDirectory(string path, int posixFileMode) => Directory.CreateDirectory(path, (UnixFileMode)posixFileMode);

    public static Stream OpenFile(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode) => new FileStream(path, new FileStreamOptions
    {
        Mode = fileMode,
        Access = fileAccess,
        UnixCreateMode = fileMode is FileMode.Open or FileMode.Truncate ? null : (UnixFileMode)posixFileMode
    });

    public static void SetFileMode(string path, int posixFileMode) => File.SetUnixFileMode(path, (UnixFileMode)posixFileMode);
}
