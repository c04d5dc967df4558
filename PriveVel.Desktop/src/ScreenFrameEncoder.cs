using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PriveVel.Desktop;

public sealed partial class ScreenFrameEncoder : IDisposable
{
    private const int TileSize = 128;
    /// <summary>
    /// Caps every encoded update at 8 MiB, the same limit the decoder enforces on incoming
    /// payloads.
    /// </summary>
    private const long MaximumPacketLength = 8 * 1024 * 1024;

    private readonly object _gate = new();
    private byte[]? _previous;
    private byte[]? _scratch;
    private Size _size;
    private int _captureMaxWidth;
    private long _quality;
    private bool _useTiles;
    private bool _disposed;

    public byte[]? Capture(long sequence, int maxWidth = 1280, long quality = 60, bool useTiles = false)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var image = ScreenCapture.CaptureBitmap(maxWidth);
            // A change of maxWidth forces a full frame, because the capture size may change and
            // the old pixels no longer line up.
            var payload = EncodeCore(image, sequence, quality, _captureMaxWidth != maxWidth, useTiles);
            if (payload is not null)
            {
                // The width is recorded only once an update was produced, so a null result keeps
                // the full-frame request pending for the next call.
                _captureMaxWidth = maxWidth;
            }

            return payload;
        }
    }

    public byte[]? Encode(Bitmap image, long sequence, long quality = 60, bool useTiles = false)
    {
        ArgumentNullException.ThrowIfNull(image);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            FrameWire.ValidateDimensions(image.Width, image.Height);
            // Only 32bpp ARGB bitmaps go straight through; CopyPixels and the diffs read four
            // bytes per pixel.
            if (image.PixelFormat == PixelFormat.Format32bppArgb)
            {
                return EncodeCore(image, sequence, quality, false, useTiles);
            }

            using var normalized = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(normalized))
            {
                // The black fill keeps transparent source pixels from ending up as undefined
                // colour in the normalised copy.
                graphics.Clear(Color.Black);
                graphics.DrawImageUnscaled(image, 0, 0);
            }

            return EncodeCore(normalized, sequence, quality, false, useTiles);
        }
    }

    private byte[]? EncodeCore(Bitmap image, long sequence, long quality, bool forceFull, bool useTiles)
    {
        if (sequence < 0) throw new ArgumentOutOfRangeException(nameof(sequence));

        FrameWire.ValidateDimensions(image.Width, image.Height);
        // Quality is clamped to 20..90 before it is compared with the stored value, so 95 and 90
        // count as the same setting.
        quality = Math.Clamp(quality, 20, 90);
        // Checked arithmetic throws on overflow rather than allocating a wrapped, too-small
        // buffer.
        var byteCount = checked(image.Width * image.Height * 4);
        if (_scratch?.Length != byteCount)
        {
            _scratch = new byte[byteCount];
        }

        CopyPixels(image, _scratch);
        var fullBounds = new Rectangle(Point.Empty, image.Size);
        // Any change of size, quality or mode, or having no previous frame, makes the viewer's
        // picture unusable as a base, so a full frame is sent.
        forceFull |= _previous is null
            || _size != image.Size
            || _quality != quality
            || _useTiles != useTiles;
        byte[]? payload;
        if (useTiles)
        {
            var regions = forceFull
                ? [fullBounds]
                : FindChangedTiles(_previous!, _scratch, image.Width, image.Height);
            // No changed tiles means no update at all; the caller receives null and the previous
            // frame is kept.
            if (regions.Count is 0) return null;
            // When 65% or more of the area changed, one full frame is sent; e.g. at 1280x720,
            // 599,040 changed pixels or more switch to full.
            if (regions.Sum(static region => (long)region.Width * region.Height) * 100
                >= (long)image.Width * image.Height * 65)
            {
                regions = [fullBounds];
            }

            payload = EncodeTiles(image, sequence, quality, regions);
        }
        else
        {
            var changed = forceFull
                ? fullBounds
                : FindChangedBounds(_previous!, _scratch, image.Width, image.Height);
            if (changed.IsEmpty) return null;
            if ((long)changed.Width * changed.Height * 100
                >= (long)image.Width * image.Height * 65) changed = fullBounds;
            var imageBytes = ScreenCapture.EncodeJpeg(image, changed, quality);
            // The JPEG layout is a 20-byte header, a 16-byte rectangle, and then the image data
            // from offset 36.
            CheckPacketSize(FrameWire.HeaderLength + (long)imageBytes.Length);
            payload = new byte[FrameWire.HeaderLength + imageBytes.Length];
            WriteHeader(payload, FrameWire.Magic, sequence, image.Size);
            FrameWire.WriteRectangle(payload.AsSpan(20), changed);
            imageBytes.CopyTo(payload, FrameWire.HeaderLength);
        }

        (_previous, _scratch) = (_scratch, _previous);
        _size = image.Size;
        _quality = quality;
        _useTiles = useTiles;
        return payload;
    }

    private static void WriteHeader(Span<byte> header, ReadOnlySpan<byte> magic, long sequence, Size size)
    {
        magic.CopyTo(header);
        BinaryPrimitives.WriteInt64BigEndian(header[4..], sequence);
        BinaryPrimitives.WriteInt32BigEndian(header[12..], size.Width);
        BinaryPrimitives.WriteInt32BigEndian(header[16..], size.Height);
    }

    private static void CheckPacketSize(long length)
    {
        if (length > MaximumPacketLength)
            throw new InvalidDataException("The encoded screen update is too large.");
    }

    private static void CopyPixels(Bitmap image, byte[] destination)
    {
        var data = image.LockBits(
            new Rectangle(Point.Empty, image.Size),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var rowBytes = image.Width * 4;
            // When rows have no padding, the whole block is copied in one call; otherwise each row
            // is copied on its own to skip the stride padding.
            if (data.Stride == rowBytes)
            {
                Marshal.Copy(data.Scan0, destination, 0, destination.Length);
                return;
            }

            for (var y = 0; y < image.Height; y++)
                Marshal.Copy(data.Scan0 + (y * data.Stride), destination, y * rowBytes, rowBytes);
        }
        finally
        {
            image.UnlockBits(data);
        }
    }

    private static List<Rectangle> FindChangedTiles(byte[] previous, byte[] current, int width, int height)
    {
        var oldPixels = MemoryMarshal.Cast<byte, uint>(previous.AsSpan());
        var newPixels = MemoryMarshal.Cast<byte, uint>(current.AsSpan());
        var regions = new List<Rectangle>();
        for (var top = 0; top < height; top += TileSize)
        {
            for (var left = 0; left < width; left += TileSize)
            {
                var tile = new Rectangle(left, top, Math.Min(TileSize, width - left), Math.Min(TileSize, height - top));
                var changed = false;
                for (var y = top; y < tile.Bottom && !changed; y++)
                {
                    var start = (y * width) + left;
                    var old = oldPixels.Slice(start, tile.Width);
                    var now = newPixels.Slice(start, tile.Width);
                    // Equal rows are skipped quickly; only differing rows are scanned pixel by
                    // pixel.
                    if (old.SequenceEqual(now)) continue;
                    for (var x = 0; x < tile.Width; x++)
                    {
                        // The alpha byte is masked out, so a change in alpha alone never counts as
                        // a change.
                        if ((old[x] & 0x00FFFFFFu) != (now[x] & 0x00FFFFFFu))
                        {
                            changed = true;
                            break;
                        }
                    }
                }

                if (changed) regions.Add(tile);
            }
        }

        return regions;
    }

    private static Rectangle FindChangedBounds(byte[] previous, byte[] current, int width, int height)
    {
        var oldPixels = MemoryMarshal.Cast<byte, uint>(previous.AsSpan());
        var newPixels = MemoryMarshal.Cast<byte, uint>(current.AsSpan());
        var left = width;
        var right = -1;
        var top = height;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var old = oldPixels.Slice(y * width, width);
            var now = newPixels.Slice(y * width, width);
            if (old.SequenceEqual(now)) continue;
            var first = 0;
            while (first < width && (old[first] & 0x00FFFFFFu) == (now[first] & 0x00FFFFFFu)) first++;
            if (first == width) continue;
            var last = width - 1;
            while (last > first && (old[last] & 0x00FFFFFFu) == (now[last] & 0x00FFFFFFu)) last--;
            left = Math.Min(left, first);
            right = Math.Max(right, last);
            top = Math.Min(top, y);
            bottom = y;
        }

        // The right edge staying at -1 means no pixel changed, which the caller sees as an empty
        // rectangle.
        return right < left ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _previous = _scratch = null;
        }
    }

    private sealed class BudgetedPngStream(int limit) : MemoryStream
    {
        internal bool Exceeded { get; private set; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckWrite(count);
            base.Write(buffer, offset, count);
        }

#if NET
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckWrite(buffer.Length);
            base.Write(buffer);
        }
#endif

        public override void SetLength(long value)
        {
            if (value > limit) RejectWrite();
            base.SetLength(value);
        }

        private void CheckWrite(int count)
        {
            // The check is written as a subtraction so that Position + count cannot overflow.
            if (Position > (long)limit - count) RejectWrite();
        }

        private void RejectWrite()
        {
            // Exceeded is set before the throw, so a caller can tell a budget rejection apart from
            // other IO failures.
            Exceeded = true;
            throw new IOException("PNG is larger than the available image budget.");
        }
    }
}
