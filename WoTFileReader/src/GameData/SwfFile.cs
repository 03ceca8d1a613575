/*
 * Reads an SWF file from bytes and keeps only what is needed to rebuild bitmap-filled shapes. It
 * keeps 32-bit lossless bitmaps by id, shapes whose fill is a bitmap (bitmap id plus offset), and
 * sprites as per-frame lists of place and remove changes with frame labels. SymbolClass names are
 * kept as well. Read decodes the header and then feeds each top-level tag to read, which
 * dispatches on the tag type; sprites reuse the same tag walker on their nested stream. DisplayAt
 * replays a sprite's changes up to a frame, and ImageOf turns one placed character into a
 * positioned PanelImage. Matrices keep only the sign of the scale and the translation in pixels.
 */
namespace WoTFileReader.GameData;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

/// <summary>SWF-Sprite: Bilder aus Änderungen und benannte Bilder.</summary>
internal sealed record SwfSprite(
    IReadOnlyList<IReadOnlyList<SwfChange>> Frames,
    IReadOnlyDictionary<string, int> Labels) {

    /// <summary>Alle Figuren eines Bildes, in Zeichenfolge – hinten die oberen.</summary>
    public IReadOnlyList<SwfPlace> DisplayAt(int frame) {
        // Keyed by depth, so Values come out in ascending depth: the drawing order, with higher
        // depths painted on top.
        var shown = new SortedDictionary<int, SwfPlace>();
        // Frames hold only changes, so the state is rebuilt from frame 0; a frame past the end
        // yields the state after the last frame.
        for (int n = 0; n <= frame && n < Frames.Count; n++)
            foreach (var c in Frames[n]) {
                if (c.Remove) { shown.Remove(c.Depth); continue; }
                if (c.Character is int figure) {
                    // Placing a character on an occupied depth keeps the old matrix and name
                    // unless new ones are given; an empty depth starts from Identity and p is null
                    // there.
                    var old = shown.TryGetValue(c.Depth, out var p) ? p.Matrix : SwfMatrix.Identity;
                    shown[c.Depth] = new SwfPlace(c.Depth, figure, c.Matrix ?? old, c.Name ?? p?.Name);
                }
                else if (shown.TryGetValue(c.Depth, out var p))
                    shown[c.Depth] = p with { Matrix = c.Matrix ?? p.Matrix, Name = c.Name ?? p.Name };
            }
        return shown.Values.ToList();
    }
}

internal sealed class SwfFile {
    /// <summary>Figuren, die einen Namen tragen.</summary>
    public Dictionary<string, int> Names { get; } = new(StringComparer.Ordinal);

    public int? Symbol(string name) =>
        Names.TryGetValue(name, out int id) ? id : null;

    // Bitmaps nach Kennung
    public Dictionary<int, PanelImage> Bitmaps { get; } = [];

    // Figur → (Bitmap, Versatz)
    public Dictionary<int, (int Bitmap, float X, float Y)> Shapes { get; } = [];
    public Dictionary<int, SwfSprite> Sprites { get; } = [];

    /// <summary>Die Figur mit ihrer Lage in einem Bild.</summary>
    public PanelImage? ImageOf(int character, SwfMatrix at) {
        if (!Shapes.TryGetValue(character, out var shape)
            || !Bitmaps.TryGetValue(shape.Bitmap, out var bmp)) return null;
        // ScaleX and ScaleY are only ±1 (see Bits.Matrix), so this flips the shape offset. For
        // example, at.X=100, ScaleX=-1, shape.X=10 and Width=40 give x=90 and image X=50, so the
        // mirrored image spans 50..90.
        float x = at.X + at.ScaleX * shape.X;
        float y = at.Y + at.ScaleY * shape.Y;
        return bmp with { X = at.ScaleX < 0 ? x - bmp.Width : x, Y = y, Mirrored = at.ScaleX < 0 };
    }

