using System.Text;
using Privobex.Agents.PowerShell.Hosting;
using Privobex.Diagnostics;

namespace Privobex.Agents.Tests;

public class RemoteJobTests
{
    [Fact]
    public async Task WrappersRunTheJobAndRaiseItsFrames()
    {
        // Two wrappers are layered, and the sender seen must be the outer one.
        var wrapper = new PowerShellJobWrapperWrapper(new PowerShellJobWrapper(new SampleJob()));
        var frames = new List<byte[]>();
        wrapper.DataAvailable += (sender, e) =>
        {
            Assert.Same(wrapper, sender);
            frames.Add(e.Data);
        };

        wrapper.Start();
        while (!wrapper.HasCompleted)
            await Task.Delay(10);

        // A frame starting with 0 is a log entry (level byte, then UTF-8 text, where é takes two
        // bytes). A frame starting with 1 carries posted data as raw bytes.
        Assert.Equal([[0, (byte)MessageLevel.Warning, .. Encoding.UTF8.GetBytes("héllo")], [1, 7, 8]], frames);
        // Result is the base64 of SerializeResponse's output, a length-prefixed string.
        Assert.Equal("done", new BinaryReader(new MemoryStream(Convert.FromBase64String(wrapper.Result))).ReadString());

        using var failing = new PowerShellJobWrapper(new SampleJob { Fails = true });
        failing.Start();
        while (!failing.HasCompleted)
            await Task.Delay(10);
        // The job's exception surfaces on reading Result, wrapped in AggregateException.
        Assert.Equal("job failed", Assert.Throws<AggregateException>(() => failing.Result).InnerException.Message);
    }

    [Fact]
    public void NotifyDataReceivedDecodesLogAndPostFrames()
    {
        var job = new SampleJob();
        var logged = new List<IMessage>();
        job.MessageLogged += (_, e) => logged.Add(e);
        // Each posted frame is fed straight back into the decoder.
        job.PostData = frame => job.NotifyDataReceived(new MemoryStream(frame));

        job.Log(MessageLevel.Error, "héllo");
        job.Send([7, 8]);
        // Empty data still produces a frame and arrives as an empty array.
        job.Send([]);

        Assert.Equal(MessageLevel.Error, Assert.Single(logged).Level);
        Assert.Equal("héllo", logged[0].Message);
        Assert.Equal([[7, 8], []], job.Received);
    }

    private sealed class SampleJob : RemoteJob
    {
        public bool Fails { get; init; }
        public List<byte[]> Received { get; } = [];

        public void Send(byte[] data) => this.Post(data);

        public override async Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            this.Log(MessageLevel.Warning, "héllo");
            this.Post([7, 8]);
            await Task.Yield();
            return this.Fails ? throw new InvalidOperationException("job failed") : "done";
        }

        public override void Serialize(Stream stream)
        {
        }

        public override void Deserialize(Stream stream)
        {
        }

        public override void SerializeResponse(Stream stream, object result) => new BinaryWriter(stream).Write((string)result);
        public override object DeserializeResponse(Stream stream) => new BinaryReader(stream).ReadString();
        protected override void DataReceived(byte[] data) => this.Received.Add(data);
    }
}
