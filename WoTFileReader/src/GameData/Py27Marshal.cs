/*
 * Reads a compiled Python 2.7 module and pulls constant data out of its bytecode without running
 * it. Py27Marshal walks the marshal stream from byte 8 with one shared cursor, turning each tagged
 * value into CLR objects: null, bool, long, double, byte[] for plain strings, string, object?[]
 * for tuples, lists and sets, and PyCode for code objects. It records interned strings in read
 * order so that later back-references can index them. Py27Bytecode then decodes a PyCode's
 * instructions and matches two shapes: a dict literal stored under a module-level name, and
 * integer constants assigned in a class body found among nested code objects.
 */
using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.GameData;

/// Ein kompiliertes Modul (.pyc): der Bytecode mit seinen Konstanten und Symbolnamen.
public sealed class PyCode
{
    /// <summary>
    /// Bytecode is the raw instruction string; LOAD_CONST arguments index Consts and STORE_NAME
    /// arguments index Names.
    /// </summary>
    public required byte[] Bytecode { get; init; }
    public required object?[] Consts { get; init; }
    public required string[] Names { get; init; }
    public string Name { get; init; } = "";
}

/// marshal-Decoder für CPython 2.7-Bytecode (.pyc). Unterstützt die Typen, die der
/// Client-Kompiler für Code-Module verwendet: Konstanten, Namen und verschachtelte
/// Code-Objekte.
public sealed class Py27Marshal
{
    readonly byte[] data;
    int position;
    /// <summary>
    /// Every 't' string is appended here, and an 'R' tag refers back by index, so values must be
    /// read strictly in stream order.
    /// </summary>
    readonly List<string> interned = [];

    Py27Marshal(byte[] data, int start) { this.data = data; position = start; }

    /// Den Code eines Moduls aus einer .pyc-Datei lesen (nach dem 8-Byte-Header).
    public static PyCode LoadPyc(byte[] pyc)
    {
        if (pyc.Length < 8 || pyc[0] != 0x03 || pyc[1] != 0xF3)
            throw new InvalidDataException(Localization.Tr.L("Keine Python-2.7-Datei"));
        // The first value after the header must be a code object, otherwise the file is rejected.
        return new Py27Marshal(pyc, 8).read() as PyCode ?? throw new InvalidDataException(Localization.Tr.L("Kein Code-Objekt"));
    }

    object? read()
    {
        char type = (char)data[position++];
        switch (type)
        {
            case '0' or 'N':
                return null;
            case 'F':
                return false;
            case 'T':
                return true;
            case '.' or 'S':
                return null; // Ellipsis, StopIteration
            case 'i':
                // Widened to long so that 32-bit, 64-bit and long-digit integers all share one
                // boxed type, which ReadClassConstants relies on when it tests for long.
                return (long)readInt32();
            case 'I':
                long big = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(position));
                position += 8;
                return big;
            case 'l':
                return readLong();
            case 'g':
                double binary = BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(position));
                position += 8;
                return binary;
            case 'f':
                // Text float: one length byte, then that many ASCII characters parsed with the
                // invariant culture.
                int textLength = data[position++];
                string text = Encoding.ASCII.GetString(data, position, textLength);
                position += textLength;
                return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            case 's':
                // Plain strings stay byte arrays; that is how a code object's instruction string
                // arrives in readCode, and asString converts names later.
                return readBytes();
            case 't':
                string internedText = Encoding.UTF8.GetString(readBytes());
                interned.Add(internedText);
                return internedText;
            case 'u':
                return Encoding.UTF8.GetString(readBytes());
            case 'R':
                return interned[readInt32()]; // Referenz auf einen bereits gelesenen Text
            case '(' or '<' or '>' or '[':
                int count = readInt32();
                var items = new object?[count];
                for (int i = 0; i < count; i++)
                    items[i] = read();
                return items;
            case '{':
                // Dict entries are read in key-value pairs only to advance the cursor and are
                // discarded; the loop peeks for the '0' end tag, which the following step
                // consumes.
                while (data[position] != '0')
                {
                    read();
                    read();
                }
                position++;
                return null;
            case 'c':
                return readCode();
            default:
                throw new InvalidDataException(Localization.Tr.L("Unbekannter marshal-Typ '{0}' an Position {1}", type, position - 1));
        }
    }

    PyCode readCode()
    {
        position += 16; // argcount, nlocals, stacksize, flags
        byte[] bytecode = read() as byte[] ?? [];
        var consts = read() as object?[] ?? [];
        var names = (read() as object?[] ?? []).Select(asString).ToArray();
        // These are read and dropped rather than skipped because their length is only known by
        // decoding them, and interned strings inside them feed later references.
        read(); // varnames, freevars, cellvars
        read();
        read();
        read(); // Dateiname
        string name = asString(read());
        position += 4; // firstlineno
        read(); // lnotab
        return new PyCode { Bytecode = bytecode, Consts = consts, Names = names, Name = name };
    }

    public static string AsString(object? value) => asString(value);
    /// <summary>
    /// Accepts either string form; any other value, including null, yields an empty string.
    /// </summary>
    static string asString(object? value) => value switch { string text => text, byte[] bytes => Encoding.UTF8.GetString(bytes), _ => "" };
    int readInt32()
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
        position += 4;
        return value;
    }

    byte[] readBytes()
    {
        int length = readInt32();
        byte[] bytes = data.AsSpan(position, length).ToArray();
        position += length;
        return bytes;
    }

    /// <summary>
    /// Reads a signed count of 15-bit digits, lowest first; e.g. count 2 with digits 1 and 2 gives
    /// 1 + 2·32768 = 65537, and count -2 gives -65537.
    /// </summary>
    long readLong()
    {
        int digits = readInt32();
        long value = 0;
        for (int i = 0; i < Math.Abs(digits); i++)
        {
            value |= (long)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)) << (15 * i); // 15 Bit pro Ziffer
            position += 2;
        }
        return digits < 0 ? -value : value;
    }
}

