/*
 * Sends and receives length-prefixed packets over a TLS stream: each packet is a one-byte type, a
 * four-byte big-endian payload length, then the payload. SendAsync and ReceiveAsync each hold
 * their own semaphore, so one send and one receive can run at once, but two sends or two receives
 * cannot interleave. Both check the type and size limits in ValidatePacket. Any exception while
 * sending or receiving disposes the peer before it is rethrown.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PriveVel.Core;

public enum PacketType : byte
{
    Hello = 1,
    Approved = 2,
    Denied = 3,
    Frame = 4,
    Input = 5,
    Stop = 6,
    Status = 7
}

public sealed record InputCommand(
    string Kind,
    double X = 0,
    double Y = 0,
    int Value = 0);

public sealed record ApprovalMessage(bool CanControl, string Message);

internal sealed record HelloMessage(
    string Secret,
    string Name,
    bool SupportsTiledFrames = false);

public sealed class SecurePeer : IAsyncDisposable
{
    /// <summary>
    /// Largest payload allowed for any packet. ValidatePacket also applies it as an overall cap on
    /// top of each type's own limit.
    /// </summary>
    public const int MaximumFrameBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Keeps a second send from writing its header between another send's header and payload.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _receiveLock = new(1, 1);
    private readonly SslStream _stream;
    private readonly IDisposable _transport;
    /// <summary>
    /// Set to 1 exactly once by DisposeAsync. Read with Volatile so other threads see the change.
    /// </summary>
    private int _disposed;

    public string RemoteName { get; internal set; }

    public bool RemoteSupportsTiledFrames { get; internal set; }

    internal SecurePeer(SslStream stream, TcpClient client, string remoteName)
        : this(stream, (IDisposable)client, remoteName)
    {
    }

    internal SecurePeer(SslStream stream, IDisposable transport, string remoteName)
    {
        _stream = stream;
        _transport = transport;
        RemoteName = remoteName;
    }

    public async Task SendAsync(
        PacketType type,
        byte[] payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ValidatePacket(type, payload.Length);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // For example, an Input packet with a 12-byte payload gets the header bytes 05 00 00
            // 00 0C.
            var header = new byte[1 + sizeof(int)];
            header[0] = (byte)type;
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);

            await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);

            if (payload.Length > 0)
            {
                await _stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            }

            // Only the handshake and Stop packets are flushed explicitly. Frame, Input and Status
            // writes are left to the stream's own buffering.
            if (type is PacketType.Hello or
                        PacketType.Approved or
                        PacketType.Denied or
                        PacketType.Stop)
            {
                await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Failures include cancellation. A packet may be half written, so the framing can no
            // longer be trusted, and the whole peer is torn down.
            await DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task SendJsonAsync<T>(
        PacketType type,
        T payload,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(
            type,
            JsonSerializer.SerializeToUtf8Bytes(payload),
            cancellationToken);
    }

    public async Task<Packet> ReceiveAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _receiveLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var header = new byte[1 + sizeof(int)];

            await _stream
                .ReadExactlyAsync(header, cancellationToken)
                .ConfigureAwait(false);

            var type = (PacketType)header[0];
            var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
            // A negative, oversized or unknown-type header is rejected here, before the payload
            // buffer is allocated.
            ValidatePacket(type, length);

            var payload = new byte[length];

            if (length > 0)
            {
                await _stream
                    .ReadExactlyAsync(payload, cancellationToken)
                    .ConfigureAwait(false);
            }

            return new Packet(type, payload);
        }
        catch
        {
            // An unknown type, an oversized length or a stream that ends early all end the
            // connection.
            await DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _receiveLock.Release();
        }
    }

    private static void ValidatePacket(PacketType type, int length)
    {
        // An unlisted type byte throws here, so SendAsync rejects it before writing and
        // ReceiveAsync rejects it before reading a payload.
        var maximum = type switch
        {
            PacketType.Frame => MaximumFrameBytes,
            PacketType.Hello or
            PacketType.Input => 4 * 1024,
            PacketType.Approved or
            PacketType.Denied or
            PacketType.Status => 16 * 1024,
            PacketType.Stop => 1024,
            _ => throw new InvalidDataException("Unknown packet type.")
        };

        // For example, a Stop packet of 2000 bytes fails because 2000 is over its 1024 limit, even
        // though it is under MaximumFrameBytes.
        if (length is < 0 or > MaximumFrameBytes || length > maximum)
        {
            throw new InvalidDataException(
                "Packet exceeds its permitted size.");
        }
    }

    public ValueTask DisposeAsync()
    {
        // The exchange lets only the first caller dispose the transport and stream. Later or
        // concurrent calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _transport.Dispose();
            _stream.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
