/*
 * Runs HostSession and ViewerSession against a bare SecurePeer on the other end. The host test
 * captures the real primary screen and paints small squares on it. Frames must arrive in sequence
 * order. Once frames 0 to 2 are unacknowledged, the next frame must wait for a Status
 * acknowledgement. Input must be ignored while the viewer is view-only. The viewer test feeds
 * encoded frames, expects a Status echo of each sequence, and checks that queued input is
 * forwarded as JSON.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Text.Json;
using PriveVel.Core;
using PriveVel.Desktop;

namespace PriveVel.Tests;

public class SessionTests
{
    [Fact]
    public async Task HostStreamsItsScreenWithinTheFlowLimitAndIgnoresInputWhileViewOnly()
    {
        var (host, viewer) = await Sessions.ConnectAsync(canControl: false);
        var session = new HostSession(host, canControl: false);
        var running = session.RunAsync();
        using var decoder = new FrameUpdateDecoder();
        // The pointer position is saved so the test can show later that a move command changed
        // nothing without control.
        var pointer = Cursor.Position;

        using (var first = await NextFrameAsync(viewer, decoder, 0)) Assert.Equal(Screen.PrimaryScreen!.Bounds.Size, first.Size);
        Paint(Color.Red);
        (await NextFrameAsync(viewer, decoder, 1)).Dispose();
        Paint(Color.Lime);
        (await NextFrameAsync(viewer, decoder, 2)).Dispose();
        Paint(Color.Blue);
        var held = viewer.ReceiveAsync();
        // Three frames are unacknowledged, so no fourth frame may arrive within a second.
        Assert.NotSame(held, await Task.WhenAny(held, Task.Delay(1000)));
        // Acknowledging sequence 0 frees room in the window, which releases the held frame 3.
        await viewer.SendAsync(PacketType.Status, Sequence(0));
        using (var fourth = await NextFrameAsync(viewer, decoder, 3, held))
            Assert.Equal(Color.Blue.ToArgb(), fourth.GetPixel(fourth.Width - 25, fourth.Height - 25).ToArgb());

        await viewer.SendJsonAsync(PacketType.Input, new InputCommand("move", 0.9, 0.9));
        await viewer.SendAsync(PacketType.Stop, []);
        // RunAsync ends with a reason text once the viewer sends Stop.
        Assert.Equal("The viewer ended the session.", await running);
        Assert.Equal(pointer, Cursor.Position);
    }

    [Fact]
    public async Task ViewerDecodesFramesInOrderAcknowledgesThemAndSendsInput()
    {
        var (host, viewer) = await Sessions.ConnectAsync(canControl: true);
        var session = new ViewerSession(viewer);
        var shown = new List<Color>();
        // The callback records the pixel at (5,5), which lies inside the 10×10 square painted
        // below.
        var running = session.RunAsync(image => shown.Add(image.GetPixel(5, 5)));
        using var encoder = new ScreenFrameEncoder();
        using var image = new Bitmap(64, 48, PixelFormat.Format32bppArgb);

        foreach (var (sequence, color) in new[] { (7L, Color.Red), (8L, Color.Blue) })
        {
            using (var graphics = Graphics.FromImage(image)) graphics.FillRectangle(new SolidBrush(color), 0, 0, 10, 10);
            await host.SendAsync(PacketType.Frame, encoder.Encode(image, sequence, useTiles: true)!);
            // The viewer acknowledges each frame with a Status packet whose payload is the frame's
            // sequence as a big-endian 64-bit number.
            var status = await host.ReceiveAsync();
            Assert.Equal((PacketType.Status, sequence), (status.Type, BinaryPrimitives.ReadInt64BigEndian(status.Payload)));
        }

        Assert.Equal([Color.Red.ToArgb(), Color.Blue.ToArgb()], shown.Select(color => color.ToArgb()));
        // Commands written to Input are sent by RunAsync in the order they were written.
        session.Input.TryWrite(new InputCommand("move", 0.5, 0.25));
        session.Input.TryWrite(new InputCommand("keyDown", Value: (int)Keys.A));
        foreach (var expected in new[] { new InputCommand("move", 0.5, 0.25), new InputCommand("keyDown", Value: (int)Keys.A) })
        {
            var input = await host.ReceiveAsync();
            Assert.Equal(PacketType.Input, input.Type);
            Assert.Equal(expected, JsonSerializer.Deserialize<InputCommand>(input.Payload));
        }

        await host.SendAsync(PacketType.Stop, []);
        Assert.Equal("The host ended the sharing.", await running);
    }

    private static void Paint(Color color)
    {
        // A Graphics for window handle zero draws straight onto the screen. Flush with Sync waits
        // for the drawing, so the next capture sees it.
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        using var brush = new SolidBrush(color);
        var bounds = Screen.PrimaryScreen!.Bounds;
        screen.FillRectangle(brush, bounds.Right - 50, bounds.Bottom - 50, 50, 50);
        screen.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
    }

    private static byte[] Sequence(long sequence)
    {
        // Same layout as the Status payload the viewer sends: 8 bytes, big-endian.
        var payload = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(payload, sequence);
        return payload;
    }

    private static async Task<Bitmap> NextFrameAsync(SecurePeer viewer, FrameUpdateDecoder decoder, long expected, Task<Packet>? pending = null)
    {
        // A caller may pass a receive that is already running, so that no packet is consumed
        // twice.
        pending ??= viewer.ReceiveAsync();
        // The 10-second limit makes a stalled host fail the test instead of hanging it.
        Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(10_000)));
        var packet = await pending;
        Assert.Equal(PacketType.Frame, packet.Type);
        var image = decoder.Decode(packet.Payload, out var sequence);
        Assert.Equal(expected, sequence);
        return image;
    }
}

internal static class Sessions
{
    /// <summary>A host and an approved viewer, met directly over loopback.</summary>
    public static async Task<(SecurePeer Host, SecurePeer Viewer)> ConnectAsync(bool canControl)
    {
        using var listener = await SharingListener.StartAsync(MeetingMode.Direct, "127.0.0.1", 0, default);
        var accept = listener.AcceptAsync(default);
        var connect = SessionConnector.ConnectAsync(listener.Invitation, "viewer", default);
        var host = await accept;
        // The canControl flag in the approval tells the viewer whether it may send input.
        await host.SendJsonAsync(PacketType.Approved, new ApprovalMessage(canControl, ""));
        return (host, (await connect).Peer);
    }
}
