/*
 * Parses a GNU .mo message catalog into a dictionary from original text to translation, reading
 * all header fields little-endian. The header gives the entry count at offset 8 and the offsets of
 * the original and translation tables at 12 and 16. Each table row is 8 bytes holding a string
 * length and a string offset, and both strings are decoded as UTF-8. Get returns null for unknown
 * keys.
 */
using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.GameData;

/// Ein GNU-Übersetzungskatalog (.mo): Suchtexte der Benutzeroberfläche nach ihrem Code.
public sealed class MoCatalog
{
    const uint Magic = 0x950412de;
    readonly Dictionary<string, string> entries;

    MoCatalog(Dictionary<string, string> entries) => this.entries = entries;

    public static MoCatalog Load(byte[] data)
    {
        if (data.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            throw new InvalidDataException(Localization.Tr.L("Keine .mo-Datei"));

        int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
        int originals = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12));
        int translations = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(16));
        var entries = new Dictionary<string, string>(count);

        // Row i of each table sits at its table offset plus i*8, e.g. the third entry at
        // originals+16; a repeated original keeps the last translation.
        for (int i = 0; i < count; i++)
            entries[readString(data, originals + i * 8)] = readString(data, translations + i * 8);

        return new MoCatalog(entries);
    }

    public static MoCatalog LoadFile(string path) => Load(File.ReadAllBytes(path));

    public int Count => entries.Count;

    public string? Get(string key) => entries.TryGetValue(key, out string? value) ? value : null;

    public IEnumerable<KeyValuePair<string, string>> Entries => entries;

    static string readString(byte[] data, int tableOffset)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(tableOffset));
        int offset = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(tableOffset + 4));
        return Encoding.UTF8.GetString(data, offset, length);
    }
}
