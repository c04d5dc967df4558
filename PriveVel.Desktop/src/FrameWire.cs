/*
 * Checks remote screen images before they are decoded, and returns their pixel size. PNG and JPEG
 * byte streams are walked chunk by chunk or segment by segment, and any deviation ends in
 * InvalidDataException. FrameWire also holds big-endian rectangle helpers and wire header
 * constants. FrameFlowController limits frames in flight, counting reservations plus
 * unacknowledged sends and their bytes: WaitForCapacityAsync reserves a slot, then NoChange or
 * Sent consumes it, and Acknowledge frees a sent entry. InputQueue buffers input commands up to a
 * capacity, merges consecutive moves and hands them to an async reader until Complete.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using PriveVel.Core;

namespace PriveVel.Desktop;

static class FrameWire
{
    internal const int HeaderLength = 36;
    internal const int TiledHeaderLength = 24;
    internal const int TileHeaderLength = 24;
    internal const int TileSize = 128;
    internal const int Jpeg = 1;
    internal const int Png = 2;
    internal static ReadOnlySpan<byte> Magic => "ZRF1"u8;
    internal static ReadOnlySpan<byte> TiledMagic => "ZRF2"u8;
    static readonly uint[] CrcTable = CreateCrcTable();

    internal static void WriteRectangle(Span<byte> target, Rectangle bounds)
    {
        // Lays out X, Y, Width and Height as four big-endian 32-bit integers in 16 bytes.
        // ReadRectangle reads them back in the same order.
        BinaryPrimitives.WriteInt32BigEndian(target, bounds.X);
        BinaryPrimitives.WriteInt32BigEndian(target[4..], bounds.Y);
        BinaryPrimitives.WriteInt32BigEndian(target[8..], bounds.Width);
        BinaryPrimitives.WriteInt32BigEndian(target[12..], bounds.Height);
    }

    internal static Rectangle ReadRectangle(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadInt32BigEndian(data), BinaryPrimitives.ReadInt32BigEndian(data[4..]),
        BinaryPrimitives.ReadInt32BigEndian(data[8..]), BinaryPrimitives.ReadInt32BigEndian(data[12..]));

    internal static void ValidateDimensions(int width, int height)
    {
        // Each side must be 1..8192 and the area at most 16777216 pixels. The long cast keeps the
        // product from overflowing, so 8192x2048 passes and 8192x2049 fails.
        if (width is < 1 or > 8192 || height is < 1 or > 8192 || (long)width * height > 16777216)
            throw new InvalidDataException("The remote screen dimensions are unsupported.");
    }

    internal static Size ReadPngSize(ReadOnlySpan<byte> data)
    {
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (data.Length is < 57 or > SecurePeer.MaximumFrameBytes || !data[..8].SequenceEqual(signature))
            throw new InvalidDataException("The remote screen image is not a supported PNG.");
        int offset = 8;
        Size size = Size.Empty;
        bool imageData = false, trailingChunk = false;
        int bytesPerPixel = 0;
        using MemoryStream compressed = new();
        // A chunk is a 4-byte length, 4-byte type, body and 4-byte CRC, so it carries 12 bytes of
        // overhead. Every failed check breaks to the throw after the loop.
        while (data.Length - offset >= 12)
        {
            uint declaredLength = BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
            // Comparing as uint rejects lengths above int range before the cast.
            if (declaredLength > (uint)(data.Length - offset - 12)) break;
            int length = (int)declaredLength;
            ReadOnlySpan<byte> type = data.Slice(offset + 4, 4);
            ReadOnlySpan<byte> body = data.Slice(offset + 8, length);
            uint storedCrc = BinaryPrimitives.ReadUInt32BigEndian(data[(offset + 8 + length)..]);
            // The stored CRC covers the type and body, not the length field.
            if (Crc(data.Slice(offset + 4, length + 4)) != storedCrc) break;
            if (offset == 8)
            {
                if (!type.SequenceEqual("IHDR"u8) || length != 13) break;
                int width = BinaryPrimitives.ReadInt32BigEndian(body);
                int height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                ValidateDimensions(width, height);
                // Requires bit depth 8 and colour type 2 (RGB, 3 bytes per pixel) or 6 (RGBA, 4
                // bytes). Compression, filter and interlace methods must all be 0.
                if (body[8] != 8 || body[9] is not (2 or 6) || body[10] != 0 || body[11] != 0 || body[12] != 0) break;
                size = new Size(width, height); bytesPerPixel = body[9] == 2 ? 3 : 4;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                // IDAT bodies are concatenated for decompression. Empty ones do not count as image
                // data, and any IDAT after a trailing ancillary chunk is rejected.
                if (trailingChunk) break; imageData |= length > 0; compressed.Write(body);
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                // IEND must be empty, follow non-empty image data and end exactly at the buffer's
                // end.
                if (length != 0 || !imageData || offset + 12 != data.Length) break;
                ValidatePngPixels(compressed, size, bytesPerPixel); return size;
            }
            else if (!(type.SequenceEqual("gAMA"u8) && length == 4)
                && !(type.SequenceEqual("cHRM"u8) && length == 32)
                && !(type.SequenceEqual("sRGB"u8) && length == 1 && body[0] <= 3)
                && !(type.SequenceEqual("pHYs"u8) && length == 9)
                && !(type.SequenceEqual("bKGD"u8) && length == 6)
                && !(type.SequenceEqual("tIME"u8) && length == 7))
                break;
            else if (imageData) trailingChunk = true;
            // Only the listed ancillary chunk types with their exact lengths pass the chain above.
            // One seen after image data sets trailingChunk, so a later IDAT is refused.
            offset += length + 12;
        }
        throw new InvalidDataException("The remote PNG is malformed or unsupported.");
    }

    static void ValidatePngPixels(MemoryStream compressed, Size size, int bytesPerPixel)
    {
        compressed.Position = 0;
        using ZLibStream decoder = new(compressed, CompressionMode.Decompress, leaveOpen: true);
        // A scanline is one filter byte plus width times bytes per pixel. For example, width 4096
        // in RGBA gives 16385 bytes; checked throws if the product overflows.
        byte[] scanline = new byte[checked(size.Width * bytesPerPixel + 1)];
        try
        {
            for (int y = 0; y < size.Height; y++)
            {
                // Filter types 0 to 4 are the only valid ones.
                decoder.ReadExactly(scanline); if (scanline[0] > 4) throw new InvalidDataException("The remote PNG has an invalid scanline filter.");
            }
            // The decompressed data must end exactly after the last scanline.
            if (decoder.ReadByte() != -1) throw new InvalidDataException("The remote PNG has excess decoded pixel data.");
        }
        catch (IOException exception)
        {
            // A truncated stream makes ReadExactly throw EndOfStreamException, an IOException,
            // which is rewrapped here.
            throw new InvalidDataException("The remote PNG has invalid compressed pixel data.", exception);
        }
    }

    static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        // Table-driven reflected CRC-32 with an all-ones start and final inversion, as the PNG
        // standard uses. The table comes from polynomial 0xEDB88320.
        foreach (byte value in data) crc = CrcTable[(crc ^ value) & 255] ^ (crc >> 8);
        return ~crc;
    }

    static uint[] CreateCrcTable()
    {
        uint[] table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : value >> 1;
            table[index] = value;
        }
        return table;
    }

    internal static Size ReadJpegSize(ReadOnlySpan<byte> data)
    {
        // The data must begin with the SOI marker FF D8.
        if (data.Length is < 12 or > SecurePeer.MaximumFrameBytes || data[0] != 0xFF || data[1] != 0xD8)
            throw new InvalidDataException("The remote screen image is not a supported JPEG.");
        int offset = 2;
        Size size = Size.Empty;
        bool scanData = false;
        int scanCount = 0;
        while (offset < data.Length)
        {
            // Inside entropy-coded scan data, skips ahead to the next 0xFF.
            if (scanData)
            {
                while (offset < data.Length && data[offset] != 0xFF) offset++;
                if (offset == data.Length) break;
            }
            if (data[offset++] != 0xFF) break;
            while (offset < data.Length && data[offset] == 0xFF) offset++;
            if (offset >= data.Length) break;
            byte marker = data[offset++];
            // Within a scan, restart markers D0-D7 and stuffed 0x00 bytes belong to the data.
            if (scanData && (marker >= 0xD0 && marker <= 0xD7 || marker == 0x00)) continue;
            scanData = false;
            if (marker == 0xD9)
            {
                // EOI is accepted only after a frame header and at least one scan, and only as the
                // last two bytes.
                if (size.IsEmpty || scanCount == 0 || offset != data.Length) break;
                return size;
            }
            // Standalone restart, a second SOI or a stray 0x00 outside a scan is malformed; marker
            // 0x01 carries no length.
            if (marker >= 0xD0 && marker <= 0xD8 || marker == 0x00) break;
            if (marker == 0x01) continue;
            if (offset + 2 > data.Length) break;
            // The segment length includes its own two bytes, so adding it lands on the next
            // marker.
            int length = (data[offset] << 8) | data[offset + 1];
            if (length < 2 || length > data.Length - offset) break;
            // C4, C8 and CC share the SOF range but are excluded. Only C0-C2 with 8-bit precision
            // pass, and only one frame header is allowed.
            bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
            if (startOfFrame)
            {
                if (marker is not (>= 0xC0 and <= 0xC2) || !size.IsEmpty || length < 8 || data[offset + 2] != 8) break;
                int height = (data[offset + 3] << 8) | data[offset + 4];
                int width = (data[offset + 5] << 8) | data[offset + 6];
                ValidateDimensions(width, height); size = new Size(width, height);
            }
            // Scans are capped at TileSize (128), and scan data is scanned for markers after this
            // segment.
            if (marker == 0xDA) { if (size.IsEmpty || ++scanCount > TileSize) break; scanData = true; }
            offset += length;
        }
        throw new InvalidDataException("The remote screen image is malformed or too large.");
    }
}

sealed class FrameFlowController : IDisposable
{
    /// <summary>
    /// Guards pending, reserved and pendingBytes together.
    /// </summary>
    readonly object gate = new();
    readonly Dictionary<long, int> pending = new();
    /// <summary>
    /// Works as a wake-up with a maximum count of 1. Signal releases only when the count is 0, so
    /// it never exceeds that.
    /// </summary>
    readonly SemaphoreSlim changed = new(0, 1);
    int reserved;
    long pendingBytes;
    internal const int MaximumPendingBytes = 262144;
    internal int MaximumWidth => 4096;
    internal int Quality => 82;

    internal async Task WaitForCapacityAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Allows at most 3 reserved or unacknowledged frames while outstanding bytes stay
            // below the limit. One frame can overshoot: 200000 pending plus a 100000 send gives
            // 300000, and callers then wait for acknowledgements.
            lock (gate) if (pending.Count + reserved < 3 && pendingBytes < MaximumPendingBytes) { reserved++; return; }
            // After waking, the loop rechecks capacity, because another waiter may have taken the
            // freed slot.
            await changed.WaitAsync(token).ConfigureAwait(false);
        }
    }

    internal void NoChange()
    {
        lock (gate)
        {
            if (reserved == 0) throw new InvalidOperationException("No frame capacity was reserved.");
            // Returns a reservation unused when no frame is sent.
            reserved--; Signal();
        }
    }

    internal void Sent(long sequence, int bytes = 0)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        lock (gate)
        {
            // Turns the reservation into a pending entry keyed by sequence, and refuses a
            // duplicate sequence.
            if (reserved == 0 || pending.ContainsKey(sequence)) throw new InvalidOperationException("The frame has no available reservation.");
            reserved--; pending.Add(sequence, bytes); pendingBytes += bytes;
        }
    }
    internal void Acknowledge(long sequence)
    {
        lock (gate)
        {
            // Unknown or repeated acknowledgements are ignored.
            if (!pending.Remove(sequence, out int bytes)) return;
            pendingBytes -= bytes; Signal();
        }
    }
    void Signal() { if (changed.CurrentCount == 0) changed.Release(); }
    public void Dispose() => changed.Dispose();
}

sealed class InputQueue(int capacity = 128)
{
    readonly object gate = new();
    readonly LinkedList<InputCommand> pending = [];
    /// <summary>
    /// Completed when a command arrives or the queue completes. Asynchronous continuations keep
    /// readers from resuming inside the lock.
    /// </summary>
    TaskCompletionSource changed = NewSignal();
    bool completed;

    internal int PendingCount { get { lock (gate) return pending.Count; } }

    internal bool TryWrite(InputCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (gate)
        {
            if (completed) return false;
            // releaseAll discards the backlog and is then queued itself, bypassing the capacity
            // check.
            if (command.Kind == "releaseAll") pending.Clear();
            else
            {
                // A move replaces a trailing move, so only the latest position is kept, even when
                // the queue is full.
                if (command.Kind == "move" && pending.Last?.Value.Kind == "move") { pending.Last.Value = command; return true; }
                if (pending.Count >= capacity) return false;
            }
            pending.AddLast(command); changed.TrySetResult(); return true;
        }
    }

    internal async Task<InputCommand?> ReadAsync(CancellationToken token)
    {
        while (true)
        {
            Task wait;
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                LinkedListNode<InputCommand>? node = pending.First;
                if (node != null) { pending.RemoveFirst(); return node.Value; }
                if (completed) return null;
                // A signal already completed is replaced before waiting, so the reader does not
                // spin on a stale result.
                if (changed.Task.IsCompleted) changed = NewSignal();
                wait = changed.Task;
            }
            // Waits outside the lock, then loops to take a command or see completion.
            await wait.WaitAsync(token).ConfigureAwait(false);
        }
    }

    internal void Complete()
    {
        // Pending commands are dropped, and waiting readers wake and receive null.
        lock (gate) { completed = true; pending.Clear(); changed.TrySetResult(); }
    }
    static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
