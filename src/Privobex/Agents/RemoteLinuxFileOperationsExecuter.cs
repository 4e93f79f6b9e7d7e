/*
 * Linux variant of the remote file executer: it reports '/' as the directory separator and "\n" as
 * the newline, and adds operations taking a POSIX file mode. Each of these forwards its path and
 * arguments through the base class's remoteMethod to the matching LinuxFileOperations member and
 * returns the resulting task.
 */
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    public sealed class RemoteLinuxFileOperationsExecuter : RemoteFileOperationsExecuter, ILinuxFileOperationsExecuter
    {
        public RemoteLinuxFileOperationsExecuter(PrivobexAgentClient agentClient) : base(agentClient)
        {
        }

        public override char DirectorySeparator => '/';
        public override string NewLine => "\n";
        public Task CreateDirectoryAsync(string path, int posixFileMode) => this.remoteMethod.InvokeActionAsync(LinuxFileOperations.CreateDirectory, path, posixFileMode);
        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode) => this.remoteMethod.InvokeFuncAsync(LinuxFileOperations.OpenFile, path, fileMode, fileAccess, posixFileMode);
        public Task SetFileModeAsync(string path, int posixFileMode) => this.remoteMethod.InvokeActionAsync(LinuxFileOperations.SetFileMode, path, posixFileMode);
    }
}
