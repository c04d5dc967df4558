/*
 * Rebuilds a screen image from binary update packets. Decode checks the header and the sequence
 * number. ReadPatches then turns the body into rectangles paired with slices of compressed image
 * data, and each slice is drawn over a copy of the frame kept from the previous call. That kept
 * frame and the last accepted sequence carry over between calls, so packets must arrive in
 * increasing sequence order. A partial update is refused until a full image has been applied at
 * the current dimensions.
 */
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PriveVel.Desktop;

public sealed class FrameUpdateDecoder : IDisposable
{
    private const int TileSize = 128;
    private const int TileFormatJpeg = 1;
    private const int TileFormatPng = 2;
    private const int MaximumPayloadLength = 8 * 1024 * 1024;

    private Bitmap? _baseline;
    private long _lastSequence = -1;
    private bool _disposed;

    public static bool IsFrameUpdate(ReadOnlySpan<byte> payload)
    {
        // Two layouts are recognised, a single-rectangle JPEG packet and a tiled packet, each with
        // its own 4-byte magic and minimum header length.
        return payload.Length >= FrameWire.HeaderLength && payload[..4].SequenceEqual(FrameWire.Magic)
            || payload.Length >= FrameWire.TiledHeaderLength && payload[..4].SequenceEqual(FrameWire.TiledMagic);
    }

