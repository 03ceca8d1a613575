/*
 * Decodes block-compressed DDS images into row-major arrays of 32-bit ARGB texels. Decode checks
 * the header and picks DXT1, DXT5 or, only when alpha is asked for, DXT3. It then walks the mip
 * chain to the first level whose sides fit maxSize and decodes it block by block. DecodeColorBlock
 * fills each 4x4 block's colours, and the DXT3 or DXT5 alpha step then replaces the top byte. A
 * level that is still too large is shrunk with Halve.
 */
using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.Armor;

/// <summary>A decoded mip of a DXT-compressed DDS.</summary>
public sealed class TextureImage
{
    public TextureImage(int width, int height, uint[] pixels)
    { Width = width; Height = height; Pixels = pixels; }

    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }

    /// <summary>The texel at a UV, tiled.</summary>
    public uint Sample(float u, float v)
    {
        // Keeping only the fractional part tiles the texture: u = 1.25 becomes 0.25, and u = -0.25
        // becomes 0.75.
        u -= MathF.Floor(u);
        v -= MathF.Floor(v);
        // The clamp covers u * Width rounding up to Width in float. With Width 256, u = 0.25 reads
        // column 64.
        var x = Math.Min(Width - 1, (int)(u * Width));
        var y = Math.Min(Height - 1, (int)(v * Height));
        return Pixels[y * Width + x];
    }
}

/// <summary>DXT1/DXT3/DXT5 DDS files with the 128-byte header. The first mip level
/// that fits the asked size is decoded.</summary>
public static class DdsTexture
{
    /// <summary>
    /// This is the DDS file signature, read as the first little-endian uint.
    /// </summary>
    private const uint Magic = 0x20534444;

    /// <param name="maxSize">The largest side to decode at.</param>
    /// <param name="alpha">Also read the alpha block of DXT3/DXT5; DXT3 is only
    /// decoded with it.</param>
    public static TextureImage? Decode(byte[] data, int maxSize = 1024, bool alpha = false)
    {
        // The signature plus the 124-byte header make up the 128 bytes that the mip data follows.
        // Shorter data, or data without the signature, gives null.
        if (data.Length < 128 || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            return null;

        // Height, width, mip count and the four-character code sit at offsets 12, 16, 28 and 84. A
        // mip count of 0 is read as one level.
        int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16));
        int mipCount = Math.Max(1, (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(28)));
        string fourcc = System.Text.Encoding.ASCII.GetString(data, 84, 4);
        BlockFormat format = fourcc switch
        {
            "DXT1" => BlockFormat.Dxt1,
            "DXT5" => BlockFormat.Dxt5,
            "DXT3" when alpha => BlockFormat.Dxt3,
            _ => BlockFormat.None,
        };
        // A 4x4 block takes 8 bytes in DXT1 and 16 in DXT3 and DXT5, which add an 8-byte alpha
        // half. Any other format leaves 0 here, and Decode returns null.
        int blockBytes = format == BlockFormat.Dxt1 ? 8 : format == BlockFormat.None ? 0 : 16;
        if (blockBytes == 0)
            return null;

