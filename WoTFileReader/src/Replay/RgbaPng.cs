/*
 * Decodes a non-interlaced 8-bit RGBA PNG into a flat pixel array of four bytes per pixel. Decode
 * walks the chunk list, checks IHDR and joins all IDAT data, inflates that with zlib, and then
 * unfilter reverses each row's filter using the rows already decoded above it, with paeth serving
 * filter type 4.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace WoTFileReader.Replay;

/// <summary>Minimaler PNG-Leser für 8-bit-RGBA-Bilder des Clients – ohne Zeilensprung, alle fünf Filtertypen.</summary>
public static class RgbaPng
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    public static (int Width, int Height, byte[] Rgba) Decode(ReadOnlySpan<byte> data)
    {
        // 33 bytes is the 8-byte signature plus a full IHDR chunk of 12 framing and 13 data bytes.
        if (data.Length < 33 || !data[..8].SequenceEqual(Signature))
            throw new InvalidDataException(Localization.Tr.L("Kein PNG-Bild"));
        var width = 0;
        var height = 0;
        using var stream = new MemoryStream();
        var at = 8;
        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, which is skipped;
        // chunks other than IHDR and IDAT are ignored.
        while (at + 12 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data[at..]);
            if (length < 0 || at + 12 + length > data.Length)
                throw new InvalidDataException(Localization.Tr.L("PNG-Bild ist abgeschnitten"));
            var type = data.Slice(at + 4, 4);
            var chunk = data.Slice(at + 8, length);
            if (type.SequenceEqual("IHDR"u8))
            {
                width = BinaryPrimitives.ReadInt32BigEndian(chunk);
                height = BinaryPrimitives.ReadInt32BigEndian(chunk[4..]);
                // IHDR byte 8 is the bit depth (8), byte 9 the colour type (6, RGBA) and byte 12
                // the interlace method (0, none).
                if (width <= 0 || height <= 0 || width > 16384 || height > 16384
                    || chunk[8] != 8 || chunk[9] != 6 || chunk[12] != 0)
                    throw new InvalidDataException(Localization.Tr.L("PNG-Bild hat ein unerwartetes Format"));
            }
            else if (type.SequenceEqual("IDAT"u8))
                stream.Write(chunk);
            at += 12 + length;
        }
        // A width still at zero means no IHDR was seen.
        if (width == 0)
            throw new InvalidDataException(Localization.Tr.L("PNG-Bild ohne Kopf"));
        var stride = width * 4;
        // Each row is prefixed by one filter byte; for example, width 2 gives a stride of 8 and
        // rows of 9 bytes.
        var raw = new byte[(stride + 1) * height];
        stream.Position = 0;
        // ReadExactly throws if the inflated data is shorter than the image needs.
        using (var zlib = new ZLibStream(stream, CompressionMode.Decompress))
            zlib.ReadExactly(raw);
        var pixels = new byte[stride * height];
        for (var y = 0; y < height; y++)
            unfilter(raw[y * (stride + 1)], raw.AsSpan(y * (stride + 1) + 1, stride), pixels, y, stride);
        return (width, height, pixels);
    }

    private static void unfilter(byte filter, ReadOnlySpan<byte> line, byte[] pixels, int y, int stride)
    {
        var row = y * stride;
        for (var x = 0; x < stride; x++)
        {
            // Neighbours are one pixel, four bytes, away; those left of the first pixel or above
            // the first row count as 0.
            var left = x >= 4 ? pixels[row + x - 4] : 0;
            var up = y > 0 ? pixels[row + x - stride] : 0;
            var upLeft = x >= 4 && y > 0 ? pixels[row + x - stride - 4] : 0;
            var predictor = filter switch
            {
                0 => 0,
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => paeth(left, up, upLeft),
                _ => throw new InvalidDataException(Localization.Tr.L("PNG-Bild: unbekannter Filter"))
            };
            // The byte cast wraps the sum modulo 256, as the filters require.
            pixels[row + x] = (byte)(line[x] + predictor);
        }
    }

    private static int paeth(int a, int b, int c)
    {
        var pa = Math.Abs(b - c);
        var pb = Math.Abs(a - c);
        var pc = Math.Abs(a + b - 2 * c);
        // Picks the neighbour closest to left + up − upLeft; ties prefer left, then up.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
