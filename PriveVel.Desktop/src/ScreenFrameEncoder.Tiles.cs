using System.Buffers.Binary;
using System.Drawing.Imaging;

namespace PriveVel.Desktop;

public sealed partial class ScreenFrameEncoder
{
    /// <summary>
    /// Writes a ZRF2 update: the 20-byte header, the tile count, then per tile its rectangle,
    /// format and length (24 bytes) and the image. A tile is PNG while that stays within one byte
    /// per pixel, else JPEG.
    /// </summary>
    private static byte[] EncodeTiles(Bitmap image, long sequence, long quality, List<Rectangle> regions)
    {
        using var output = new MemoryStream();
        var header = new byte[FrameWire.TiledHeaderLength];
        WriteHeader(header, FrameWire.TiledMagic, sequence, image.Size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(20), regions.Count);
        output.Write(header, 0, header.Length);
        var tileHeader = new byte[FrameWire.TileHeaderLength];
        foreach (var region in regions)
        {
            var format = FrameWire.Png;
            byte[] bytes;
            using (var png = new BudgetedPngStream(region.Width * region.Height))
            using (var tile = image.Clone(region, PixelFormat.Format24bppRgb))
            {
                try
                {
                    tile.Save(png, ImageFormat.Png);
                    bytes = png.ToArray();
                }
                catch (Exception) when (png.Exceeded)
                {
                    format = FrameWire.Jpeg;
                    bytes = ScreenCapture.EncodeJpeg(image, region, quality);
                }
            }

            CheckPacketSize(output.Length + tileHeader.Length + bytes.Length);
            FrameWire.WriteRectangle(tileHeader, region);
            BinaryPrimitives.WriteInt32BigEndian(tileHeader.AsSpan(16), format);
            BinaryPrimitives.WriteInt32BigEndian(tileHeader.AsSpan(20), bytes.Length);
            output.Write(tileHeader, 0, tileHeader.Length);
            output.Write(bytes, 0, bytes.Length);
        }

        return output.ToArray();
    }
}