    public static SwfFile Read(byte[] data) {
        if (data.Length < 8) throw new InvalidDataException("SWF-Datei zu kurz");

        // A 'C' signature means that everything after the 8-byte header is zlib-compressed; 'F'
        // means it is plain. Both cases yield the body starting with the frame-size RECT.
        byte[] gesamt = data[0] switch {
            (byte)'C' => inflate(data.AsSpan(8)),
            (byte)'F' => data[8..],
            _ => throw new InvalidDataException("Unbekannte SWF-Kennung"),
        };

        var bits = new Bits(gesamt, 0);
        // The RECT begins with a 5-bit field width n followed by four n-bit values. For n=15 that
        // is 65 bits, and (65+7)>>3 gives 9 bytes.
        int n = bits.U(5);
        int start = 5 + 4 * n + 7 >> 3;
        start += 4; // zwei UI16: Bildrate, Bildanzahl

        var swf = new SwfFile();
        foreach (var (type, tag) in tags(gesamt, start)) swf.read(type, tag);
        return swf;
    }

    private static byte[] inflate(ReadOnlySpan<byte> data) {
        using var input = new MemoryStream(data.ToArray());
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The UI16 tag header holds the type in its upper 10 bits and the length in its lower 6.
    /// Length 63 means a 32-bit length follows; for example, DefineSprite (39) in long form has the
    /// header 0x09FF.
    /// </summary>
    private static IEnumerable<(int Type, byte[] Tag)> tags(byte[] data, int at) {
        while (at + 2 <= data.Length) {
            int head = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            at += 2;
            int type = head >> 6;
            int length = head & 0x3F;
            if (length == 63) {
                length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
                at += 4;
            }
            // The long length is read as signed, so a negative or overrunning length throws
            // instead of slicing.
            if (length < 0 || at + length > data.Length)
                throw new InvalidDataException("SWF-Block über das Dateiende");
            yield return (type, data[at..(at + length)]);
            at += length;
            // Walking also ends when fewer than 2 bytes remain.
            if (type == 0) yield break; // End
        }
    }

    private void read(int type, byte[] tag) {
        switch (type) {
            // 20 and 36 are DefineBitsLossless and DefineBitsLossless2 (with alpha); 2, 22, 32 and
            // 83 are DefineShape 1–4; 39 is DefineSprite. All other tags are ignored.
            case 20 or 36: readBitmap(tag, type == 36); return;
            case 2 or 22 or 32 or 83: readShape(type, tag); return;
            case 39: readSprite(tag); return;
            case 76: // SymbolClass: Umspannung Kennung → Name
                ushort k = BinaryPrimitives.ReadUInt16LittleEndian(tag);
                int at = 2;
                // Each entry is a UI16 character id followed by a null-terminated name; a repeated
                // name keeps the last id.
                for (int j = 0; j < k; j++) {
                    ushort kennung = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(at));
                    int ende = Array.IndexOf(tag, (byte)0, at + 2);
                    Names[Encoding.UTF8.GetString(tag, at + 2, ende - at - 2)] = kennung;
                    at = ende + 1;
                }
                return;
        }
    }