    public Bitmap Decode(byte[] payload, out long sequence)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsFrameUpdate(payload) || payload.Length > MaximumPayloadLength)
        {
            throw new InvalidDataException("The remote screen update has an invalid header.");
        }

        sequence = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(4));
        var width = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(12));
        var height = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(16));
        FrameWire.ValidateDimensions(width, height);
        // An equal or older sequence is rejected, so a repeated or reordered packet cannot
        // overwrite a newer picture; _lastSequence starts at -1, which lets sequence 0 through
        // first.
        if (sequence < 0 || sequence <= _lastSequence)
        {
            throw new InvalidDataException("The remote screen update has an invalid sequence.");
        }

        var patches = ReadPatches(payload, width, height);
        // Because patches stay inside the frame and tiles may not overlap, their areas add up to
        // width times height only when they cover every pixel.
        var full = patches.Sum(static patch => (long)patch.Bounds.Width * patch.Bounds.Height) == (long)width * height;
        if ((_baseline is null || _baseline.Width != width || _baseline.Height != height) && !full)
        {
            throw new InvalidDataException("A full screen image is required before applying partial updates.");
        }

        // Sizes are read from the compressed headers before any bitmap is allocated, so a
        // mismatched patch fails before drawing starts.
        foreach (var patch in patches)
        {
            var compressed = payload.AsSpan(patch.Offset, patch.Length);
            var imageSize = patch.Format == TileFormatPng
                ? FrameWire.ReadPngSize(compressed)
                : FrameWire.ReadJpegSize(compressed);
            if (imageSize != patch.Bounds.Size)
            {
                throw new InvalidDataException("The screen update and compressed image dimensions do not match.");
            }
        }

        // A partial update draws onto a clone of the baseline, so a failure partway through leaves
        // the stored frame untouched.
        Bitmap? next = full ? new(width, height, PixelFormat.Format32bppArgb) : _baseline!.Clone(new(0, 0, width, height), PixelFormat.Format32bppArgb);
        try
        {
            using (var graphics = Graphics.FromImage(next))
            {
                // SourceCopy replaces destination pixels, alpha included, instead of blending
                // patches over old content.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                foreach (var (bounds, format, offset, length) in patches)
                {
                    using var stream = new MemoryStream(payload, offset, length, writable: false);
                    using var patchImage = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
                    if (patchImage.Width != bounds.Width || patchImage.Height != bounds.Height)
                    {
                        throw new InvalidDataException("The decoded screen update dimensions are invalid.");
                    }

                    graphics.DrawImage(patchImage, bounds, new Rectangle(Point.Empty, bounds.Size), GraphicsUnit.Pixel);
                }
            }

            // The caller gets its own copy while next becomes the baseline; clearing next stops
            // the finally block from disposing the new baseline.
            var result = next.Clone(new(0, 0, width, height), PixelFormat.Format32bppArgb);
            _baseline?.Dispose();
            _baseline = next;
            next = null;
            _lastSequence = sequence;
            return result;
        }
        catch (Exception exception) when (exception is ArgumentException or ExternalException)
        {
            // Decoding failures from the image library are rethrown as InvalidDataException, and
            // the baseline and sequence stay as they were.
            throw new InvalidDataException("The compressed screen image is malformed.", exception);
        }
        finally
        {
            next?.Dispose();
        }
    }

    private static List<Patch> ReadPatches(byte[] payload, int width, int height)
    {
        if (!payload.AsSpan(0, 4).SequenceEqual(FrameWire.TiledMagic))
        {
            // The single-rectangle layout keeps its rectangle at offset 20, and its image runs
            // from the end of the fixed header to the end of the payload.
            var bounds = FrameWire.ReadRectangle(payload.AsSpan(20));
            ValidateBounds(bounds, width, height);
            return [new(bounds, TileFormatJpeg, FrameWire.HeaderLength, payload.Length - FrameWire.HeaderLength)];
        }

        var count = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(20));
        // Ceiling division gives the grid size; at 1280x720 that is 10 columns by 6 rows, so at
        // most 60 tiles.
        var columns = (width + TileSize - 1) / TileSize;
        var rows = (height + TileSize - 1) / TileSize;
        // The count is also capped by how many tile headers could fit in the bytes after the
        // header.
        if (count <= 0 || count > columns * rows || count > (payload.Length - FrameWire.TiledHeaderLength) / FrameWire.TileHeaderLength)
        {
            throw new InvalidDataException("The screen tile count is invalid.");
        }

        var patches = new List<Patch>(count);
        var occupied = new HashSet<int>();
        var offset = FrameWire.TiledHeaderLength;
        for (var i = 0; i < count; i++)
        {
            if (payload.Length - offset < FrameWire.TileHeaderLength) throw new InvalidDataException("The screen tile header is truncated.");
            var header = payload.AsSpan(offset, FrameWire.TileHeaderLength);
            var bounds = FrameWire.ReadRectangle(header);
            ValidateBounds(bounds, width, height);
            // Only a lone tile covering the whole frame skips the grid rules. Every other tile
            // must start on a 128-pixel boundary, be clipped at the right and bottom edges, and
            // fill a cell not used before; at width 300 the last column starts at x=256 and must
            // be 44 wide.
            if (bounds != new Rectangle(0, 0, width, height) || count != 1)
            {
                if (bounds.X % TileSize != 0 || bounds.Y % TileSize != 0
                    || bounds.Width != Math.Min(TileSize, width - bounds.X)
                    || bounds.Height != Math.Min(TileSize, height - bounds.Y)
                    || !occupied.Add((bounds.Y / TileSize) * columns + bounds.X / TileSize))
                {
                    throw new InvalidDataException("The screen tiles overlap or have invalid grid bounds.");
                }
            }

            // Within a tile header, the rectangle is followed by the format at byte 16 and the
            // length at byte 20, and the image bytes follow the header directly.
            var format = BinaryPrimitives.ReadInt32BigEndian(header[16..]);
            var length = BinaryPrimitives.ReadInt32BigEndian(header[20..]);
            offset += FrameWire.TileHeaderLength;
            if (format is not (TileFormatJpeg or TileFormatPng) || length <= 0 || length > payload.Length - offset)
            {
                throw new InvalidDataException("The screen tile format or length is invalid.");
            }

            patches.Add(new(bounds, format, offset, length));
            offset += length;
        }

        if (offset != payload.Length) throw new InvalidDataException("The screen update has unexpected trailing data.");
        return patches;
    }

    private static void ValidateBounds(Rectangle bounds, int width, int height)
    {
        // The long casts keep X+Width and Y+Height from overflowing past the frame check.
        if (bounds.X < 0
            || bounds.Y < 0
            || bounds.Width <= 0
            || bounds.Height <= 0
            || bounds.X + (long)bounds.Width > width
            || bounds.Y + (long)bounds.Height > height)
        {
            throw new InvalidDataException("The remote screen update has invalid bounds.");
        }
    }

    public void Dispose()
    {
        // After disposal, Decode throws ObjectDisposedException.
        _disposed = true;
        _baseline?.Dispose();
        _baseline = null;
    }

    private readonly record struct Patch(Rectangle Bounds, int Format, int Offset, int Length);
}
