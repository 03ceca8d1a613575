// Stand-in for the game's armour collision files: a Havok tag file (TAG0) whose named bodies are convex boxes, the plain
// inverse of the library's HavokArmorReader (the extern-hull path, no compressed mesh tree).
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace GameStandIn;

public static partial class GameFormats
{
    /// <summary>A tag file with one body per box, named "s_" + name, its shape a compressed mesh shape holding one
    /// extern convex hull: 8 corners, 6 faces of 4 indices, each face wound so its normal points outwards.</summary>
    public static byte[] Havok(IReadOnlyList<(string Name, Vector3 Min, Vector3 Max)> boxes)
    {
        // Types 1..9 with their size and members (name, offset, member type).
        var types = new (string Name, int Size, (string Name, int Offset, int Type)[] Members)[]
        {
            ("char", 1, []),
            ("hknpPhysicsSystemData::ExtendedBodyCinfo", 8, [("name", 0, 0), ("shape", 4, 0)]),
            ("hknpCompressedMeshShape", 8, [("data", 0, 0), ("externShapes", 4, 0)]),
            ("hknpShapeInstance", 44, [("shape", 0, 0), ("rotation", 4, 0), ("translation", 20, 0), ("scale", 32, 0)]),
            ("hknpConvexPolytopeShape", 12, [("hull", 0, 6)]),
            ("hkcdConvexHull", 12, [("vertices", 0, 0), ("indices", 4, 0), ("faces", 8, 0)]),
            ("hkVector3f", 12, [("x", 0, 0)]),
            ("hkcdFace", 4, [("firstIndex", 0, 0), ("numIndices", 2, 0)]),
            ("hkUint8", 1, []),
        };
        var fields = types.SelectMany(t => t.Members.Select(m => m.Name)).Distinct().ToList();
        var data = new MemoryStream();
        var items = new List<(int Type, int Offset, int Count)>();
        // Adds an item of count elements and returns its index (item 0 is the dummy record).
        int item(int type, int count, byte[] bytes)
        {
            items.Add((type, (int)data.Length, count));
            data.Write(bytes);
            data.Write(new byte[(4 - bytes.Length % 4) % 4]);
            return items.Count;
        }
        static byte[] words(params object[] values) => values.SelectMany(v => v is float f ? BitConverter.GetBytes(f) : BitConverter.GetBytes(Convert.ToInt32(v))).ToArray();
        byte[] indices = [0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6];
        var bodies = new List<int>();
        foreach (var (name, min, max) in boxes)
        {
            var corners = Enumerable.Range(0, 8).SelectMany(i => words((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z)).ToArray();
            int vertices = item(7, 8, corners), indexItem = item(9, indices.Length, indices);
            int faces = item(8, 6, Enumerable.Range(0, 6).SelectMany(f => new byte[] { (byte)(4 * f), 0, 4, 0 }).ToArray());
            int convex = item(5, 1, words(vertices, indexItem, faces));
            int instance = item(4, 1, words(convex, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 1f, 1f));
            int shape = item(3, 1, words(0, instance));
            bodies.Add(item(1, name.Length + 3, Encoding.ASCII.GetBytes("s_" + name + "\0")));
            bodies.Add(shape);
        }
        item(2, boxes.Count, words(bodies.Cast<object>().ToArray()));

        static void varint(MemoryStream s, int v)
        {
            if (v < 0x80) s.WriteByte((byte)v);
            else { s.WriteByte((byte)(0x80 | v >> 8)); s.WriteByte((byte)v); }
        }
        static byte[] names(IEnumerable<string> list) => Encoding.ASCII.GetBytes(string.Concat(list.Select(n => n + "\0")));
        var tna = new MemoryStream();
        varint(tna, types.Length + 1);
        for (int i = 0; i < types.Length; i++) { varint(tna, i); varint(tna, 0); }
        var body = new MemoryStream();
        for (int i = 0; i < types.Length; i++)
        {
            var (_, size, members) = types[i];
            varint(body, i + 1); varint(body, 0); varint(body, members.Length > 0 ? 0x28 : 0x08);
            varint(body, size); varint(body, 4);
            if (members.Length == 0) continue;
            varint(body, members.Length);
            foreach (var (member, offset, type) in members) { varint(body, fields.IndexOf(member)); varint(body, 0); varint(body, offset); varint(body, type); }
        }
        var itemTable = new MemoryStream();
        itemTable.Write(new byte[12]);
        foreach (var (type, offset, count) in items) itemTable.Write(words(type, offset, count));

        static byte[] section(string tag, params byte[][] content)
        {
            var bytes = content.SelectMany(c => c).ToArray();
            var header = new byte[8];
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(bytes.Length + 8));
            Encoding.ASCII.GetBytes(tag, header.AsSpan(4));
            return [.. header, .. bytes];
        }
        return section("TAG0", section("DATA", data.ToArray()),
            section("TYPE", section("TST1", names(types.Select(t => t.Name))), section("TNA1", tna.ToArray()),
                section("FST1", names(fields)), section("TBDY", body.ToArray())),
            section("INDX", section("ITEM", itemTable.ToArray())));
    }
}