        int start = 128;
        for (int level = 0; level < mipCount; level++)
        {
            // Each level is stored in whole blocks, rounded up: a 1024x512 DXT1 level is 128 * 256
            // * 8 = 262144 bytes.
            int size = ((height + 3) / 4) * ((width + 3) / 4) * blockBytes;
            // The last level is taken even if it is too large. A 2048x1024 file with maxSize 1024
            // skips level 0 and decodes level 1 at 1024x512.
            if ((height <= maxSize && width <= maxSize) || level == mipCount - 1)
            {
                // A file cut short before the chosen level yields null rather than a partial
                // image.
                if (start + size > data.Length)
                    return null;
                var image = decodeBlocks(data.AsSpan(start, size), width, height, format, alpha);
                while (image.Width > maxSize || image.Height > maxSize)
                    image = Halve(image);
                return image;
            }
            start += size;
            height = Math.Max(1, height / 2);
            width = Math.Max(1, width / 2);
        }
        return null;
    }

    /// <summary>One more mip down: the average of each 2x2 block.</summary>
    public static TextureImage Halve(TextureImage source)
    {
        // Each output texel is the truncated per-channel mean of a 2x2 source square. The edge
        // clamps only matter for one-texel sides. An odd side drops its last row or column, so
        // width 5 gives 2 texels built from columns 0 to 3.
        int width = Math.Max(1, source.Width / 2);
        int height = Math.Max(1, source.Height / 2);
        var pixels = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                uint a = 0, r = 0, g = 0, b = 0;
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        var texel = source.Pixels[Math.Min(source.Height - 1, 2 * y + dy) * source.Width
                                                  + Math.Min(source.Width - 1, 2 * x + dx)];
                        a += texel >> 24;
                        r += (texel >> 16) & 0xff;
                        g += (texel >> 8) & 0xff;
                        b += texel & 0xff;
                    }
                pixels[y * width + x] = (a / 4u << 24) | (r / 4u << 16) | (g / 4u << 8) | b / 4u;
            }
        return new TextureImage(width, height, pixels);
    }

    private static TextureImage decodeBlocks(ReadOnlySpan<byte> data, int width, int height,
                                             BlockFormat format, bool alpha)
    {
        // DXT3 and DXT5 blocks keep alpha in their first 8 bytes and colour in the last 8, while
        // DXT1 blocks hold colour only. Without the alpha flag, DXT5 keeps the opaque alpha given
        // by the palette.
        bool explicitAlpha = format != BlockFormat.Dxt1;
        var pixels = new uint[width * height];
        int blocksWide = (width + 3) / 4;
        int blocksHigh = (height + 3) / 4;
        Span<uint> block = stackalloc uint[16];
        for (int by = 0; by < blocksHigh; by++)
        {
            for (int bx = 0; bx < blocksWide; bx++)
            {
                var blockData = data.Slice((by * blocksWide + bx) * (explicitAlpha ? 16 : 8),
                                           explicitAlpha ? 16 : 8);
                var color = explicitAlpha ? blockData[8..] : blockData;
                DecodeColorBlock(color, block, allowTransparent: format == BlockFormat.Dxt1);
                if (alpha && format == BlockFormat.Dxt3)
                    applyExplicitAlpha(blockData[..8], block);
                else if (alpha && format == BlockFormat.Dxt5)
                    applyInterpolatedAlpha(blockData[..8], block);
                for (int py = 0; py < 4; py++)
                    for (int px = 0; px < 4; px++)
                    {
                        int x = bx * 4 + px, y = by * 4 + py;
                        // Blocks that overhang the image edge are clipped: in a 6-texel-wide
                        // image, the second block column writes only its first two texel columns.
                        if (x < width && y < height)
                            pixels[y * width + x] = block[py * 4 + px];
                    }
            }
        }
        return new TextureImage(width, height, pixels);
    }

    /// <summary>DXT3: four bits per texel, the natural 255/15 expansion.</summary>
    private static void applyExplicitAlpha(ReadOnlySpan<byte> block, Span<uint> pixels)
    {
        // Texel i uses bits 4i to 4i+3. Multiplying by 17 stretches 0..15 to 0..255, since 15 * 17
        // = 255, and the RGB bits are kept.
        ulong bits = BinaryPrimitives.ReadUInt64LittleEndian(block);
        for (int i = 0; i < 16; i++)
            pixels[i] = (pixels[i] & 0x00ffffffu) | ((uint)(bits >> (4 * i) & 0xf) * 17 << 24);
    }

    /// <summary>DXT5: two alpha endpoints, the values between them interpolated, and
    /// a three-bit index per texel.</summary>
    private static void applyInterpolatedAlpha(ReadOnlySpan<byte> block, Span<uint> pixels)
    {
        int alpha0 = block[0], alpha1 = block[1];
        Span<int> table = stackalloc int[8];
        table[0] = alpha0;
        table[1] = alpha1;
        // With alpha0 > alpha1, six evenly spaced values lie between the endpoints, so 255 and 0
        // give 218 at index 2. Otherwise there are four in-between values, then 0 at index 6 and
        // 255 at index 7.
        for (int i = 1; i < 7; i++)
            table[i + 1] = alpha0 > alpha1
                ? ((7 - i) * alpha0 + i * alpha1) / 7
                : i < 5 ? ((5 - i) * alpha0 + i * alpha1) / 5
                : i == 5 ? 0 : 255;
        // The six index bytes form a 48-bit little-endian value holding a 3-bit table index per
        // texel, with texel 0 in the low bits.
        ulong indices = 0;
        for (int i = 0; i < 6; i++)
            indices |= (ulong)block[2 + i] << (8 * i);
        for (int i = 0; i < 16; i++)
            pixels[i] = (pixels[i] & 0x00ffffffu) | ((uint)table[(int)(indices >> (3 * i) & 7)] << 24);
    }

    /// <summary>The colour block shared by DXT1, DXT3 and DXT5: two RGB565 endpoints
    /// and a two-bit index per texel, expanded to ARGB. <paramref name="allowTransparent"/>
    /// false is DXT3/DXT5, whose colour block is always four-colour.</summary>
    public static void DecodeColorBlock(ReadOnlySpan<byte> block, Span<uint> output,
                                        bool allowTransparent)
    {
        var c0 = BinaryPrimitives.ReadUInt16LittleEndian(block);
        var c1 = BinaryPrimitives.ReadUInt16LittleEndian(block[2..]);
        Span<uint> palette = stackalloc uint[4];
        var (r0, g0, b0) = rgb565(c0);
        var (r1, g1, b1) = rgb565(c1);
        palette[0] = argb(r0, g0, b0);
        palette[1] = argb(r1, g1, b1);
        // DXT3 and DXT5 always use four colours. DXT1 switches to three colours plus transparent
        // black (0) when c0 <= c1, which includes equal endpoints.
        if (c0 > c1 || !allowTransparent)
        {
            palette[2] = argb((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3);
            palette[3] = argb((r0 + 2 * r1) / 3, (g0 + 2 * g1) / 3, (b0 + 2 * b1) / 3);
        }
        else
        {
            palette[2] = argb((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2);
            palette[3] = 0;
        }
        uint indices = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
        for (int i = 0; i < 16; i++)
            output[i] = palette[(int)(indices >> (2 * i) & 3)];
    }

    /// <summary>
    /// Scales 5- and 6-bit channels to 0..255 with truncation, so 31 gives 255 and 16 gives 131.
    /// </summary>
    private static (int R, int G, int B) rgb565(ushort c) => (
        ((c >> 11) & 31) * 255 / 31,
        ((c >> 5) & 63) * 255 / 63,
        (c & 31) * 255 / 31);

    private static uint argb(int r, int g, int b) => 0xff000000u | (uint)(r << 16 | g << 8 | b);

    private enum BlockFormat { None, Dxt1, Dxt3, Dxt5 }
}
