using System.Buffers.Binary;
using System.Numerics;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>
/// Eine Wasserfläche der Karte: Höhe, Farbe, Eckpunkte in der Kartenebene und die Indizes
/// ihrer Dreiecke.
/// </summary>
public sealed record WaterBody(float Height, Vector3 Color, float[] Vertices, int[] Indices)
{
	/// <summary>Kommazahlen je Eckpunkt in <see cref="Vertices"/>: x, z.</summary>
	public const int FloatsPerVertex = 2;
};

/// <summary>
/// Liest die Wasserflächen einer Kartenversion aus ihrer space.bin. Der Abschnitt wird im
/// Inhaltsverzeichnis an seiner Kennung erkannt; fehlt er, hat die Karte kein Wasser.
/// </summary>
public static class WaterReader
{
	/// <summary>Beginn des Inhaltsverzeichnisses.</summary>
	private const int TableOfContents = 24;
	/// <summary>Länge einer Zeile des Inhaltsverzeichnisses.</summary>
	private const int ContentsEntry = 24;

	/// <summary>Mindestgröße eines Flächeneintrags.</summary>
	private const int BodySize = 340;
	/// <summary>Größe eines Eckpunkts: x vorn, z bei Byte 8.</summary>
	private const int VertexSize = 24;
	/// <summary>Lage der Farbe (rgb) in einem Flächeneintrag.</summary>
	private const int ColorOffset = 192;

