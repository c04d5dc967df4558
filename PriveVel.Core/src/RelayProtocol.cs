/*
 * Builds and checks the fixed 25-byte handshake a client sends to the relay: magic bytes, a host
 * or viewer role byte and a 16-byte room id that callers handle as base64url text. CreatePreamble
 * and ParsePreamble are inverses. ExpectAsync reads the relay's one-byte status reply and turns
 * any unexpected code into an IOException with a user-facing message.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PriveVel.Core;

public static class RelayProtocol
{
    /// <summary>
    /// 8 ASCII bytes, followed by 1 role byte and 16 room bytes, make up PreambleLength (25).
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "PRIVEVEL"u8;
    public const int PreambleLength = 25;
    public const byte HostRole = 1;
    public const byte ViewerRole = 2;
    public const byte Registered = 1;
    public const byte Paired = 2;
    public const byte RoomUnavailable = 3;
    public const byte RoomInUse = 4;
    public const byte Busy = 5;

    public static byte[] CreatePreamble(byte role, string room)
    {
        if (role is not HostRole and not ViewerRole) throw new ArgumentOutOfRangeException(nameof(role));
        var roomBytes = Base64Url.Decode(room, 16);
        // The room must decode to exactly 16 bytes to fill the room slot of the preamble.
        if (roomBytes.Length != 16) throw new FormatException("Invalid relay room.");
        var result = new byte[PreambleLength];
        Magic.CopyTo(result);
        // Layout: magic at 0–7, role at 8, room at 9–24, so 8 + 1 + 16 = 25 bytes.
        result[8] = role;
        roomBytes.CopyTo(result, 9);
        return result;
    }

    public static (byte Role, string Room) ParsePreamble(ReadOnlySpan<byte> preamble)
    {
        // A wrong length, wrong magic or unknown role is rejected before the room bytes are
        // encoded.
        if (preamble.Length != PreambleLength
            || !preamble[..8].SequenceEqual(Magic)
            || preamble[8] is not HostRole and not ViewerRole)
            throw new InvalidDataException("Invalid PriveVel relay handshake.");
        // Room bytes are re-encoded as base64url, so CreatePreamble and ParsePreamble round-trip.
        return (preamble[8], Base64Url.Encode(preamble[9..]));
    }

    /// <summary>
    /// Reads exactly one status byte and throws a readable IOException for any value other than the
    /// expected one.
    /// </summary>
    internal static async Task ExpectAsync(Stream stream, byte expected, CancellationToken cancellationToken)
    {
        var response = new byte[1];
        // ReadExactlyAsync throws if the stream ends before the byte arrives.
        await stream.ReadExactlyAsync(response, cancellationToken).ConfigureAwait(false);
        if (response[0] != expected)
        {
            // Codes without a named case fall to the generic message, including Registered when
            // Paired was expected.
            var reason = response[0] switch
            {
                RoomUnavailable => "This sharing session is unavailable. Ask the host for a new invitation.",
                RoomInUse => "The relay room is already in use. Create a new invitation.",
                Busy => "The relay is busy. Try again later.",
                _ => "The relay returned an invalid response."
            };
            throw new IOException(reason);
        }
    }
}
