using System.Buffers.Binary;
using PriveVel.Core;

namespace PriveVel.Desktop;

/// <summary>
/// The viewer's side of an approved session: decodes and acknowledges each frame, and sends the
/// input written to Input.
/// </summary>
internal sealed class ViewerSession(SecurePeer peer)
{
    private readonly CancellationTokenSource _stop = new();

    public InputQueue Input { get; } = new();

    /// <summary>
    /// Hands each decoded frame to show, on the caller's context. Runs until either side stops;
    /// returns how it ended, or throws what broke it.
    /// </summary>
    public async Task<string> RunAsync(Action<Bitmap> show)
    {
        var sending = SendInputAsync(_stop.Token);
        try
        {
            using var decoder = new FrameUpdateDecoder();
            while (true)
            {
                var packet = await peer.ReceiveAsync(_stop.Token);
                if (packet.Type == PacketType.Stop) return "The host ended the sharing.";
                if (packet.Type != PacketType.Frame) continue;
                show(decoder.Decode(packet.Payload, out var sequence));
                var acknowledgement = new byte[sizeof(long)];
                BinaryPrimitives.WriteInt64BigEndian(acknowledgement, sequence);
                await peer.SendAsync(PacketType.Status, acknowledgement, _stop.Token);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
            return "The session ended.";
        }
        finally
        {
            _stop.Cancel();
            Input.Complete();
            await peer.DisposeAsync();
            try
            {
                await sending;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Tells the host that the session ends, then ends it.</summary>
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

    private async Task SendInputAsync(CancellationToken token)
    {
        while (await Input.ReadAsync(token).ConfigureAwait(false) is { } command)
            await peer.SendJsonAsync(PacketType.Input, command, token).ConfigureAwait(false);
    }
}
