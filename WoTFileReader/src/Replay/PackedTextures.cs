using System.Buffers.Binary;
using System.Text;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// A DDS texture (DXT1 or DXT5) kept as raw bytes, with the location of each mip level
/// that fits within the requested size. The header is the standard 128-byte DDS header;
/// the mip levels follow it back to back.
/// </summary>
public sealed record PackedTexture(byte[] Data, bool HasAlpha,
    IReadOnlyList<PackedTextureLevel> Levels)
{
    public int Width => Levels[0].Width;
    public int Height => Levels[0].Height;

    public static PackedTexture? Read(byte[] data, int maxSize)
    {
        // Rejects data shorter than the 128-byte header the fields below are read from, or lacking
        // the expected magic value.
        if (data.Length < 128 || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x20534444u) return null;
        int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16));
        int mips = Math.Max(1, (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(28)));
        int blockSize = Encoding.ASCII.GetString(data, 84, 4) switch {
            "DXT1" => 8, "DXT5" => 16, _ => 0 };
        // The 16384 cap keeps level lengths within int: 4096 by 4096 blocks of 16 bytes is
        // 268,435,456.
        if (blockSize == 0 || width <= 0 || height <= 0 || width > 16384 || height > 16384) return null;
        var levels = new List<PackedTextureLevel>();
        int offset = 128;
        for (int i = 0; i < mips; i++) {
            // Blocks cover 4x4 pixels, rounded up, so a 10x6 DXT1 level takes 3*2*8 = 48 bytes.
            int length = (width + 3) / 4 * ((height + 3) / 4) * blockSize;
            // The long sum cannot overflow, and a truncated file ends the chain with the levels
            // kept so far.
            if ((long)offset + length > data.Length) break;
            // Keep only levels within maxSize, but always keep the last level of the chain.
            if ((width <= maxSize && height <= maxSize) || i == mips - 1)
                levels.Add(new PackedTextureLevel(width, height, offset, length));
            offset += length;
            // Halving stops at 1, so 4x1 is followed by 2x1.
            int nextWidth = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
            width = nextWidth;
        }
        return levels.Count == 0 ? null : new PackedTexture(data, blockSize == 16, levels);
    }

    public TextureImage? Decode(int maxSize) => DdsTexture.Decode(Data, maxSize);
}

public readonly record struct PackedTextureLevel(int Width, int Height, int Offset, int Length);
