namespace WoTFileReader.Replay;

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using WoTFileReader.Localization;

/// <summary>
/// One decoded packet of the replay stream; Payload may alias the stream's buffer and is valid until the stream is disposed.
/// </summary>
public readonly record struct ReplayPacket(uint Type, float Time, ReadOnlyMemory<byte> Payload);

/// <summary>
/// The packet part of a replay file: after the JSON blocks come u32 decompressed size, u32 compressed size and the
/// Blowfish-encrypted (chained) zlib stream, which holds packets <c>[u32 length][u32 type][f32 time][payload]</c>.
/// </summary>
public sealed class ReplayStream : IDisposable
{
    const uint ReplayMagic = 0x11343212;
    const int PacketHeader = 12;

    /// <summary>
    /// The format's Blowfish key.
    /// </summary>
    static ReadOnlySpan<byte> Key => [0xDE, 0x72, 0xBE, 0xA0, 0xDE, 0x04, 0xBE, 0xB1, 0xDE, 0xFE, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xEF];

    readonly ArrayPool<byte>? buffers;
    byte[]? data;
    readonly int length;

    ReplayStream(IReadOnlyList<ReadOnlyMemory<byte>> blocks, byte[] data, int length, ArrayPool<byte>? buffers)
    {
        Blocks = blocks;
        this.data = data;
        this.length = length;
        this.buffers = buffers;
    }

    /// <summary>
    /// The JSON blocks in front of the packets: the overview, and the battle results when the battle finished.
    /// </summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> Blocks { get; }

    /// <summary>
    /// Reads the whole file; I/O and access errors escape as they are.
    /// </summary>
    public static byte[] ReadFile(string path) => File.ReadAllBytes(path);

    public static ReplayStream Read(string path) => FromOwnedBytes(ReadFile(path), null);

    /// <summary>
    /// Takes ownership of the whole file (it is decrypted in place) and inflates the packet stream into a buffer
    /// rented from <paramref name="buffers"/>, or allocated without one.
    /// </summary>
    public static ReplayStream FromOwnedBytes(byte[]? bytes, ArrayPool<byte>? buffers)
    {
        if (bytes is null)
            throw new InvalidDataException(Tr.L("Keine Replay-Daten"));
        if (bytes.Length < 8)
            throw new EndOfStreamException(Tr.L("Datei ist abgeschnitten"));
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != ReplayMagic)
            throw new InvalidDataException(Tr.L("Keine gültige Replay-Datei (Magic-Number)"));

        int count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        if (count < 1)
            throw new InvalidDataException(Tr.L("Ungültiger Header (Blöcke: {0}, Länge: {1})", count, readInt(bytes, 8)));
        int position = 8;
        var blocks = new List<ReadOnlyMemory<byte>>(count);
        for (int i = 0; i < count; i++)
        {
            int size = readInt(bytes, position);
            position += 4;
            if (size < 0 || size > bytes.Length - position)
                throw new EndOfStreamException(Tr.L("Datei ist abgeschnitten"));
            blocks.Add(bytes.AsMemory(position, size));
            position += size;
        }

        uint decompressed = (uint)readInt(bytes, position);
        uint compressed = (uint)readInt(bytes, position + 4);
        position += 8;
        long encrypted = ((long)compressed + 7) / 8 * 8;
        if (encrypted > bytes.Length - position)
            throw new EndOfStreamException(Tr.L("Datei ist abgeschnitten"));
        if (decompressed > Array.MaxLength)
            throw new InvalidDataException(Tr.L("Ungültige Länge des Paketstroms: {0}", decompressed));

        new Blowfish(Key).DecryptChained(bytes.AsSpan(position, (int)encrypted));

        int length = (int)decompressed;
        byte[] data = buffers?.Rent(length) ?? new byte[length];
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(bytes, position, (int)compressed, writable: false), CompressionMode.Decompress);
            zlib.ReadExactly(data, 0, length);
        }
        catch
        {
            buffers?.Return(data);
            throw;
        }
        return new ReplayStream(blocks, data, length, buffers);
    }

    /// <summary>
    /// The packets in file order; every call walks the stream anew, so it can be enumerated more than once.
    /// </summary>
    public IEnumerable<ReplayPacket> Packets()
    {
        var buffer = data ?? throw new ObjectDisposedException(nameof(ReplayStream));
        int position = 0;
        while (length - position >= PacketHeader)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position + 4));
            float time = BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(position + 8));
            position += PacketHeader;
            if (size > length - position)
                throw new EndOfStreamException(Tr.L("Paket über das Ende des Stroms hinaus"));
            yield return new ReplayPacket(type, time, buffer.AsMemory(position, (int)size));
            position += (int)size;
        }
    }

    public void Dispose()
    {
        if (data is { } rented)
            buffers?.Return(rented);
        data = null;
    }

    static int readInt(byte[] bytes, int position) =>
        bytes.Length - position >= 4
            ? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(position))
            : throw new EndOfStreamException(Tr.L("Datei ist abgeschnitten"));
}
