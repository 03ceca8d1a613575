/*
 * Reads the splat layers of one terrain chunk out of its zip archive. Read opens two entries and
 * hands them to ReadLayers and ReadBlends, which parse the headers and length tables and throw
 * InvalidDataException on any bound that does not fit. ReadBlends passes each map's compressed
 * blocks to DecodeWeights. Read then pairs every layer with the weight map whose texture name
 * matches, so the weight list lines up index by index with the layer list.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;

using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>One terrain layer of a chunk: its texture and the two tangent vectors along which
/// the texture is laid out.</summary>
public sealed record TerrainLayer(string Texture, Vector3 U, Vector3 V);

/// <summary>The splat layers of one terrain chunk with one weight map per layer, each
/// <c>Size</c> by <c>Size</c> texels.</summary>
public sealed record TerrainChunkLayers(
    IReadOnlyList<TerrainLayer> Layers, int Size, IReadOnlyList<byte[]> Weights);

/// <summary>The layer cards of a terrain chunk — "terrain2/layers" and "terrain2/blend_textures"
/// in the chunk archive — and the reader of their block-compressed weight maps.</summary>
public static class TerrainLayerReader
{
    public const int MaxLayers = 8;

    /// <summary>
    /// A length table always has at least this many slots, even when fewer layers are used, so the
    /// first card starts after all the slots.
    /// </summary>
    private const int LayerSlots = 8;
    private const int BlendSlots = 4;
    /// <summary>
    /// The name length is an Int32 at byte 112 of a layer card, and the ASCII name follows at byte
    /// 116.
    /// </summary>
    private const int LayerHeader = 112 + 4;
    private const int BlendHeader = 24;
    /// <summary>
    /// Caps a blend map's side at 1024 texels, which limits each decoded map to one megabyte.
    /// </summary>
    private const int MaxSize = 1024;

    /// <summary>The cards of the layers: each names the file of one splat layer and its two
    /// tangent vectors.</summary>
    public static IReadOnlyList<TerrainLayer> ReadLayers(byte[] data)
    {
        // The header holds a three-byte tag, then the layer count as an Int32 at byte 4, then the
        // table of card lengths.
        if (data.Length < 8 + 4 * LayerSlots || !data.AsSpan(0, 3).SequenceEqual("blb"u8))
        {
            throw new InvalidDataException(Tr.L("Geländekachel: Schichten sind beschädigt"));
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (count < 0 || count > 64)
        {
            throw new InvalidDataException(Tr.L("Geländekachel: Schichten sind beschädigt"));
        }

        var layers = new List<TerrainLayer>(count);
        // Example: 3 layers give 8 + 4 * 8 = 40 as the first card offset, and 10 layers give 8 + 4
        // * 10 = 48.
        var offset = 8 + 4 * Math.Max(count, LayerSlots);
        for (var i = 0; i < count; i++)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8 + 4 * i));
            // The sum is taken as long so that a huge length cannot wrap round and slip past the
            // end check.
            if (length < LayerHeader || offset + (long)length > data.Length
                || !data.AsSpan(offset, 3).SequenceEqual("bld"u8))
            {
                throw new InvalidDataException(Tr.L("Geländekachel: Schichten sind beschädigt"));
            }

            var card = data.AsSpan(offset, length);
            var nameLength = BinaryPrimitives.ReadInt32LittleEndian(card[112..]);
            if (nameLength < 0 || LayerHeader + nameLength > length)
            {
                throw new InvalidDataException(Tr.L("Geländekachel: Schichten sind beschädigt"));
            }

            layers.Add(new TerrainLayer(
                Encoding.ASCII.GetString(card.Slice(LayerHeader, nameLength)),
                vector(card[16..]), vector(card[32..])));
            offset += length;
        }

        return layers;
    }

    /// <summary>The blend maps: their common size, the texture names of all maps and the
    /// decoded weight maps, one for each name.</summary>
    public static (int Size, IReadOnlyList<string> Names, IReadOnlyList<byte[]> Weights) ReadBlends(byte[] data)
    {
        if (data.Length < BlendHeader || !data.AsSpan(0, 3).SequenceEqual("bwb"u8))
        {
            throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (count < 0 || count > 64)
        {
            throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
        }

        var names = new List<string>();
        var weights = new List<byte[]>();
        var size = 0;
        // The same slot rule as for layers, but with at least four slots.
        var offset = 8 + 4 * Math.Max(count, BlendSlots);
        for (var i = 0; i < count; i++)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8 + 4 * i));
            if (length < BlendHeader || offset + (long)length > data.Length
                || !data.AsSpan(offset, 3).SequenceEqual("bwt"u8))
            {
                throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
            }

            var card = data.AsSpan(offset, length);
            var width = BinaryPrimitives.ReadUInt16LittleEndian(card[8..]);
            var height = BinaryPrimitives.ReadUInt16LittleEndian(card[10..]);
            var textures = BinaryPrimitives.ReadUInt16LittleEndian(card[14..]);
            // Maps must be square, at most MaxSize, hold one or two textures, and share the side
            // of the first map, because the chunk keeps a single Size.
            if (width <= 0 || width != height || width > MaxSize || textures is < 1 or > 2
                || (size != 0 && width != size))
            {
                throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
            }

            size = width;
            var cursor = BlendHeader;
            for (var slot = 0; slot < textures; slot++)
            {
                // Each texture entry is an Int32 length followed by that many ASCII bytes; a
                // length field that would run past the card counts as broken.
                var nameLength = cursor + 4 <= length
                    ? BinaryPrimitives.ReadInt32LittleEndian(card[cursor..]) : -1;
                if (nameLength < 0 || cursor + 4 + nameLength > length)
                {
                    throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
                }

                names.Add(Encoding.ASCII.GetString(card.Slice(cursor + 4, nameLength)));
                cursor += 4 + nameLength;
            }

            // The map is stored in 4x4 blocks of 16 bytes, with partial blocks rounded up: a 5 by
            // 5 map needs 2 * 2 * 16 = 64 bytes.
            var blockBytes = (width + 3) / 4 * ((height + 3) / 4) * 16;
            if (cursor + blockBytes > length)
            {
                throw new InvalidDataException(Tr.L("Geländekachel: Mischkarte ist beschädigt"));
            }

            var (first, second) = DecodeWeights(card.Slice(cursor, blockBytes), width, height);
            weights.Add(first);
            // Names and weights are appended in the same order, one weight per name, so index i of
            // one list matches index i of the other.
            if (textures > 1)
            {
                weights.Add(second);
            }

            offset += length;
        }

        return (size, names, weights);
    }

    /// <summary>Both layer files out of a chunk archive. A chunk without them, or without
    /// layers, comes back as null, to be drawn without layers.</summary>
    public static TerrainChunkLayers Read(ZipArchive chunk)
    {
        var layerEntry = chunk.GetEntry("terrain2/layers");
        var blendEntry = chunk.GetEntry("terrain2/blend_textures");
        if (layerEntry is null || blendEntry is null)
        {
            return null;
        }

        var layers = ReadLayers(read(layerEntry));
        var (size, names, blends) = ReadBlends(read(blendEntry));
        // A size of 0 remains only when the blend file lists no maps at all.
        if (layers.Count == 0 || size == 0)
        {
            return null;
        }

        var weights = new List<byte[]>(layers.Count);
        for (var i = 0; i < layers.Count; i++)
        {
            // Most layers sit at the same index as their blend name, so that is tried first;
            // otherwise the names are searched case-insensitively.
            var slot = i < names.Count && names[i].Equals(layers[i].Texture, StringComparison.OrdinalIgnoreCase)
                ? i
                : names.ToList().FindIndex(name => name.Equals(layers[i].Texture, StringComparison.OrdinalIgnoreCase));
            // A layer with no matching blend map gets an all-zero map, so it adds no weight
            // anywhere.
            weights.Add(slot >= 0 ? blends[slot] : new byte[size * size]);
        }

        return new TerrainChunkLayers(layers, size, weights);
    }

    /// <summary>Decodes block-compressed weight maps: each 16-byte block of 4x4 texels holds a
    /// first weight as eight interpolated values picked by 3-bit indices, and a second weight in
    /// the green channel of a four-colour block picked by 2-bit indices.</summary>
    public static (byte[] First, byte[] Second) DecodeWeights(ReadOnlySpan<byte> blocks, int width, int height)
    {
        var first = new byte[width * height];
        var second = new byte[width * height];
        Span<byte> weight = stackalloc byte[8];
        Span<byte> colour = stackalloc byte[4];
        var position = 0;
        for (var y = 0; y < height; y += 4)
        {
            for (var x = 0; x < width; x += 4)
            {
                var block = blocks.Slice(position, 16);
                weight[0] = block[0];
                weight[1] = block[1];
                // With the first end larger, six values are interpolated between the two ends;
                // example 200 and 60 give a third value of (6 * 200 + 60) / 7 = 180.
                if (weight[0] > weight[1])
                {
                    for (var i = 1; i < 7; i++)
                    {
                        weight[i + 1] = (byte)(((7 - i) * weight[0] + i * weight[1]) / 7);
                    }
                }
                else
                {
                    // Otherwise four values are interpolated and the last two slots are fixed at 0
                    // and 255.
                    for (var i = 1; i < 5; i++)
                    {
                        weight[i + 1] = (byte)(((5 - i) * weight[0] + i * weight[1]) / 5);
                    }

                    weight[6] = 0;
                    weight[7] = 255;
                }

                // Bytes 2 to 7 hold 48 bits, three per texel, in row order.
                ulong indices = 0;
                for (var i = 0; i < 6; i++)
                {
                    indices |= (ulong)block[2 + i] << (8 * i);
                }

                // The two colour ends are 5-6-5 values; only their six green bits, at bits 5 to
                // 10, are kept.
                var green0 = BinaryPrimitives.ReadUInt16LittleEndian(block[8..]) >> 5 & 63;
                var green1 = BinaryPrimitives.ReadUInt16LittleEndian(block[10..]) >> 5 & 63;
                // Six bits are widened to eight by repeating the top two bits at the bottom, so 63
                // becomes 255 and 0 stays 0.
                green0 = green0 << 2 | green0 >> 4;
                green1 = green1 << 2 | green1 >> 4;
                colour[0] = (byte)green0;
                colour[1] = (byte)green1;
                // The two middle colours lie one third and two thirds of the way between the ends.
                colour[2] = (byte)((2 * green0 + green1) / 3);
                colour[3] = (byte)((green0 + 2 * green1) / 3);

                // Bytes 12 to 15 hold two bits per texel, choosing one of the four colours.
                var map = BinaryPrimitives.ReadUInt32LittleEndian(block[12..]);
                for (var texel = 0; texel < 16; texel++)
                {
                    var px = x + texel % 4;
                    var py = y + texel / 4;
                    // Blocks at the right and bottom edges can reach past the map when a side is
                    // not a multiple of 4; those texels are dropped.
                    if (px < width && py < height)
                    {
                        first[py * width + px] = weight[(int)(indices >> (3 * texel) & 7)];
                        second[py * width + px] = colour[(int)(map >> (2 * texel) & 3)];
                    }
                }

                position += 16;
            }
        }

        return (first, second);
    }

    private static Vector3 vector(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadSingleLittleEndian(data),
        BinaryPrimitives.ReadSingleLittleEndian(data[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(data[8..]));

    /// <summary>
    /// Copies the whole entry into memory, because the parsers need a byte array they can index.
    /// </summary>
    private static byte[] read(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