/// Die wenigen Python-Opcodes (CPython 2.7-Bytecode), die zum Lesen der Modul-Initialisierung
/// gebraucht werden.
public static class Py27Bytecode
{
    /// <summary>
    /// Opcodes numbered HaveArgument or higher carry a 2-byte argument; STORE_NAME shares that
    /// number, being the first such opcode.
    /// </summary>
    const int HaveArgument = 90, StoreMap = 54, StoreName = 90, LoadConst = 100, BuildTuple = 102, BuildMap = 105, ExtendedArg = 145;

    /// Reihenfolge und Argument der Instruktionen.
    public static IEnumerable<(int Opcode, int Argument)> Instructions(PyCode code)
    {
        byte[] bytes = code.Bytecode;
        int position = 0;
        int extended = 0;
        while (position < bytes.Length)
        {
            int opcode = bytes[position++];
            int argument = -1;
            if (opcode >= HaveArgument)
            {
                argument = bytes[position] | bytes[position + 1] << 8 | extended;
                position += 2;
                extended = 0;
                // EXTENDED_ARG is not yielded; it shifts its value into the next argument, e.g.
                // EXTENDED_ARG 1 then LOAD_CONST 5 yields argument 65541.
                if (opcode == ExtendedArg)
                {
                    extended = argument << 16;
                    continue;
                }
            }
            yield return (opcode, argument);
        }
    }

    /// Die Schlüssel-Wert-Paare eines Dict-Literals (`NAME = {...}`) auf Modulebene in der
    /// Reihenfolge der Zuweisung (CPython 2.7).
    public static List<(object? Key, object? Value)> ReadDictLiteral(PyCode module, string name)
    {
        var instructions = Instructions(module).ToList();
        // Uses the first store to that name; later reassignments are not considered.
        int store = instructions.FindIndex(o => o.Opcode == StoreName && module.Names[o.Argument] == name);
        if (store < 0)
            throw new InvalidDataException(Localization.Tr.L("{0} nicht gefunden", name));

        // der letzte BUILD_MAP *vor* der Zuweisung
        int build = instructions.FindLastIndex(store, o => o.Opcode == BuildMap);
        // FindLastIndex with a start index searches backward from the store, so this is the
        // nearest BUILD_MAP before it.
        if (build < 0)
            throw new InvalidDataException(Localization.Tr.L("{0} ist kein Dict-Literal", name));

        // Simulates the value stack between BUILD_MAP and the store; only constants, tuples of
        // constants and STORE_MAP are allowed, so any computed value throws below.
        var stack = new List<object?>();
        var pairs = new List<(object? Key, object? Value)>();
        for (int i = build + 1; i < store; i++)
        {
            (int opcode, int argument) = instructions[i];
            switch (opcode)
            {
                case LoadConst:
                    stack.Add(module.Consts[argument]);
                    break;
                case BuildTuple:
                    var tuple = stack.GetRange(stack.Count - argument, argument).ToArray();
                    stack.RemoveRange(stack.Count - argument, argument);
                    stack.Add(tuple);
                    break;
                case StoreMap:
                    // In 2.7 a dict literal pushes the value, then the key, before each STORE_MAP.
                    var key = stack[^1];
                    var value = stack[^2];
                    stack.RemoveRange(stack.Count - 2, 2);
                    pairs.Add((key, value));
                    break;
                default:
                    throw new InvalidDataException(Localization.Tr.L("Unerwarteter Opcode {0} in {1}", opcode, name));
            }
        }
        return pairs;
    }

    /// Die Klassenkonstanten einer Klasse im Modul: `Name = <Zahl>` auf Klassenebene
    /// (CPython 2.7: LOAD_CONST, STORE_NAME).
    public static Dictionary<string, long> ReadClassConstants(PyCode module, string className)
    {
        PyCode klass = findCode(module, className)
            ?? throw new InvalidDataException(Localization.Tr.L("Klasse {0} nicht gefunden", className));
        var constants = new Dictionary<string, long>(StringComparer.Ordinal);
        (int Opcode, int Argument) last = (-1, -1);
        // Only a STORE_NAME directly after a LOAD_CONST of an integer counts; a later assignment
        // of the same name overwrites the earlier value.
        foreach ((int Opcode, int Argument) in Instructions(klass))
        {
            if (Opcode == StoreName && last.Opcode == LoadConst && klass.Consts[last.Argument] is long number)
                constants[klass.Names[Argument]] = number;
            last = (Opcode, Argument);
        }
        return constants;
    }

    /// <summary>
    /// Depth-first over constants, so the first code object with that name wins, whether a class
    /// body, function or nested class.
    /// </summary>
    static PyCode? findCode(PyCode code, string name)
    {
        foreach (object? entry in code.Consts)
            if (entry is PyCode inner)
            {
                if (inner.Name == name)
                    return inner;
                if (findCode(inner, name) is { } found)
                    return found;
            }
        return null;
    }
}