    private void readBitmap(byte[] tag, bool alpha) {
        ushort kennung = BinaryPrimitives.ReadUInt16LittleEndian(tag);
        byte format = tag[2];
        int breite = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(3));
        int hoehe = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(5));
        // Any other format stores no bitmap, so shapes that use it get no image from ImageOf.
        if (format != 5) return; // nur 32-Bit-Bitmap

        byte[] pixel = inflate(tag.AsSpan(7));
        if (pixel.Length < breite * hoehe * 4) throw new InvalidDataException("SWF-Bild zu kurz");

        var rgba = new byte[breite * hoehe * 4];
        for (int i = 0; i < breite * hoehe; i++) {
            // Pixels are stored as A,R,G,B; without alpha (tag 20) the first byte is padding and
            // the pixel is made opaque.
            int a = alpha ? pixel[i * 4] : 255, r = pixel[i * 4 + 1], g = pixel[i * 4 + 2], b = pixel[i * 4 + 3];
            // For example, a=128 and r=64 give 64*255/128=127. The Min caps overshoot, and a=0 is
            // left as stored.
            if (alpha && a > 0 && a < 255) // vormultipliziert → grade Farben
            { r = Math.Min(255, r * 255 / a); g = Math.Min(255, g * 255 / a); b = Math.Min(255, b * 255 / a); }
            rgba[i * 4] = (byte)r; rgba[i * 4 + 1] = (byte)g; rgba[i * 4 + 2] = (byte)b; rgba[i * 4 + 3] = (byte)a;
        }
        // Stored at offset 0 and not mirrored; ImageOf applies the placement to a copy.
        Bitmaps[kennung] = new PanelImage(breite, hoehe, rgba, 0, 0, false);
    }

    private void readShape(int type, byte[] tag) {
        ushort kennung = BinaryPrimitives.ReadUInt16LittleEndian(tag);
        var bits = new Bits(tag, 2);
        // Skips ShapeBounds.
        bits.Rect();
        if (type == 83) { // DefineShape4: Kantenrand, dann Schalter
            bits.Rect();
            bits.Align();
            // These 8 bits are the reserved bits and flags byte of DefineShape4.
            bits.Skip(8);
        }

        int p = bits.Byte;
        // A count of 255 means that the real count follows as a UI16.
        int anzahl = tag[p++];
        if (anzahl == 255) { anzahl = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(p)); p += 2; }

        for (int i = 0; i < anzahl; i++) {
            byte kennart = tag[p++];
            // A solid fill is an RGB colour for shape tags 2 and 22 and an RGBA colour for 32 and
            // 83.
            if (kennart == 0) { p += type >= 32 ? 4 : 3; continue; } // nur einzelne Farbe
            // Fill types 0x40–0x43 are bitmap fills; for any other type the style length is not
            // parsed, so reading stops and the shape gets no entry.
            if (kennart is < 64 or > 67) return; // Verlauf: nicht für uns
            ushort bitmap = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(p));
            var m = new Bits(tag, p + 2);
            var normal = m.Matrix();
            // 0xFFFF marks a fill without a bitmap; the first fill with a real bitmap id decides
            // the shape and ends the loop.
            if (bitmap != 0xFFFF) {
                Shapes[kennung] = (bitmap, normal.X, normal.Y);
                return;
            }
            p = new Bits(tag, p + 2).MatrixEnd(); // leere Bitmap: Lage überspringen
        }
    }

    private void readSprite(byte[] tag) {
        // The sprite body is its id and frame count (4 bytes), followed by a nested tag stream
        // read by the same tag walker.
        ushort kennung = BinaryPrimitives.ReadUInt16LittleEndian(tag);
        var bilder = new List<IReadOnlyList<SwfChange>>();
        var frameChanges = new List<SwfChange>();
        var namen = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (type, t) in tags(tag, 4)) {
            switch (type) {
                case 26 or 70: frameChanges.Add(place(type, t)); break;
                case 5 or 28:
                    // RemoveObject (5) has the character id before the depth; RemoveObject2 (28)
                    // has only the depth.
                    frameChanges.Add(new SwfChange(BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(type == 5 ? 2 : 0)), null, null, null, true));
                    break;
                // ShowFrame closes the changes collected so far as one frame.
                case 1: bilder.Add(frameChanges); frameChanges = []; break;
                case 43: // FrameLabel
                    int ende = Array.IndexOf(t, (byte)0);
                    // The label points at the frame being built, i.e. the number of frames closed
                    // so far; for a repeated label the first one wins.
                    namen.TryAdd(Encoding.UTF8.GetString(t, 0, ende < 0 ? t.Length : ende), bilder.Count);
                    break;
            }
        }
        // Changes after the last ShowFrame still form a final frame.
        if (frameChanges.Count > 0) bilder.Add(frameChanges);
        Sprites[kennung] = new SwfSprite(bilder, namen);
    }

    /// <summary>PlaceObject2 (26) und PlaceObject3 (70).</summary>
    private static SwfChange place(int type, byte[] tag) {
        // Flag bits: 0x02 character id, 0x04 matrix, 0x08 colour transform, 0x10 ratio, 0x20 name.
        // PlaceObject3 has a second flag byte, which moves the depth to offset 2.
        byte flag = tag[0];
        int depth, p;
        if (type == 26) {
            depth = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(1));
            p = 3;
        }
        else {
            depth = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(2));
            p = 4;
            if ((tag[1] & 0x08) != 0) p = Array.IndexOf(tag, (byte)0, p) + 1; // Klassenname
        }

        int? figur = null;
        // Whether a character is present decides, in DisplayAt, between replacing and modifying a
        // depth.
        if ((flag & 0x02) != 0) { figur = BinaryPrimitives.ReadUInt16LittleEndian(tag.AsSpan(p)); p += 2; }

        SwfMatrix? matrix = null;
        var rest = new Bits(tag, p);
        if ((flag & 0x04) != 0) { matrix = rest.Matrix(); rest.Align(); }
        if ((flag & 0x08) != 0) rest.ColorTransform(); // Farbumwandlung wird übergangen
        if ((flag & 0x10) != 0) rest.Skip(16); // Verhältnis
        string? name = null;
        if ((flag & 0x20) != 0) {
            // Byte aligns first, because the name begins on a byte boundary; fields after the name
            // are not read.
            int name_anfang = rest.Byte, end = Array.IndexOf(tag, (byte)0, name_anfang);
            name = Encoding.UTF8.GetString(tag, name_anfang, end - name_anfang);
        }
        return new SwfChange(depth, figur, matrix, name, false);
    }

    // ---- lesen --------------------------------------------------------------

    /// <summary>Bitweiser Leser für SWF-Felder.</summary>
    private sealed class Bits {
        private readonly byte[] data;
        private int position;

        /// <summary>
        /// The position is counted in bits.
        /// </summary>
        public Bits(byte[] data, int start) { this.data = data; position = start * 8; }

        public int Byte { get { Align(); return position / 8; } }
        /// <summary>
        /// Rounds up to the next byte boundary: for example, bit 13 becomes bit 16.
        /// </summary>
        public void Align() => position = position + 7 >> 3 << 3;
        public void Skip(int bits) => position += bits;

        public int U(int count) {
            int v = 0;
            for (int i = 0; i < count; i++) {
                // Bits are read most significant first within each byte.
                v = v << 1 | data[position >> 3] >> 7 - (position & 7) & 1;
                position++;
            }
            return v;
        }

        public int S(int count) {
            int v = U(count);
            // Sign-extends: for count 4, the value 0b1110 (14) becomes 14-16=-2.
            return count > 0 && v >> count - 1 != 0 ? v - (1 << count) : v;
        }

        public void Rect() {
            int n = U(5);
            Skip(4 * n);
            Align();
        }

        public SwfMatrix Matrix() {
            float x = 1, y = 1;
            // Scale values are 16.16 fixed point, but only their sign survives below, with 0
            // treated as 1.
            if (U(1) == 1) { int n = U(5); x = S(n) / 65536f; y = S(n) / 65536f; }
            if (U(1) == 1) { int n = U(5); Skip(2 * n); } // Drehung und Schrägung entfallen
            int nd = U(5);
            // The translation is in twips, so 200 gives 10 pixels. The reader is not aligned
            // afterwards; MatrixEnd and place do that themselves.
            return new SwfMatrix(Math.Sign(x) == 0 ? 1 : Math.Sign(x), Math.Sign(y) == 0 ? 1 : Math.Sign(y), S(nd) / 20f, S(nd) / 20f);
        }

        /// <summary>Überspringt eine Lage und liefert den Anfang der nächsten Angabe.</summary>
        public int MatrixEnd() { Matrix(); return Byte; }

        public void ColorTransform() {
            Align();
            int hasAdd = U(1), hasMult = U(1), nb = U(4);
            // Each present group (add, multiply) holds four nb-bit RGBA terms.
            Skip((hasMult + hasAdd) * 4 * nb);
            Align();
        }
    }
}