	/// <summary>Die Wasserflächen der Datei; keine, wenn sie keinen Wasserabschnitt hat.</summary>
	public static IReadOnlyList<WaterBody> Parse(byte[] data)
	{
		// At least 48 bytes: the 24-byte header plus one 24-byte contents entry, the least a file
		// with a table can have.
		if (data.Length < 48 || !data.AsSpan(0, 4).SequenceEqual("BWTB"u8))
			throw new InvalidDataException(Tr.L("space.bin: unbekanntes Format"));

		// Only whole 24-byte entries are read; a trailing partial entry is never looked at.
		for (int entry = TableOfContents; entry + ContentsEntry <= data.Length; entry += ContentsEntry)
		{
			ReadOnlySpan<byte> tag = data.AsSpan(entry, 4);
			// A tag with any byte outside '0'..'z' counts as the end of the table, so later bytes
			// are not read as entries.
			if (tag.IndexOfAnyExceptInRange((byte)'0', (byte)'z') >= 0) break;
			if (!tag.SequenceEqual("BWWa"u8)) continue;

			uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entry + 8));
			uint length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entry + 16));
			// Summed as ulong so a large offset plus length cannot wrap; once it passes, both fit
			// in int for the slice.
			if ((ulong)offset + length > (ulong)data.Length)
				throw new InvalidDataException(Tr.L("space.bin: Inhaltsverzeichnis ist beschädigt"));
			return parseSection(data.AsSpan((int)offset, (int)length));
		}
		return [];
	}

	/// <summary>
	/// Der Wasserabschnitt besteht aus Feldern, je mit Elementgröße und Anzahl vorweg: die
	/// Flächen, ein übergangenes Feld, die Eckpunkte und die Indizes.
	/// </summary>
	private static IReadOnlyList<WaterBody> parseSection(ReadOnlySpan<byte> section)
	{
		List<(int Size, int Count, int Offset)> arrays = [];
		int place = 0;
		while (arrays.Count < 4 && place + 8 <= section.Length)
		{
			int size = BinaryPrimitives.ReadInt32LittleEndian(section[place..]);
			int count = BinaryPrimitives.ReadInt32LittleEndian(section[(place + 4)..]);
			// The size times count product is taken in long so it cannot overflow. A bad header
			// stops the scan, which leaves fewer than four arrays and so no water.
			if (size <= 0 || count < 0 || place + 8 + (long)size * count > section.Length) break;
			arrays.Add((size, count, place + 8));
			place += 8 + size * count;
		}
		// Too few arrays or zero bodies means no water, not a damaged file.
		if (arrays.Count < 4 || arrays[0].Count == 0) return [];

		var (bodies, vertices, indices) = (arrays[0], arrays[2], arrays[3]);
		if (bodies.Size < BodySize || vertices.Size != VertexSize || indices.Size != 4) throw invalid();

		List<WaterBody> water = new(bodies.Count);
		for (int i = 0; i < bodies.Count; i++)
		{
			ReadOnlySpan<byte> body = section.Slice(bodies.Offset + i * bodies.Size, bodies.Size);
			// The ranges sit in the last 32 bytes of each body, so entries longer than 340 bytes
			// still read correctly. The end values are exclusive.
			ReadOnlySpan<byte> ranges = body[(bodies.Size - 32)..];
			int firstVertex = BinaryPrimitives.ReadInt32LittleEndian(ranges[8..]);
			int endVertex = BinaryPrimitives.ReadInt32LittleEndian(ranges[12..]);
			int firstIndex = BinaryPrimitives.ReadInt32LittleEndian(ranges[16..]);
			int endIndex = BinaryPrimitives.ReadInt32LittleEndian(ranges[20..]);
			if (firstVertex < 0 || endVertex < firstVertex || endVertex > vertices.Count
				|| firstIndex < 0 || endIndex < firstIndex || endIndex > indices.Count) throw invalid();

			float[] points = new float[(endVertex - firstVertex) * WaterBody.FloatsPerVertex];
			for (int v = firstVertex; v < endVertex; v++)
			{
				ReadOnlySpan<byte> vertex = section.Slice(vertices.Offset + v * VertexSize, VertexSize);
				int at = (v - firstVertex) * WaterBody.FloatsPerVertex;
				points[at] = BinaryPrimitives.ReadSingleLittleEndian(vertex);
				// Byte 4 of the vertex is skipped; only x and z go into the plane.
				points[at + 1] = BinaryPrimitives.ReadSingleLittleEndian(vertex[8..]);
			}

			// Rounded down to whole triangles: 8 indices give 6.
			int[] triangles = new int[(endIndex - firstIndex) / 3 * 3];
			for (int t = 0; t < triangles.Length; t++)
			{
				uint index = BinaryPrimitives.ReadUInt32LittleEndian(section[(indices.Offset + (firstIndex + t) * 4)..]);
				// Indices count from the body's own first vertex, so each must be below that
				// body's vertex count.
				if (index >= endVertex - firstVertex) throw invalid();
				triangles[t] = (int)index;
			}

			Vector3 color = new(BinaryPrimitives.ReadSingleLittleEndian(body[ColorOffset..]),
				BinaryPrimitives.ReadSingleLittleEndian(body[(ColorOffset + 4)..]),
				BinaryPrimitives.ReadSingleLittleEndian(body[(ColorOffset + 8)..]));
			// A body without one whole triangle is left out. The height comes from byte 4 of the
			// body.
			if (triangles.Length != 0)
				water.Add(new WaterBody(BinaryPrimitives.ReadSingleLittleEndian(body[4..]), plausible(color), points, triangles));
		}
		return water;
	}

	/// <summary>Die gelesene Farbe, wenn sie zwischen 0 und 1 liegt; sonst ein Wasserblau.</summary>
	private static Vector3 plausible(Vector3 color)
	{
		// Any NaN or infinity makes the sum non-finite. Min and Max stay equal to 0 and 1 only
		// when every channel lies within 0..1.
		if (!float.IsFinite(color.X + color.Y + color.Z) || Vector3.Min(color, Vector3.Zero) != Vector3.Zero
			|| Vector3.Max(color, Vector3.One) != Vector3.One)
			return new Vector3(0.38f, 0.5f, 0.57f);
		return color;
	}

	private static InvalidDataException invalid() =>
		new(Tr.L("Gelände: Wasserflächen in space.bin sind beschädigt"));
}
