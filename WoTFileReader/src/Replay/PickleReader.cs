/*
 * Runs Python pickle opcodes against a list used as a stack and a memo table, and returns the
 * value on top when STOP is reached. Integers become long, floats double, strings string, byte
 * strings byte[], tuples object[], lists List<object> and dicts Dictionary<object, object>. A
 * GLOBAL becomes the text "<module.name>", and REDUCE and NEWOBJ keep only their arguments, so an
 * object turns into its argument data. Bad input ends in InvalidDataException, either thrown
 * directly or wrapped around the runtime exceptions listed in Load.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>
/// Liest eine Teilmenge des Python-Pickle-Formats in einfache .NET-Werte.
/// </summary>
public static class PickleReader
{
    /// <summary>
    /// Marker object pushed by MARK; popToMark cuts the stack back to the last one of these.
    /// </summary>
    private sealed class Mark;

    public static object Load(ReadOnlySpan<byte> p)
    {
        // Stack underflow, missing memo keys and casts on values of the wrong type all surface
        // here as one corrupt-data error.
        try { return load(p); }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or
                                      InvalidCastException or KeyNotFoundException or NullReferenceException)
        { throw new InvalidDataException(Tr.L("Pickle beschädigt"), e); }
    }

    private static object load(ReadOnlySpan<byte> p)
    {
        var stack = new List<object>();
        var memo = new Dictionary<int, object>();
        // Input that runs out without a STOP opcode reaches the throw after the loop.
        for (int at = 0; at < p.Length;)
        {
            byte op = p[at++];
            switch (op)
            {
                // The protocol version byte is skipped without being checked.
                case 0x80: at++; break; // PROTO <V>
                case 0x2e: return pop(ref stack); // <STOP>

                case 0x28: stack.Add(new Mark()); break; // <(>
                case 0x4e: stack.Add(null); break;
                case 0x88: stack.Add(true); break;
                case 0x89: stack.Add(false); break;

                case 0x4b: stack.Add((long)take(p, ref at, 1)[0]); break; // <K>
                case 0x4d: stack.Add((long)BinaryPrimitives.ReadUInt16LittleEndian(take(p, ref at, 2))); break;
                case 0x4a: stack.Add((long)BinaryPrimitives.ReadInt32LittleEndian(take(p, ref at, 4))); break;
                case 0x8a:
                {
                    var n = take(p, ref at, 1)[0];
                    var data = take(p, ref at, n);
                    long v = 0;
                    for (int i = 0; i < n && i < 8; i++) v |= (long)data[i] << (8 * i);
                    // Two's complement of n little-endian bytes: bytes FF FF give 0xFFFF, and with
                    // the top bit set the OR with -1 << 16 yields -1; with n = 0 the value is 0,
                    // and bytes past the eighth are ignored.
                    if (n is > 0 and < 8 && (data[n - 1] & 0x80) != 0) v |= -1L << (8 * n);
                    stack.Add(v);
                    break;
                }
                // BINFLOAT is the one number stored big-endian.
                case 0x47: stack.Add(BinaryPrimitives.ReadDoubleBigEndian(take(p, ref at, 8))); break;

                case 0x55: { int n = take(p, ref at, 1)[0]; stack.Add(take(p, ref at, n).ToArray()); break; }
                case 0x54:
                {
                    int n = BinaryPrimitives.ReadInt32LittleEndian(take(p, ref at, 4));
                    stack.Add(take(p, ref at, n).ToArray()); break;
                }
                case 0x58:
                {
                    int n = BinaryPrimitives.ReadInt32LittleEndian(take(p, ref at, 4));
                    stack.Add(Encoding.UTF8.GetString(take(p, ref at, n))); break;
                }

                // The memo holds a reference to the top value without popping it, so a list
                // memoized and then appended to shows the appended items at every later GET.
                case 0x71: memo[take(p, ref at, 1)[0]] = stack[^1]; break;           // <q>
                case 0x72: memo[BinaryPrimitives.ReadInt32LittleEndian(take(p, ref at, 4))] = stack[^1]; break;
                case 0x68: stack.Add(memo[take(p, ref at, 1)[0]]); break;            // <h>
                case 0x6a: stack.Add(memo[BinaryPrimitives.ReadInt32LittleEndian(take(p, ref at, 4))]); break;

                // Every empty tuple is the same shared empty array.
                case 0x29: stack.Add(Array.Empty<object>()); break; // <)>
                case 0x5d: stack.Add(new List<object>()); break;    // <]>
                case 0x7d: stack.Add(new Dictionary<object, object>()); break; // <}>

                case 0x85: { object a = pop(ref stack); stack.Add(new[] { a }); break; }               // <\x85>
                // Pops happen in reverse, so the built tuple keeps the pushed order.
                case 0x86: { object b = pop(ref stack), a = pop(ref stack); stack.Add(new[] { a, b }); break; }
                case 0x87:
                {
                    object c = pop(ref stack), b = pop(ref stack), a = pop(ref stack);
                    stack.Add(new[] { a, b, c }); break;
                }
                case 0x74: stack.Add(popToMark(ref stack).ToArray()); break; // TUPLE
                case 0x6c: stack.Add(popToMark(ref stack)); break;           // LIST
                // The value below the popped one must be a list; anything else fails the cast and
                // is reported as corrupt.
                case 0x61: { object v = pop(ref stack); ((List<object>)stack[^1]).Add(v); break; }  // APPEND
                case 0x65: { var v = popToMark(ref stack); ((List<object>)stack[^1]).AddRange(v); break; } // APPENDS
                case 0x73:                                                                           // SETITEM
                {
                    object v = pop(ref stack), k = pop(ref stack);
                    ((Dictionary<object, object>)stack[^1])[key(k)] = v; break;
                }
                case 0x75: // SETITEMS
                {
                    var items = popToMark(ref stack);
                    var d = (Dictionary<object, object>)stack[^1];
                    // With an odd item count the last key is dropped without a value.
                    for (int i = 0; i + 1 < items.Count; i += 2) d[key(items[i])] = items[i + 1];
                    break;
                }

                case 0x63: // GLOBAL
                {
                    // Module and name are each read up to a newline as Latin-1.
                    string module = line(p, ref at), name = line(p, ref at);
                    stack.Add($"<{module}.{name}>"); break;
                }
                case 0x52: // REDUCE: liefert die Argumente
                {
                    object args = pop(ref stack);
                    // The callable is thrown away.
                    pop(ref stack);
                    // A one-element argument tuple is unwrapped: (5,) becomes 5, while (1, 2)
                    // stays an array.
                    stack.Add(args is object[] { Length: 1 } one ? one[0] : args);
                    break;
                }
                case 0x81: { object a = pop(ref stack); pop(ref stack); stack.Add(a); break; }         // NEWOBJ → args
                // BUILD keeps the state and falls back to the object only when the state is null.
                case 0x62: { object s = pop(ref stack), b = pop(ref stack); stack.Add(s ?? b); break; } // BUILD

                default: throw new InvalidDataException(Tr.L("Pickle beschädigt"));
            }
        }
        throw new InvalidDataException(Tr.L("Pickle beschädigt"));
    }

    private static string line(ReadOnlySpan<byte> p, ref int i)
    {
        int end = p[i..].IndexOf((byte)'\n');
        if (end < 0) throw new InvalidDataException(Tr.L("Pickle beschädigt"));
        string s = Encoding.Latin1.GetString(p.Slice(i, end));
        i += end + 1;
        return s;
    }

    /// <summary>
    /// Byte-string keys turn into Latin-1 strings, and a null key becomes an empty string, because
    /// Dictionary rejects null keys.
    /// </summary>
    private static object key(object k) => k is byte[] b ? Encoding.Latin1.GetString(b) : k ?? "";

    /// <summary>Text zu Wert (Bytes als UTF-8).</summary>
    public static string Text(object value) => value switch
    {
        string s => s,
        byte[] b => Encoding.UTF8.GetString(b),
        _ => "",
    };

    private static object pop(ref List<object> s)
    {
        // On an empty stack the index is -1, and the exception this throws is wrapped by Load.
        var r = s[^1];
        s.RemoveAt(s.Count - 1);
        return r;
    }

    private static List<object> popToMark(ref List<object> s)
    {
        int m = s.FindLastIndex(o => o is Mark);
        if (m < 0) throw new InvalidDataException(Tr.L("Pickle beschädigt"));
        var v = s.GetRange(m + 1, s.Count - m - 1);
        // The mark itself is removed along with the items above it.
        s.RemoveRange(m, s.Count - m);
        return v;
    }

    // Read contiguous bytes; check hostile lengths before slicing.
    internal static ReadOnlySpan<byte> take(ReadOnlySpan<byte> data, ref int at, int count)
    {
        // Negative lengths and lengths past the end are rejected before Slice, so a length read
        // from the data cannot slice out of range.
        if (count < 0 || at + count > data.Length)
            throw new InvalidDataException(Tr.L("Pickle beschädigt"));
        var span = data.Slice(at, count);
        at += count;
        return span;
    }
}
