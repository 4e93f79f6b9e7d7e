/*
 * Client-side Stream over a file held open by an agent, where each read, write, resize and close
 * is sent as a command carrying fileId. Position and length are tracked locally: writes advance
 * both, and SetLength updates the length after its command completes. Reads are served first from
 * initialData, the bytes prefetched at open, and then from the agent. Synchronous Read, Write and
 * Dispose block on their async counterparts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands;

namespace Privobex.Agents
{
    internal sealed class RemoteFileStream : Stream
    {
        private readonly PrivobexAgentClient agent;
        private readonly FileAccess fileAccess;
        /// <summary>
        /// Bytes of the file starting at offset 0, sent when the file was opened; null when none
        /// were sent.
        /// </summary>
        private readonly byte[] initialData;
        private Guid fileId;
        private long currentPosition;
        /// <summary>
        /// Local copy of the remote length, changed only by this stream's own writes and SetLength
        /// calls.
        /// </summary>
        private long fileLength;
        private bool disposed;

        public RemoteFileStream(PrivobexAgentClient agent, Guid fileId, long fileLength, FileAccess fileAccess, long position, byte[] initialData)
        {
            this.agent = agent;
            this.fileId = fileId;
            this.fileLength = fileLength;
            this.fileAccess = fileAccess;
            this.currentPosition = position;
            this.initialData = initialData;
        }

        public override bool CanRead => (this.fileAccess & FileAccess.Read) != 0;
        public override bool CanWrite => (this.fileAccess & FileAccess.Write) != 0;
        public override bool CanSeek => true;
        public override long Length => this.fileLength;
        public override long Position
        {
            get => this.currentPosition;
            set => this.Seek(value, SeekOrigin.Begin);
        }

        public override void Flush()
        {
        }
        public override Task FlushAsync(CancellationToken cancellationToken) => PrivobexLib.NullTask;
        public override int Read(byte[] buffer, int offset, int count) => this.ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // End of file is decided from the local fileLength, so no command is sent once the
            // position reaches it.
            if (count == 0 || this.currentPosition >= this.fileLength)
                return 0;

            int bytesRead = 0;

            // Example: with 65536 prefetched bytes, position 65000 and count 1000, 536 bytes are
            // copied here, the position becomes 65536, and the remaining 464 are requested from
            // the agent at that offset.
            if (this.initialData != null && this.currentPosition < this.initialData.Length)
            {
                // remaining data available in the init packet
                int localBytes = Math.Min(count, (int)(this.initialData.Length - this.currentPosition));

                if (localBytes > 0)
                {
                    Buffer.BlockCopy(this.initialData, (int)this.currentPosition, buffer, offset, localBytes);
                    count -= localBytes;
                    this.currentPosition += localBytes;
                    offset += localBytes;
                    bytesRead = localBytes;

                    // The request was fully met from the prefetched bytes, or the end of file was
                    // reached, so no command is sent.
                    if (count <= 0 || this.currentPosition >= this.fileLength)
                        return localBytes;
                }
            }

            // Count may run past the end of the file; the position then advances only by the
            // number of bytes the agent actually returns.
            var readData = await this.agent.ExecuteCommandAsync(new FileReadCommand
            {
                FileId = this.fileId,
                Offset = this.currentPosition,
                Length = count
            }, cancellationToken).ConfigureAwait(false);

            this.currentPosition += readData.Length;

            if (readData.Length > 0)
                Buffer.BlockCopy(readData, 0, buffer, offset, readData.Length);

            // Total of bytes taken from initialData in this call and bytes returned by the agent.
            return readData.Length + bytesRead;
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPosition = offset;
                    break;
                case SeekOrigin.Current:
                    newPosition = this.currentPosition + offset;
                    break;
                case SeekOrigin.End:
                    // Example: with fileLength 100, Seek(-10, SeekOrigin.End) sets the position to
                    // 90.
                    newPosition = this.fileLength + offset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            this.currentPosition = newPosition;
            return newPosition;
        }
        public override void SetLength(long value)
        {
            // Skips the round trip when the length is unchanged; otherwise the call blocks until
            // the agent has applied the new length.
            if (value == this.fileLength)
                return;

            this.agent.ExecuteCommandAsync(
                new FileSetLengthCommand
                {
                    FileId = this.fileId,
                    Length = value
                }).GetAwaiter().GetResult();

            this.fileLength = value;
        }
        public override void Write(byte[] buffer, int offset, int count) => this.WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Data goes to the agent at the current position; the local position and length change
            // only after the command completes, so a write that throws leaves them as they were.
            await this.agent.ExecuteCommandAsync(
                new FileWriteCommand
                {
                    FileId = this.fileId,
                    Offset = this.currentPosition,
                    Data = new ArraySegment<byte>(buffer, offset, count)
                }, cancellationToken).ConfigureAwait(false);

            this.currentPosition += count;
            // Example: with length 100 and position 90, writing 20 bytes moves the position to 110
            // and grows the length to 110.
            this.fileLength = Math.Max(this.fileLength, this.currentPosition);
        }
        protected override void Dispose(bool disposing)
        {
            // The disposed flag, shared with DisposeAsync, ensures the close command is sent at
            // most once per stream.
            if (disposing && !this.disposed)
            {
                this.disposed = true;

                this.DisposeInternalAsync().GetAwaiter().GetResult();
            }

            base.Dispose(disposing);
        }
        private async Task DisposeInternalAsync()
        {
            // Errors from the close command are swallowed, so disposing never throws because of a
            // failed close.
            try
            {
                await this.agent.ExecuteCommandAsync(
                    new FileCloseCommand
                    {
                        FileId = this.fileId
                    }).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        public override ValueTask DisposeAsync()
        {
            if (!this.disposed)
            {
                GC.SuppressFinalize(this);
                // Set before the close starts, so a later Dispose call sends nothing.
                this.disposed = true;

                return new ValueTask(this.DisposeInternalAsync());
            }

            return default;
        }
    }
}
