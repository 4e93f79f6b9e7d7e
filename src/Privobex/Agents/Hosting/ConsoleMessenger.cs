/*
 * Carries agent messages over the console as hex text, two characters per byte, reading from
 * standard input and writing lowercase hex to standard output. GetNextMessage reads a 4-byte
 * length prefix and then the body through Read, which reuses one growable character buffer.
 * SendMessageAsync pushes a stream through Write under a one-slot semaphore. The CopyHex overloads
 * with ParseHex and FormatHex convert between characters and bytes in both directions. After
 * Dispose, reads throw ObjectDisposedException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// Console-based Messenger used primarily for debugging agent operations in a console.
    /// </summary>
    internal sealed class ConsoleMessenger : IAgentMessenger
    {
        private char[] textReadBuffer = new char[8192];
        private readonly char[] textWriteBuffer = new char[4096];
        /// <summary>
        /// A count of one makes this a mutex that, unlike lock, can be held across the awaits in
        /// SendMessageAsync, so lines from concurrent sends do not interleave.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim sendLock = new System.Threading.SemaphoreSlim(1, 1);
        private bool disposed;

        public Task<Stream> GetNextMessageAsync() => Task.FromResult(this.GetNextMessage());
        public async Task SendMessageAsync(Stream stream)
        {
            await this.sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Rewinds so the whole stream is sent even if the caller left its position at the
                // end, as it would be right after writing it.
                stream.Position = 0;
                var buffer = new byte[4096];
                for (long i = 0; i < stream.Length; i += buffer.Length)
                {
                    var len = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    this.Write(buffer, 0, len);
                }
            }
            finally
            {
                this.sendLock.Release();
            }
        }
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.sendLock.Dispose();
                this.disposed = true;
            }
        }
        public static void CopyHex(string source, byte[] target, int targetOffset)
        {
            // Each pair of characters forms one byte, high nibble first: "3f" gives 0x3F at
            // target[targetOffset], and the byte index is i / 2 plus the offset.
            for (int i = 0; i < source.Length; i += 2)
            {
                var b = (ParseHex(source[i]) << 4) | ParseHex(source[i + 1]);
                target[(i / 2) + targetOffset] = (byte)b;
            }
        }
        public static void CopyHex(char[] source, int sourceLength, byte[] target, int targetOffset)
        {
            for (int i = 0; i < sourceLength; i += 2)
            {
                var b = (ParseHex(source[i]) << 4) | ParseHex(source[i + 1]);
                target[(i / 2) + targetOffset] = (byte)b;
            }
        }
        public static void CopyHex(byte[] source, int sourceOffset, int sourceLength, char[] target)
        {
            for (int i = 0; i < sourceLength; i++)
            {
                target[i * 2] = FormatHex(source[sourceOffset + i] >> 4);
                target[(i * 2) + 1] = FormatHex(source[sourceOffset + i] & 0xF);
            }
        }

        private Stream? GetNextMessage()
        {
            if (this.disposed)
                throw new ObjectDisposedException(nameof(ConsoleMessenger));

            var chunkBuffer = new byte[4096];
            // The length prefix may arrive in pieces, so the loop keeps reading until all four
            // bytes are in and returns null only if input ends first.
            int written = this.Read(chunkBuffer, 0, 4);
            while (written < 4)
            {
                var read = this.Read(chunkBuffer, written, 4 - written);
                // Standard input has ended: there are no more messages.
                if (read == 0)
                    return null;
                written += read;
            }

            // BitConverter reads the prefix in the machine's byte order. A length of zero yields
            // an empty Stream.Null, and a negative length yields null.
            var messageLength = BitConverter.ToInt32(chunkBuffer, 0);
            if (messageLength == 0)
                return Stream.Null;
            else if (messageLength < 0)
                return null;

            written = 0;
            var stream = new MemoryStream(messageLength);
            do
            {
                // Never asks for more than the buffer holds or than remains, so a 5000-byte
                // message is read as 4096 bytes and then 904. If input ends early, the partial
                // message is dropped and null is returned.
                var available = this.Read(chunkBuffer, 0, Math.Min(chunkBuffer.Length, messageLength - written));
                if (available == 0)
                    return null;
                written += available;
                stream.Write(chunkBuffer, 0, available);
            }
            while (written < messageLength);
            stream.Position = 0;
            return stream;
        }

        private int Read(byte[] buffer, int offset, int count)
        {
            // Each byte needs two text characters, so 5000 bytes require 10000 characters and the
            // buffer is grown first.
            if ((count * 2) > this.textReadBuffer.Length)
                Array.Resize(ref this.textReadBuffer, count * 2);

            var len = Console.In.ReadBlock(this.textReadBuffer, 0, count * 2);
            if (len == 0)
                return 0;
            // An odd character count would leave half a byte, so one more character is tried; if
            // input has ended, the dangling character is dropped instead.
            if ((len % 2) == 1)
            {
                if (Console.In.ReadBlock(this.textReadBuffer, len, 1) != 0)
                    len++;
                else
                    len--;
            }
            if (len == 0)
                return 0;

            CopyHex(this.textReadBuffer, len, buffer, offset);
            return len / 2;
        }
        private void Write(byte[] buffer, int offset, int count)
        {
            int written = 0;
            while (written < count)
            {
                // Caps each chunk at half the 4096-character buffer, so 5000 bytes go out as lines
                // of 4096, 4096 and 1808 characters.
                int current = Math.Min(count - written, this.textWriteBuffer.Length / 2);
                CopyHex(buffer, offset + written, current, this.textWriteBuffer);
                Console.Out.Write(this.textWriteBuffer, 0, current * 2);
                Console.Out.WriteLine();
                written += current;
            }
        }
        private static int ParseHex(char c)
        {
            // Accepts either case. Any other character throws ArgumentOutOfRangeException, which
            // surfaces through Read.
            if (c >= '0' && c <= '9')
                return c - '0';
            else if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            else if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            else
                throw new ArgumentOutOfRangeException();
        }
        private static char FormatHex(int value)
        {
            if (value < 10)
                return (char)('0' + value);
            return (char)('a' + value - 10);
        }
    }
}
