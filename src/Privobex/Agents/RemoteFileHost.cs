/*
 * Keeps opened files in a process-wide concurrent map keyed by fresh Guids, so remote callers can
 * read, write, resize and close them by id alone. Opening registers the file and returns its id
 * and length, plus its first bytes when write access is absent; later calls look the id up and
 * forward to that file. An unknown id makes the indexer-based methods throw KeyNotFoundException,
 * and a file stays open until CloseFile removes it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Privobex;

namespace Privobex.Agents
{
    internal static class RemoteFileHost
    {
        private static readonly ConcurrentDictionary<Guid, OpenHostedFile> openFiles = new();

        public static Task<Tuple<Guid, long, byte[]>> OpenFileAsync(string fileName, FileMode fileMode, FileAccess fileAccess, FileShare fileShare) => AddFileAsync(OpenHostedFile.Open(fileName, fileMode, fileAccess, fileShare), fileAccess);

        /// <summary>
        /// Holds an opened file for remote callers and answers with its id, length and first bytes.
        /// </summary>
        public static async Task<Tuple<Guid, long, byte[]>> AddFileAsync(OpenHostedFile file, FileAccess fileAccess)
        {
            Guid id = Guid.NewGuid();

            openFiles.TryAdd(id, file);

            byte[] readData = null;
            // Only when the Write flag is absent are up to 65536 bytes read from offset 0, so the
            // caller can serve early reads without another round trip; otherwise readData stays
            // null.
            if ((fileAccess & FileAccess.Write) == 0)
            {
                readData = await file.ReadAsync(0, 65536).ConfigureAwait(false);
            }

            return Tuple.Create(id, file.Length, readData);
        }
        public static Task CloseFile(Guid id)
        {
            // TryRemove makes closing an id that was already closed or never added return the
            // completed NullTask instead of throwing.
            if (openFiles.TryRemove(id, out var file))
                return file.DisposeAsync().AsTask();
            
            return PrivobexLib.NullTask;
        }
        public static Task<byte[]> ReadFileAsync(Guid id, long offset, int length) => openFiles[id].ReadAsync(offset, length);
        public static Task WriteFileAsync(Guid id, long offset, ArraySegment<byte> data) => openFiles[id].WriteAsync(offset, data.Array, data.Offset, data.Count);
        public static void SetFileLength(Guid id, long length) => openFiles[id].SetLength(length);
    }
}
