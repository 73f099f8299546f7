/*
 * Checks the video link status service on a loopback port. A JSON status datagram marks video
 * alive and publishes loss, frame rate and link score. A stream of non-JSON datagrams then lets
 * the link go stale, which fires the down notification and clears those values.
 */
using System.Net.Sockets;
using System.Text;
using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.Core.Tests;

public class VideoLinkStatusServiceTests
{
    [Fact]
    public async Task StatusDatagramOnLoopbackReportsVideoUntilItGoesStale()
    {
        int port = TelemetryReceiverServiceTests.FreeLoopbackUdpPort();
        using var service = new VideoLinkStatusService();
        var up = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var down = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // One handler sends alive=true to up and false to down, and TrySetResult ignores repeated
        // notifications.
        service.VideoStatusChanged += alive => (alive ? up : down).TrySetResult();
        service.Start("127.0.0.1", port);

        using var sender = new UdpClient();
        // GetByteCount gives the same length as the encoded array, so the whole text is sent.
        void Send(string text) => sender.Send(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetByteCount(text), "127.0.0.1", port);

        // loss maps to LossPct, fps to Fps and ls to LinkScore; la is sent but not checked.
        Send("""{"ch":"v","loss":2.5,"fps":59.9,"ls":80,"la":70}""");
        await up.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(service.IsVideoAlive);
        Assert.Equal(2.5, service.LossPct);
        Assert.Equal(59.9, service.Fps);
        Assert.Equal(80, service.LinkScore);

        // Malformed datagrams do not keep the link fresh: video is reported lost after the
        // staleness threshold and its loss and frame rate are cleared.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Sends one malformed datagram every 100 ms, about 50 in all, until down fires or 5
        // seconds pass. If the deadline is reached first, the assertion below fails.
        while (!down.Task.IsCompleted && DateTime.UtcNow < deadline)
        {
            Send("not json");
            await Task.Delay(100);
        }
        Assert.True(down.Task.IsCompleted);
        Assert.False(service.IsVideoAlive);
        Assert.False(service.IsLinkFresh);
        Assert.Equal(0, service.Fps);
        Assert.Equal(0, service.LossPct);
    }
}
