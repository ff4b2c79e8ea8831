/*
 * Tests VideoSender over Link, a MemoryStream whose writes can be held or delayed: the frame
 * header layout, the bitrate falling on slow writes and rising after a calm second, and the
 * in-flight window.
 */
using NorvoRio.Remote.Core.Streaming;

namespace NorvoRio.Remote.Desktop.Tests;

public class VideoSenderTests
{
    /// <summary>Transport ku çdo shkrim pret portën dhe vonesën e dhënë.</summary>
    private sealed class Link : MemoryStream
    {
        public TimeSpan Delay;
        public Task Gate = Task.CompletedTask;

        /// <summary>
        /// Gate is awaited before anything else, so a test can keep a write open. Only WriteAsync
        /// is slowed, so each frame pays Delay twice: once for the header and once for the data.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await Gate;
            await Task.Delay(Delay, cancellationToken);
            await base.WriteAsync(buffer, cancellationToken);
        }
    }

    [Fact]
    public async Task SendAsync_WritesFramesInOrderWithHeader()
    {
        var link = new Link();
        var sender = new VideoSender(link, 4_000_000);
        await sender.SendAsync([0, 0, 1, 0x65, 1], true, 1920, 1080, 1_000);
        await sender.SendAsync([0, 0, 1, 0x41], false, 640, 480, 34_333);

        link.Position = 0;
        var reader = new BinaryReader(link);
        foreach (var (data, key, w, h, ts) in new[] { (new byte[] { 0, 0, 1, 0x65, 1 }, 1, 1920, 1080, 1_000L), ([0, 0, 1, 0x41], 0, 640, 480, 34_333L) })
        {
            int length = reader.ReadInt32();
            Assert.Equal((data.Length, key, w, h, ts), (length, (int)reader.ReadByte(), (int)reader.ReadUInt16(), (int)reader.ReadUInt16(), reader.ReadInt64()));
            Assert.Equal(data, reader.ReadBytes(length));
        }
        Assert.Equal(link.Length, link.Position);
    }

    [Fact]
    public async Task SlowWrites_LowerBitrate_ToMaxAndFloor()
    {
        // Two 60 ms writes make each send take about 120 ms, far over the 16.7 ms frame interval
        // at 60 fps, so every send cuts the rate by a quarter.
        var sender = new VideoSender(new Link { Delay = TimeSpan.FromMilliseconds(60) }, 4_000_000) { TargetFps = 60 };
        var changes = new List<int>();
        sender.BitrateChanged += changes.Add;

        await sender.SendAsync([1], false, 2, 2, 0);
        // 4,000,000 minus a quarter is 3,000,000.
        Assert.Equal(3_000_000, sender.TargetBitrate);

        sender.MaxBitrate = 350_000;
        Assert.Equal(350_000, sender.TargetBitrate);

        await sender.SendAsync([1], false, 2, 2, 0);
        // 350,000 minus a quarter is 262,500, which is below the 300,000 floor, so the floor is
        // used.
        Assert.Equal(300_000, sender.TargetBitrate);
        // The 350,000 entry comes from the MaxBitrate setter, not from a send.
        Assert.Equal([3_000_000, 350_000, 300_000], changes);
    }

    [Fact]
    public async Task FastWrites_RaiseBitrateOnlyAfterACalmSecond()
    {
        var sender = new VideoSender(new Link(), 1_000_000) { MaxBitrate = 2_000_000 };

        await sender.SendAsync([1], false, 2, 2, 0);
        // This send falls inside the first second after construction, so the rate cannot rise yet.
        Assert.Equal(1_000_000, sender.TargetBitrate);

        await Task.Delay(1100);
        await sender.SendAsync([1], false, 2, 2, 0);
        await sender.SendAsync([1], false, 2, 2, 0);
        // The first send after the pause raises the rate by a tenth and restarts the calm second,
        // so the second send leaves it at 1,100,000.
        Assert.Equal(1_100_000, sender.TargetBitrate);
    }

    [Fact]
    public async Task CanSendFrame_FalseWhileWriteIsHeld()
    {
        var gate = new TaskCompletionSource();
        var sender = new VideoSender(new Link { Gate = gate.Task }, 4_000_000);

        var send = sender.SendAsync([1], true, 2, 2, 0);
        // SendAsync runs synchronously up to the held Gate, so the counter is already 1 when the
        // task is returned.
        Assert.Equal(1, sender.InFlight);
        // 3 pending plus 1 in flight makes 4, which is not below the window of 4.
        Assert.False(sender.CanSendFrame(3));

        gate.SetResult();
        await send;
        Assert.Equal(0, sender.InFlight);
        Assert.True(sender.CanSendFrame(3));
    }
}
