/*
 * Loads a replay file and splits it into its first and optional second data block, returning
 * either the whole file with slices over it or an error result. The layout read is a 4-byte magic
 * value, a 4-byte block count, and the 4-byte length of the first block followed by that block. If
 * the count is above one, a 4-byte length and the second block follow; any further blocks are not
 * read. A file that cannot be opened is marked CouldNotRead, unlike content that fails a check.
 */
using System.Buffers.Binary;
namespace WoTFileReader.Chunks;

public sealed class ReplayChunks : IDisposable
{
    /// <summary>
    /// Both are slices over File made with AsMemory, so they share its bytes rather than copying
    /// them.
    /// </summary>
    readonly ReadOnlyMemory<byte> first;
    readonly ReadOnlyMemory<byte> second;

    public ReplayChunks(byte[] file, ReadOnlyMemory<byte> first, ReadOnlyMemory<byte>? second)
    {
        File = file;
        this.first = first;
        this.second = second ?? ReadOnlyMemory<byte>.Empty;
        // Without a second block the status is Incomplete and SecondChunk is empty.
        Status = second != null ? ReadStatus.Ok : ReadStatus.Incomplete;
    }

    /// <summary>
    /// Error result: File stays null and both chunk spans are empty.
    /// </summary>
    public ReplayChunks(string error, bool couldNotRead = false)
    {
        Status = ReadStatus.Error;
        Error = error;
        CouldNotRead = couldNotRead;
    }

    public ReadStatus Status { get; }
    public string? Error { get; }

    /// Gelesenes Replay.
    public byte[] File { get; }
    public ReadOnlySpan<byte> FirstChunk => first.Span;
    public ReadOnlySpan<byte> SecondChunk => second.Span;

    public bool CouldNotRead { get; }

    public void Dispose() { }
}

public class ReadChunks
{

    const uint ReplayMagic = 0x11343212;

    public ReplayChunks ReadChunkContent(string filePath)
    {
        // Eine fehlende, nicht lesbare oder beschädigte Datei
        // ist kein Programmfehler, sondern nur ein unlesbares Replay.
        byte[] file;
        try
        {
            file = Replay.ReplayStream.ReadFile(filePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ReplayChunks(exception.Message, couldNotRead: true);
        }
        catch (InvalidDataException exception)
        {
            return new ReplayChunks(exception.Message);
        }

        return FromBytes(file);
    }

    public static ReplayChunks FromBytes(byte[] file)
    {
        if (file.Length < 12)
            return new ReplayChunks(Localization.Tr.L("Datei ist abgeschnitten"));
        if (BinaryPrimitives.ReadUInt32LittleEndian(file) != ReplayMagic)
            return new ReplayChunks(Localization.Tr.L("Keine gültige Replay-Datei (Magic-Number)"));

        int numBlocks = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(4));
        int firstBlockSize = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(8));
        int position = 12;
        // Example: a 20-byte file with count 1 and length 8 passes, since 8 fits the 8 bytes left
        // after position 12; a length of 9 would fail.
        if (numBlocks < 1 || !isPlausibleLength(file, position, firstBlockSize))
            return new ReplayChunks(Localization.Tr.L("Ungültiger Header (Blöcke: {0}, Länge: {1})", numBlocks, firstBlockSize));

        var first = file.AsMemory(position, firstBlockSize);
        position += firstBlockSize;
        // A count of one stops here, so such a replay never gets Ok status.
        if (numBlocks == 1)
            return new ReplayChunks(file, first, null);

        if (file.Length - position < 4)
            return new ReplayChunks(Localization.Tr.L("Datei ist abgeschnitten"));

        int secondBlockSize = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(position));
        position += 4;
        if (!isPlausibleLength(file, position, secondBlockSize))
            return new ReplayChunks(Localization.Tr.L("Ungültige Länge des zweiten Blocks: {0}", secondBlockSize));

        return new ReplayChunks(file, first, file.AsMemory(position, secondBlockSize));
    }

    /// <summary>
    /// Comparing with the remaining byte count instead of adding position and length keeps a huge
    /// length from overflowing int; zero or negative lengths are rejected.
    /// </summary>
    static bool isPlausibleLength(byte[] file, int position, int length) =>
        length > 0 && length <= file.Length - position;
}
