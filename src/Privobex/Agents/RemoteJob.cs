/*
 * Base for a job run through an agent: subclasses supply execution and the serialization of the
 * job and its response, while the base frames the messages passed back through PostData. Each
 * posted message begins with a DataType byte; Log messages then carry a level byte and UTF-8 text,
 * and Data messages carry the raw payload. NotifyDataReceived reverses that framing on the
 * receiving side, raising MessageLogged or calling DataReceived. Cancel and SubmitDataAsync do
 * nothing until JobId and Agent have both been set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents
{
    public abstract class RemoteJob : IDisposable, ILogger
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Sink for framed outgoing messages; when null, Log and Post discard their input.
        /// </summary>
        internal Action<byte[]> PostData { get; set; }
        internal Guid? JobId { get; set; }
        internal IJobRunningAgentClient Agent { get; set; }

        public void Cancel()
        {
            if (this.JobId != null && this.Agent != null)
                this.Agent.CancelJob(this.JobId.Value);
        }
        public Task SubmitDataAsync(byte[] data)
        {
            if (this.JobId != null && this.Agent != null)
                return this.Agent.SubmitJobDataAsync(this.JobId.Value, data);
            else
                return PrivobexLib.NullTask;
        }

        public void Dispose()
        {
        }
        public void Log(MessageLevel logLevel, string message)
        {
            if (this.PostData != null)
            {
                var encoding = PrivobexLib.UTF8Encoding;
                // The buffer is two header bytes followed by the encoded text; for example, the
                // message "ok" becomes four bytes: Log, level, 'o', 'k'.
                var bytes = new byte[encoding.GetByteCount(message) + 2];  // write one nul char to differentiate from other post data messages
                bytes[0] = (byte)DataType.Log;
                bytes[1] = (byte)logLevel;
                encoding.GetBytes(message, 0, message.Length, bytes, 2);
                this.PostData(bytes);
            }
        }
        public abstract Task<object> ExecuteAsync(System.Threading.CancellationToken cancellationToken);
        public abstract void Serialize(Stream stream);
        public abstract void Deserialize(Stream stream);
        public abstract void SerializeResponse(Stream stream, object result);
        public abstract object DeserializeResponse(Stream stream);
        protected void Post(byte[] data)
        {
            if (this.PostData != null)
            {
                // Example: a 3-byte payload becomes 4 bytes, with DataType.Data first.
                var bytes = new byte[data.Length + 1];  // write one data type char to differentiate from log messages
                bytes[0] = (byte)DataType.Data;
                Buffer.BlockCopy(data, 0, bytes, 1, data.Length);
                this.PostData(bytes);
            }
        }
        protected virtual void DataReceived(byte[] data)
        {
        }
        /// <summary>
        /// By default data sent by the client is ignored and a completed task is returned.
        /// </summary>
        protected internal virtual Task ProcessDataReceivedFromClientAsync(byte[] data) => PrivobexLib.NullTask;
        internal void NotifyDataReceived(Stream data)
        {
            // Assumes the stream holds exactly one framed message starting at position 0, because
            // the payload sizes below are computed from the whole stream's Length.
            var dataType = (DataType)data.ReadByte();
            if (dataType == DataType.Log)
            {
                var messageLevel = (MessageLevel)data.ReadByte();
                var rawMessage = new byte[data.Length - 2]; // skip the nul and message type char
                data.Read(rawMessage, 0, rawMessage.Length);
                var message = Encoding.UTF8.GetString(rawMessage);
                this.OnMessageLogged(new LogMessageEventArgs(messageLevel, message));
            }
            else
            {
                var rawData = new byte[data.Length - 1];    // skip the data type char
                data.Read(rawData, 0, rawData.Length);
                this.DataReceived(rawData);
            }
        }

        private void OnMessageLogged(LogMessageEventArgs e)
        {
            this.MessageLogged?.Invoke(this, e);
        }
    }
}
