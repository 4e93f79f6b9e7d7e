using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// File operations on a Linux agent; modes are POSIX permission bits.
/// </summary>
public interface ILinuxFileOperationsExecuter
{
    /// <summary>
    /// Creates a directory with the given mode.
    /// </summary>
    Task CreateDirectoryAsync(string path, int posixFileMode);
    /// <summary>
    /// Opens a file held open on the agent; a file it creates gets the given mode.
    /// </summary>
    Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode);
    /// <summary>
    /// Sets a file's mode.
    /// </summary>
    Task SetFileModeAsync(string path, int posixFileMode);
}
