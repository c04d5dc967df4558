using System.Buffers.Binary;
using System.Text.Json;
using PriveVel.Core;

namespace PriveVel.Desktop;

/// <summary>
/// The host's side of an approved session: streams the screen within the flow controller's
/// limits and reads the viewer's acknowledgements, input and stop.
/// </summary>
internal sealed class HostSession(SecurePeer peer, bool canControl)
{
    private readonly CancellationTokenSource _stop = new();
    private readonly InputInjector _injector = new();

    /// <summary>Runs until either side stops; returns how it ended, or throws what broke it.</summary>
    public async Task<string> RunAsync()
    {
        using var encoder = new ScreenFrameEncoder();
        using var flow = new FrameFlowController();
        var frames = SendFramesAsync(encoder, flow, _stop.Token);
        var packets = ReceivePacketsAsync(flow, _stop.Token);
        try
        {
            await await Task.WhenAny(frames, packets).ConfigureAwait(false);
            return "The viewer ended the session.";
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
            return "Sharing stopped.";
        }
        finally
        {
            _stop.Cancel();
            await peer.DisposeAsync().ConfigureAwait(false);
            try
            {
                await Task.WhenAll(frames, packets).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            _injector.ReleaseAll();
        }
    }

    /// <summary>Tells the viewer that the session ends, then ends it.</summary>
    public async Task StopAsync()
    {
        try
        {
            await peer.SendAsync(PacketType.Stop, [], CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        _stop.Cancel();
    }

    private async Task SendFramesAsync(ScreenFrameEncoder encoder, FrameFlowController flow, CancellationToken token)
    {
        for (long sequence = 0; ;)
        {
            await flow.WaitForCapacityAsync(token).ConfigureAwait(false);
            var frame = encoder.Capture(sequence, flow.MaximumWidth, flow.Quality, peer.RemoteSupportsTiledFrames);
            if (frame is null)
            {
                flow.NoChange();
                await Task.Delay(40, token).ConfigureAwait(false);
                continue;
            }

            // Sent comes first, so an acknowledgement can't arrive before its frame is pending.
            flow.Sent(sequence, frame.Length);
            await peer.SendAsync(PacketType.Frame, frame, token).ConfigureAwait(false);
            sequence++;
        }
    }

    private async Task ReceivePacketsAsync(FrameFlowController flow, CancellationToken token)
    {
        while (true)
        {
            var packet = await peer.ReceiveAsync(token).ConfigureAwait(false);
            switch (packet.Type)
            {
                case PacketType.Status when packet.Payload.Length == sizeof(long):
                    flow.Acknowledge(BinaryPrimitives.ReadInt64BigEndian(packet.Payload));
                    break;
                case PacketType.Input when canControl:
                    _injector.Apply(JsonSerializer.Deserialize<InputCommand>(packet.Payload)!);
                    break;
                case PacketType.Stop:
                    return;
            }
        }
    }
}
