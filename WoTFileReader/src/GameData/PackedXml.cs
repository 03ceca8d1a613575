/*
 * Decodes the binary packed XML format into a tree of PackedXmlNode objects. After a 4-byte magic
 * value and one skipped byte comes a table of NUL-terminated element names, then the root element.
 * Each element has a 6-byte header with a 16-bit child count and a 32-bit type-and-end word, then
 * one such 6-byte descriptor per child holding a name index, then a data area with its own value
 * first and the children's data after it. Children of type 0 are nested elements decoded
 * recursively; other types are leaf values.
 */
using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.GameData;

/// Ein Knoten eines gepackten XML-Dokuments aus dem virtuellen Dateisystem (.xml unter
/// scripts/item_defs/).
public sealed class PackedXmlNode
{
    /// <summary>
    /// Value holds a string, a boxed integer whose CLR type follows the stored byte width, a float
    /// or float array, a bool, a Base64 string, a byte array or null, as chosen by readValue.
    /// </summary>
    public required string Name { get; init; }
    public object? Value { get; init; }
    public List<PackedXmlNode> Children { get; } = [];
    public PackedXmlNode? Child(string name) => Children.FirstOrDefault(c => c.Name == name);
    public string? ChildText(string name) => Child(name)?.Value?.ToString();
}

/// Der Decoder für die gepackten XML-Dokumente des virtuellen Dateisystems
/// (scripts/item_defs/...), die der Client statt XML-Text verwendet. Format nach dem
/// Client-Unpacker: Namen, Knoten mit Name-Kennung, Datentyp (Text, Zahl, Float,
/// Boolean, Base64) und Kindern.
public static class PackedXml
{
    const uint Magic = 0x62A14E45;

    public static PackedXmlNode Parse(byte[] data)
    {
        if (data.Length < 5 || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            throw new InvalidDataException(Localization.Tr.L("Kein gepacktes XML"));
        int position = 5;
        var names = new List<string>();
        while (true)
        {
            int terminator = Array.IndexOf<byte>(data, 0, position);
            if (terminator < 0)
                throw new InvalidDataException(Localization.Tr.L("Namenstabelle nicht abgeschlossen"));
            string name = Encoding.UTF8.GetString(data, position, terminator - position);
            position = terminator + 1;
            // A NUL directly at position gives an empty name, which ends the table.
            if (name.Length == 0)
                break;
            names.Add(name);
        }
        return readElement(data, names, "root", ref position);
    }

    static PackedXmlNode readElement(byte[] data, List<string> names, string name, ref int position)
    {
        int childCount = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position));
        uint typeAndLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 2));
        position += 6;

        var children = new (int NameId, uint TypeAndLength)[childCount];
        for (int i = 0; i < childCount; i++)
        {
            children[i] = (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 2)));
            position += 6;
        }

        int dataStart = position;
        // The low 28 bits are the end of the element's own value within its data area, which
        // starts at offset 0, so they equal its length; the top 4 bits are its type.
        int dataLength = (int)(typeAndLength & 0x0FFFFFFF);
        var node = new PackedXmlNode { Name = name, Value = readValue(data.AsSpan(dataStart, dataLength), (int)(typeAndLength >> 28)) };

        // Child ends are cumulative offsets from dataStart: with an own value of 5 bytes and child
        // ends 9 and 12, the children's data spans bytes 5 to 9 and 9 to 12.
        int offset = dataLength;
        foreach ((int nameId, uint typeAndEnd) in children)
        {
            int end = (int)(typeAndEnd & 0x0FFFFFFF);
            int type = (int)(typeAndEnd >> 28);
            string childName = nameId < names.Count ? names[nameId] : $"#{nameId}";

            if (type == 0)
            {
                // A nested element starts with its own header at its data offset; its advanced
                // copy of the cursor is dropped because the next child starts at this child's
                // recorded end.
                int childPosition = dataStart + offset;
                node.Children.Add(readElement(data, names, childName, ref childPosition));
            }
            else
            {
                node.Children.Add(new PackedXmlNode { Name = childName, Value = readValue(data.AsSpan(dataStart + offset, end - offset), type) });
            }
            offset = end;
        }
        position = dataStart + offset;
        return node;
    }

    static object? readValue(ReadOnlySpan<byte> bytes, int type) => type switch
    {
        1 => Encoding.UTF8.GetString(bytes),
        2 => bytes.Length switch { 0 => 0L, 1 => (sbyte)bytes[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(bytes), 4 => BinaryPrimitives.ReadInt32LittleEndian(bytes), 8 => BinaryPrimitives.ReadInt64LittleEndian(bytes), _ => 0L },
        3 => readFloats(bytes),
        4 => bytes.Length == 1 && bytes[0] == 1,
        5 => Convert.ToBase64String(bytes),
        _ => bytes.Length == 0 ? null : bytes.ToArray(),
    };

    /// <summary>
    /// Bytes beyond a multiple of four are ignored; exactly one float comes back as a float, any
    /// other count, including zero, as an array.
    /// </summary>
    static object readFloats(ReadOnlySpan<byte> bytes)
    {
        var numbers = new float[bytes.Length / 4];
        for (int i = 0; i < numbers.Length; i++)
            numbers[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(i * 4));
        if (numbers.Length != 1)
            return numbers;
        return numbers[0];
    }
}
