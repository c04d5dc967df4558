/*
 * Tests ScreenFrameEncoder and FrameUpdateDecoder together. The first encode yields a full image.
 * Later encodes of a changed picture yield smaller partial updates that the decoder applies on top
 * of its previous frame, and an unchanged picture yields null. Both the whole-image and the tiled
 * formats are run, each told apart by its four-byte magic. The decoder keeps the last frame as
 * state, so a partial update without a full base frame is refused, as are truncated or corrupted
 * updates.
 */
using System.Drawing.Imaging;
using PriveVel.Desktop;

namespace PriveVel.Tests;

public class FrameCodecTests
{
    [Theory]
    [InlineData(false, "ZRF1")]
    [InlineData(true, "ZRF2")]
    public void FullThenPartialUpdateRebuildsTheFrame(bool useTiles, string magic)
    {
        using var encoder = new ScreenFrameEncoder();
        using var decoder = new FrameUpdateDecoder();
        using var image = Picture(300, 200, Color.White);

        var full = encoder.Encode(image, 1, useTiles: useTiles)!;
        Assert.Equal(magic, System.Text.Encoding.ASCII.GetString(full, 0, 4));
        using (var first = decoder.Decode(full, out var sequence))
        {
            Assert.Equal(1, sequence);
            AssertNear(Color.White, first.GetPixel(150, 100));
        }

        // The blue rectangle covers x 140–180 and y 20–50. So (160,35) turns blue, (60,150) stays
        // white, and (295,195) stays in the black 20×20 corner square that Picture drew.
        using (var graphics = Graphics.FromImage(image)) graphics.FillRectangle(Brushes.Blue, 140, 20, 40, 30);
        var partial = encoder.Encode(image, 2, useTiles: useTiles)!;
        Assert.True(partial.Length < full.Length);
        using var second = decoder.Decode(partial, out _);
        AssertNear(Color.Blue, second.GetPixel(160, 35));
        AssertNear(Color.White, second.GetPixel(60, 150));
        AssertNear(Color.Black, second.GetPixel(295, 195));

        // Nothing changed since sequence 2, so the encoder has nothing to send.
        Assert.Null(encoder.Encode(image, 3, useTiles: useTiles));
        // Decoding the same partial update a second time is refused.
        Assert.Throws<InvalidDataException>(() => decoder.Decode(partial, out _));
    }

    [Fact]
    public void MalformedUpdatesAreRefused()
    {
        using var encoder = new ScreenFrameEncoder();
        using var image = Picture(200, 150, Color.Green);
        var full = encoder.Encode(image, 1, useTiles: true)!;
        using (var graphics = Graphics.FromImage(image)) graphics.FillRectangle(Brushes.Red, 0, 0, 10, 10);
        var partial = encoder.Encode(image, 2, useTiles: true)!;

        using var decoder = new FrameUpdateDecoder();
        // A fresh decoder has no base frame, so a partial update is refused with a message asking
        // for a full image.
        var error = Assert.Throws<InvalidDataException>(() => decoder.Decode(partial, out _));
        Assert.Contains("full screen image is required", error.Message);
        var truncated = full.Take(full.Length - 1).ToArray();
        Assert.Throws<InvalidDataException>(() => decoder.Decode(truncated, out _));
        var corrupt = (byte[])full.Clone();
        // Flipping the bits of a byte near the end damages the encoded image data, and the decoder
        // must refuse it.
        corrupt[full.Length - 20] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => decoder.Decode(corrupt, out _));
    }

    [Fact]
    public void TileOverItsPngBudgetIsSentAsJpeg()
    {
        using var image = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
        // The fixed seed keeps the noise image the same on every run. Random noise compresses
        // poorly, which pushes the tile past its PNG size budget.
        var random = new Random(1);
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++) image.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        using var encoder = new ScreenFrameEncoder();

        var update = encoder.Encode(image, 1, useTiles: true)!;
        Assert.Equal(1, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(update.AsSpan(40)));
        using var decoder = new FrameUpdateDecoder();
        using var decoded = decoder.Decode(update, out _);
        // JPEG is lossy, so only the decoded size is compared.
        Assert.Equal(image.Size, decoded.Size);
    }

    private static Bitmap Picture(int width, int height, Color color)
    {
        var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(color);
        graphics.FillRectangle(Brushes.Black, width - 20, height - 20, 20, 20);
        return image;
    }

    /// <summary>
    /// The summed channel difference must stay below 60 to tolerate lossy encoding. For example,
    /// white (255,255,255) against (235,240,250) gives 20+15+5 = 40, which passes.
    /// </summary>
    private static void AssertNear(Color expected, Color actual) =>
        Assert.True(
            Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) < 60,
            $"expected {expected}, got {actual}");
}
