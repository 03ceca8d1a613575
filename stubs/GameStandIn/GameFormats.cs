// Stand-in for the game's file formats: writes packed XML (integers as 8 bytes), gettext .mo catalogs, Python 2.7
// .pyc modules, PNG and DXT1 DDS pictures, zip packages and model primitives, each the plain inverse of the library's
// reader.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GameStandIn;

public static partial class GameFormats
{
    /// <summary>Packs an XML text: an element with children is a nested element, a whole number an 8-byte
    /// integer, a number with a point a float, anything else text; an element may have a value and children.</summary>
    public static byte[] PackedXml(string xml)
    {
        var names = new List<string>();
        int nameId(string name)
        {
            if (!names.Contains(name))
                names.Add(name);
            return names.IndexOf(name);
        }
        byte[] body = element(XElement.Parse(xml), nameId);
        var output = new MemoryStream();
        output.Write([0x45, 0x4E, 0xA1, 0x62, 0]);
        foreach (string name in names)
        {
            output.Write(Encoding.UTF8.GetBytes(name));
            output.WriteByte(0);
        }
        output.WriteByte(0);
        output.Write(body);
        return output.ToArray();
    }

    static byte[] element(XElement node, Func<string, int> nameId)
    {
        string own = string.Concat(node.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
        // Without a value of its own, type 0 with no bytes reads as null.
        var (ownType, ownData) = own.Length == 0 ? (0, Array.Empty<byte>()) : value(own);
        var children = node.Elements().Select(c => (Id: nameId(c.Name.LocalName), Packed: c.HasElements ? (0, element(c, nameId)) : value(c.Value.Trim()))).ToList();
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        writer.Write((ushort)children.Count);
        writer.Write((uint)(ownType << 28 | ownData.Length));
        int end = ownData.Length;
        foreach (var (id, (type, data)) in children)
        {
            end += data.Length;
            writer.Write((ushort)id);
            writer.Write((uint)(type << 28 | end));
        }
        writer.Write(ownData);
        foreach (var child in children)
            writer.Write(child.Packed.Item2);
        return output.ToArray();
    }

    static (int Type, byte[] Data) value(string text)
    {
        if (IntegerPattern().IsMatch(text))
            return (2, BitConverter.GetBytes(long.Parse(text, System.Globalization.CultureInfo.InvariantCulture)));
        if (FloatPattern().IsMatch(text))
            return (3, BitConverter.GetBytes(float.Parse(text, System.Globalization.CultureInfo.InvariantCulture)));
        return (1, Encoding.UTF8.GetBytes(text));
    }

    [GeneratedRegex(@"^-?\d+$")]
    private static partial Regex IntegerPattern();

    [GeneratedRegex(@"^-?\d+\.\d+$")]
    private static partial Regex FloatPattern();

    /// <summary>A little-endian gettext catalog without hash table.</summary>
    public static byte[] Mo(IReadOnlyDictionary<string, string> entries)
    {
        var keys = entries.Keys.Order(StringComparer.Ordinal).ToList();
        var strings = keys.Select(Encoding.UTF8.GetBytes).Concat(keys.Select(k => Encoding.UTF8.GetBytes(entries[k]))).ToList();
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        int count = keys.Count, data = 28 + 16 * count;
        foreach (int word in new[] { unchecked((int)0x950412de), 0, count, 28, 28 + 8 * count, 0, data })
            writer.Write(word);
        foreach (byte[] text in strings)
        {
            writer.Write(text.Length);
            writer.Write(data);
            data += text.Length + 1;
        }
        foreach (byte[] text in strings)
        {
            writer.Write(text);
            writer.Write((byte)0);
        }
        return output.ToArray();
    }

    /// <summary>A code object for <see cref="Pyc"/>.</summary>
    public sealed record PyCode(byte[] Bytecode, object?[] Consts, string[] Names, string Name);

    /// <summary>CPython 2.7 bytecode: opcodes from 90 take a 2-byte argument.</summary>
    public static byte[] Ops(params int[][] instructions) =>
        instructions.SelectMany(i => i[0] >= 90 ? new[] { (byte)i[0], (byte)i[1], (byte)(i[1] >> 8) } : [(byte)i[0]]).ToArray();

    public static byte[] Pyc(PyCode module)
    {
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        // The eight header bytes are the CPython 2.7 magic followed by a zero modification time.
        // CPython's compiler writes the source file's modification time in those last four bytes
        // instead.
        writer.Write([0x03, 0xF3, 0x0D, 0x0A, 0, 0, 0, 0]);
        marshal(writer, module);
        return output.ToArray();
    }

    static void marshal(BinaryWriter writer, object? item)
    {
        void bytes(char type, byte[] data)
        {
            writer.Write((byte)type);
            writer.Write(data.Length);
            writer.Write(data);
        }
        void tuple(IReadOnlyCollection<object?> items)
        {
            writer.Write((byte)'(');
            writer.Write(items.Count);
            foreach (object? inner in items)
                marshal(writer, inner);
        }
        // A value of any type not matched below, such as a float, a double or a bool, writes no
        // byte at all in this stub. CPython's marshal has its own codes for those types.
        switch (item)
        {
            case null:
                writer.Write((byte)'N');
                break;
            // Ints and longs alike go out as code 'i' with a 32-bit value. A long outside the int
            // range makes Convert.ToInt32 throw OverflowException here, while CPython's marshal
            // writes such values under a different code.
            case int or long:
                writer.Write((byte)'i');
                writer.Write(Convert.ToInt32(item));
                break;
            case string text:
                bytes('t', Encoding.UTF8.GetBytes(text));
                break;
            case object?[] items:
                tuple(items);
                break;
            case PyCode code:
                writer.Write((byte)'c');
                // These 16 zero bytes are the code object's argument count, local count, stack
                // size and flags. CPython 2.7 records the stack depth it computes and nonzero
                // flags (a module's code carries CO_NOFREE), so a reader that checks them sees
                // other values than from a real .pyc.
                writer.Write(new byte[16]);
                bytes('s', code.Bytecode);
                tuple(code.Consts);
                tuple(code.Names);
                tuple([]);
                tuple([]);
                tuple([]);
                // Every code object gets the fixed file name "standin.py" in this stub, unlike
                // CPython, which writes the name of the compiled source file.
                bytes('s', Encoding.ASCII.GetBytes("standin.py"));
                bytes('t', Encoding.UTF8.GetBytes(code.Name));
                writer.Write(1);
                bytes('s', []);
                break;
        }
    }

    /// <summary>An 8-bit RGBA PNG, one zlib IDAT, filter 0 per row; the colour comes as 0xRRGGBBAA.</summary>
    public static byte[] Png(int width, int height, Func<int, int, uint> colour)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    var rgba = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(rgba, colour(x, y));
                    zlib.Write(rgba);
                }
            }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        var output = new MemoryStream();
        output.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        chunk(output, "IHDR", header);
        chunk(output, "IDAT", pixels.ToArray());
        chunk(output, "IEND", []);
        return output.ToArray();
    }

    static void chunk(Stream output, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        output.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc(typed));
        output.Write(number);
    }

    static uint crc(byte[] data)
    {
        uint value = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            value ^= b;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
        }
        return ~value;
    }

    /// <summary>A DXT1 DDS with one solid RGB565 colour per 4×4 block (top row first).</summary>
    public static byte[] Dds(int width, int height, Func<int, int, ushort> blockColour)
    {
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        var header = new int[32];
        header[0] = 0x20534444;
        header[1] = 124;
        header[2] = 0x1007;
        header[3] = height;
        header[4] = width;
        header[19] = 32;
        header[20] = 4;
        header[21] = 0x31545844; // "DXT1"
        header[27] = 0x1000;
        foreach (int word in header)
            writer.Write(word);
        for (int y = 0; y < height; y += 4)
            for (int x = 0; x < width; x += 4)
            {
                ushort colour = blockColour(x, y);
                writer.Write(colour);
                writer.Write(colour);
                writer.Write(0);
            }
        return output.ToArray();
    }

    /// <summary>RGB565 from 8-bit channels.</summary>
    public static ushort Rgb565(int r, int g, int b) => (ushort)((r >> 3) << 11 | (g >> 2) << 5 | b >> 3);

    /// <summary>A zip package of the given entries (paths with '/').</summary>
    public static void Zip(string path, IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    /// <summary>A zip archive in memory (a terrain chunk is a zip inside the map package).</summary>
    public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(data);
            }
        return output.ToArray();
    }

    /// <summary>A .primitives_processed file: sections "&lt;name&gt;.vertices" (format "xyznuv", 32-byte vertices:
    /// position, normal, UV) and "&lt;name&gt;.indices" (16-bit list, one group over all triangles), then the section
    /// table and its size.</summary>
    public static byte[] Primitives(string name, IReadOnlyList<(System.Numerics.Vector3 Position, System.Numerics.Vector3 Normal, System.Numerics.Vector2 Uv)> vertices, IReadOnlyList<int> indices)
    {
        static byte[] format(string text) => Encoding.ASCII.GetBytes(text).Concat(new byte[64 - text.Length]).ToArray();
        var vertexSection = new MemoryStream();
        var writer = new BinaryWriter(vertexSection);
        writer.Write(format("xyznuv"));
        writer.Write(vertices.Count);
        foreach (var (position, normal, uv) in vertices)
            foreach (float value in new[] { position.X, position.Y, position.Z, normal.X, normal.Y, normal.Z, uv.X, uv.Y })
                writer.Write(value);
        var indexSection = new MemoryStream();
        writer = new BinaryWriter(indexSection);
        writer.Write(format("list"));
        writer.Write(indices.Count);
        writer.Write(1);
        foreach (int index in indices)
            writer.Write((ushort)index);
        foreach (int value in new[] { 0, indices.Count / 3, 0, vertices.Count })
            writer.Write(value);
        var output = new MemoryStream();
        var table = new MemoryStream();
        output.Write(BitConverter.GetBytes(0x42A14E65));
        foreach (var (section, data) in new[] { (name + ".vertices", vertexSection.ToArray()), (name + ".indices", indexSection.ToArray()) })
        {
            output.Write(data);
            output.Write(new byte[(4 - data.Length % 4) % 4]);
            table.Write(BitConverter.GetBytes(data.Length));
            table.Write(new byte[16]);
            table.Write(BitConverter.GetBytes(section.Length));
            table.Write(Encoding.ASCII.GetBytes(section));
            table.Write(new byte[(4 - section.Length % 4) % 4]);
        }
        output.Write(table.ToArray());
        output.Write(BitConverter.GetBytes((int)table.Length));
        return output.ToArray();
    }
}
