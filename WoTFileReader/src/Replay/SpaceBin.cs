/*
 * Parses a space.bin buffer, which starts with "BWTB", into a MapObjectLayout of models,
 * materials, instances, trees, destructibles and prefabs. The constructor reads a table of
 * contents of 24-byte entries, each giving a four-letter section name with its offset and size,
 * then loads the BWST strings into a key-to-text dictionary that most readers resolve keys
 * through. Each section is a run of tables, each prefixed by a row size and a row count, and
 * tables() walks them. Missing or malformed required sections throw InvalidDataException, while
 * optional parts (SpTr, WGDE, GOBJ, destruction tables, the vector table) fall back to empty
 * lists, null or unchanged models.
 */
using System.Buffers.Binary;
using System.Numerics;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Liest space.bin als reine Zahlentabellen.</summary>
public sealed class SpaceBin
{
    /// <summary>
    /// Size is the byte length of one row, Count the number of rows, and Offset the position of the
    /// first row, just past the 8-byte header.
    /// </summary>
    private readonly record struct Table(int Size, int Count, int Offset);

    private const int TableOfContents = 24;
    private const int ContentsEntry = 24;
    /// <summary>
    /// Model index marking an instance row that has no model.
    /// </summary>
    private const uint None = 0xFFFFFFFF;
    private const int MatrixSize = 64;
    private const int TreeSize = 80;
    private const int DestructionTables = 16;
    private const uint FallingModel = 1, BreakingModel = 2;
    private const uint PropertyVector = 5, PropertyText = 6;
    private const int PrefabSize = 88;

    /// <summary>
    /// Section name to byte range; a repeated name overwrites the earlier entry.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (int Offset, int Size)> sections = new();
    private readonly System.Collections.Generic.Dictionary<uint, string> strings = new();
    private readonly byte[] data;

    /// <summary>
    /// Lazily located vector table; vectorsRead makes the lookup run only once even when it fails
    /// and leaves this null.
    /// </summary>
    private Table? vectorTable;
    private bool vectorsRead;
    /// <summary>
    /// Group 1 captures the first "_digits" suffix after the letters; "n_wall12_3_1" yields "3",
    /// and "n_wall" captures nothing.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ModuleNumber =
        new("^n_[A-Za-z]+\\d*(?:_(\\d+))?(?:_\\d+)*$",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private SpaceBin(byte[] data)
    {
        this.data = data;
        // 48 bytes is the 24-byte offset of the table of contents plus one 24-byte entry.
        if (data.Length < 48 || !data.AsSpan(0, 4).SequenceEqual("BWTB"u8))
        {
            throw new System.IO.InvalidDataException(Tr.L("space.bin: unbekanntes Format"));
        }

        // Entries run until one whose four name bytes are not all between 48 and 122.
        for (int p = TableOfContents; p + ContentsEntry <= data.Length
                                      && isName(p); p += ContentsEntry)
        {
            // Values above int.MaxValue turn negative when cast and are rejected by the check
            // below.
            int offset = (int)u32(p + 8), size = (int)u32(p + 16);
            if (offset < 0 || size < 0 || (long)offset + size > data.Length)
            {
                throw new System.IO.InvalidDataException(Tr.L("space.bin: Inhaltsverzeichnis ist beschädigt"));
            }

            sections[System.Text.Encoding.ASCII.GetString(data, p, 4)] = (offset, size);
        }

        readStrings();
    }

    /// <summary>
    /// Each reader takes what it needs from the section dictionary and string map filled in by the
    /// constructor.
    /// </summary>
    public static MapObjectLayout Parse(byte[] data)
    {
        var bin = new SpaceBin(data);
        var materials = bin.readMaterials();
        return new MapObjectLayout(bin.readModels(), materials, bin.readInstances(), bin.readTrees())
        {
            Destructibles = bin.readDestructibles(),
            Prefabs = bin.readPrefabs()
        };
    }

    private bool isName(int position)
    {
        for (int letter = 0; letter < 4; letter++)
        {
            byte value = data[position + letter];
            if (value is < 48 or > 122) return false;
        }
        return true;
    }

    private uint u32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
    /// <summary>
    /// Row and column are counted in rows and 4-byte cells: offset 100, row size 16, row 2, column
    /// 3 gives byte 144.
    /// </summary>
    private uint cell(Table table, int row, int column)
        => u32(table.Offset + (row * table.Size) + (column * 4));
    private float single(Table table, int row, int column)
        => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(table.Offset + (row * table.Size) + (column * 4)));
    /// <summary>
    /// Unknown keys give null.
    /// </summary>
    private string? text(uint key) => strings.GetValueOrDefault(key);

    /// <summary>
    /// Returns the first `needed` tables of a section. A header with size 12 and count 3 at
    /// position p puts the rows at p+8 and the next header at p+44. The walk stops on a
    /// non-positive size or a table that runs past the section, and throws if fewer tables than
    /// needed were found.
    /// </summary>
    private System.Collections.Generic.List<Table> tables(string name, int needed)
    {
        if (!sections.TryGetValue(name, out (int Offset, int Size) section))
        {
            throw new System.IO.InvalidDataException(Tr.L("space.bin: Abschnitt {0} fehlt", name));
        }
        var found = new System.Collections.Generic.List<Table>();
        int position = section.Offset;
        int limit = section.Offset + section.Size;
        while (found.Count < needed && position + 8 <= limit)
        {
            int size = (int)u32(position), count = (int)u32(position + 4);
            if (size <= 0 || count < 0 || position + 8 + ((long)size * count) > limit) break;
            found.Add(new Table(size, count, position + 8));
            position += 8 + (size * count);
        }
        if (found.Count < needed)
        {
            throw new System.IO.InvalidDataException(Tr.L("space.bin: Abschnitt {0} hat nur {1} Tabellen", name, found.Count));
        }
        return found;
    }

    /// <summary>BWST: Tabelle der Einträge "Schlüssel|Lage|Länge", dahinter der Stringpool.</summary>
    private void readStrings()
    {
        Table table = tables("BWST", 1)[0];
        // The pool starts 4 bytes after the last row; column 1 is an offset into it, column 2 a
        // byte length, column 0 the key.
        int pool = table.Offset + (table.Size * table.Count) + 4;
        for (int r = 0; r < table.Count; r++)
        {
            long start = pool + cell(table, r, 1);
            uint length = cell(table, r, 2);
            // Strings that would run past the buffer are left out, so their keys resolve to null.
            if (start + length <= (uint)data.Length)
            {
                strings[cell(table, r, 0)] = System.Text.Encoding.UTF8.GetString(
                    data, (int)start, (int)length);
            }
        }
    }

    private System.Collections.Generic.List<MapObjectMaterial> readMaterials()
    {
        // Table 0 holds one row per material, table 1 the effect names, table 2 the property rows.
        var materialTables = tables("BSMA", 3);
        Table main = materialTables[0], effect = materialTables[1], properties = materialTables[2];
        var result = new System.Collections.Generic.List<MapObjectMaterial>(main.Count);

        for (int r = 0; r < main.Count; r++)
        {
            uint effectNumber = cell(main, r, 0);
            // An effect index outside the effect table gives an empty name.
            string effectName = effectNumber < (uint)effect.Count ? text(cell(effect, (int)effectNumber, 0)) ?? "" : "";
            string? color = null;
            string? fallbackColor = null;
            string? atlasColor = null;
            bool hasAlpha = false;
            float reference = 0.5f;

            uint first = cell(main, r, 1);
            int last = (int)cell(main, r, 2);
            // The material's properties are rows first..last inclusive, clamped to the property
            // table.
            for (int row = (int)first; row <= last && row >= 0 && row < properties.Count; row++)
            {
                uint kind = cell(properties, row, 1), value = cell(properties, row, 2);
                switch (text(cell(properties, row, 0)))
                {
                    case "diffuseMap":
                        color = text(value); break;
                    case "albedoHeightTile0":
                    case "dirtAlbedoMap":
                        // ??= keeps the first of these two fallback names, whereas diffuseMap and
                        // the atlas name keep the last seen.
                        fallbackColor ??= text(value); break;
                    case "atlasAlbedoHeight": atlasColor = text(value); break;
                    case "alphaTestEnable":
                        // Kind 1 holds a flag in the value cell; other kinds leave hasAlpha
                        // unchanged.
                        if (kind == 1) hasAlpha = value != 0;
                        break;
                    case "alphaReference":
                        if (kind == 2)
                        {
                            // An integer reference is on a 0..255 scale: 128 becomes about 0.502.
                            reference = value / 255f;
                        }
                        else if (kind == 3)
                        {
                            float floatValue = single(properties, row, 2);
                            // A float above 1 is read as 0..255 (200 gives about 0.784); 0.3 stays
                            // 0.3. With no usable property the reference stays 0.5.
                            reference = floatValue > 1f ? floatValue / 255f : floatValue;
                        }

                        break;
                }
            }

            // Colour priority is diffuseMap, then the fallback, then the atlas name.
            result.Add(new MapObjectMaterial(effectName, color ?? fallbackColor ?? atlasColor,
                hasAlpha, reference, readMix(effectName, properties, (int)first, last)));
        }
        return result;
    }

    private System.Collections.Generic.List<MapObjectModel> readModels()
    {
        // Requires 10 tables but uses 0 (models), 8 (LOD groups) and 9 (renderers).
        var modelTables = tables("BSMO", 10);
        Table models = modelTables[0], lodGroups = modelTables[8], renders = modelTables[9];
        var result = new System.Collections.Generic.List<MapObjectModel>(models.Count);
        for (int r = 0; r < models.Count; r++)
        {
            var lods = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<MapObjectRender>>();
            uint start = cell(models, r, 0), end = cell(models, r, 1);
            // Columns 0 and 1 give an inclusive range of LOD groups, and each group gives an
            // inclusive range of renderer rows.
            for (uint level = start; level <= end && level < lodGroups.Count; level++)
            {
                var group = new System.Collections.Generic.List<MapObjectRender>();
                uint first = cell(lodGroups, (int)level, 0), last = cell(lodGroups, (int)level, 1);
                for (uint renderIndex = first; renderIndex <= last && renderIndex < renders.Count; renderIndex++)
                {
                    MapObjectRender? render = parseRender(renders, (int)renderIndex);
                    if (render != null) group.Add(render);
                }
                // A group is added even when every renderer in it was dropped, keeping LOD
                // positions aligned with levels.
                lods.Add(group);
            }
            result.Add(new MapObjectModel(lods));
        }
        return withDestruction(result);
    }

    /// <summary>BSMO-Renderer-Eintrag: Spalte 4 nennt den Renderset-Pfad, Spalte 5 den Visual-Pfad.</summary>
    private MapObjectRender? parseRender(Table renders, int r)
    {
        // Returns null unless both paths resolve and each has a '/' after its first character.
        // "a/b/c.x" becomes folder "a/b_processed" and file "c.x".
        string? material = text(cell(renders, r, 4)), visual = text(cell(renders, r, 5));
        if (material == null || visual == null) return null;

        int materialSlash = material.LastIndexOf('/');
        int visualSlash = visual.LastIndexOf('/');
        if (materialSlash <= 0 || visualSlash <= 0) return null;

        return new MapObjectRender(material.Substring(0, materialSlash) + "_processed",
            material.Substring(materialSlash + 1), visual.Substring(visualSlash + 1),
            (int)cell(renders, r, 3), (int)cell(renders, r, 2));
    }

    /// <summary>
    /// The row's first 16 floats fill M11 to M44 in order.
    /// </summary>
    private Matrix4x4 matrix(Table table, int row)
    {
        float f(int i) => single(table, row, i);
        return new Matrix4x4(f(0), f(1), f(2), f(3), f(4), f(5), f(6), f(7),
            f(8), f(9), f(10), f(11), f(12), f(13), f(14), f(15));
    }

    private System.Collections.Generic.List<MapObjectInstance> readInstances()
    {
        var instanceTables = tables("BSMI", 4);
        Table transforms = instanceTables[0], flags = instanceTables[2], models = instanceTables[3];
        // Transform rows must be 16 floats, and the flag and model tables must have one row per
        // transform.
        if (transforms.Size != MatrixSize || flags.Count != transforms.Count || models.Count != transforms.Count)
        {
            throw new System.IO.InvalidDataException(Tr.L("space.bin: Aufbau von BSMI ist unbekannt"));
        }

        var result = new System.Collections.Generic.List<MapObjectInstance>(transforms.Count);
        for (int r = 0; r < transforms.Count; r++)
        {
            // Rows without a model are skipped, but r keeps the original row number for the
            // instances that remain.
            if (cell(models, r, 0) != None)
            {
                result.Add(new MapObjectInstance(matrix(transforms, r), (int)cell(models, r, 0), cell(flags, r, 0), r));
            }
        }
        return result;
    }

    private System.Collections.Generic.List<MapTreeInstance> readTrees()
    {
        // Trees are optional; a missing section gives an empty list.
        if (!sections.ContainsKey("SpTr"))
        {
            return new System.Collections.Generic.List<MapTreeInstance>();
        }

        Table trees = tables("SpTr", 1)[0];
        // Rows hold the matrix in the first 64 bytes, a string key in column 16 and a value in
        // column 19.
        if (trees.Size != TreeSize)
        {
            throw new System.IO.InvalidDataException(Tr.L("space.bin: Aufbau von SpTr ist unbekannt"));
        }

        MapFallParameters[]? falls = treeFalls(trees.Count);
        var result = new System.Collections.Generic.List<MapTreeInstance>(trees.Count);
        for (int r = 0; r < trees.Count; r++)
        {
            result.Add(new MapTreeInstance(matrix(trees, r), text(cell(trees, r, 16)) ?? "", cell(trees, r, 19), r)
            {
                // Trees get default fall parameters when treeFalls found no usable table.
                Fall = falls == null ? default : falls[r]
            });
        }
        return result;
    }

    /// <summary>
    /// Null or a non-matching identifier gives -1; a captured number n gives 72 + n, so "n_wall_3"
    /// gives 75; no capture, or digits too long to parse, gives 73.
    /// </summary>
    public static int ModuleKindOf(string? identifier)
    {
        if (identifier == null) return -1;
        var match = ModuleNumber.Match(identifier);
        if (!match.Success) return -1;
        return match.Groups[1].Success && int.TryParse(match.Groups[1].Value, out int nr) ? 72 + nr : 73;
    }

    /// <summary>
    /// Needs 16 BSMO tables and the expected row sizes and counts, or returns the models unchanged.
    /// Table 5 gives each model a kind and an index; kind 1 reads fall parameters from component
    /// row columns 10 and 8, and kind 2 takes a replacement model from target column 7 (-1 when out
    /// of range) and a module kind from the name in column 1 of table 15. Other kinds or
    /// out-of-range indices leave the model as it is.
    /// </summary>
    private System.Collections.Generic.List<MapObjectModel> withDestruction(
        System.Collections.Generic.List<MapObjectModel> models)
    {
        System.Collections.Generic.List<Table> modelTables;
        try
        {
            modelTables = tables("BSMO", DestructionTables);
        }
        catch (System.IO.InvalidDataException)
        {
            return models;
        }

        // This local `sections` hides the field of the same name inside this method.
        var (sections, components, targets, names) = (modelTables[5], modelTables[13], modelTables[14], modelTables[15]);

        if (sections.Size != 8 || sections.Count != models.Count
            || components.Size != 48 || targets.Size != 40
            || names.Size != 8 || names.Count != models.Count)
        {
            return models;
        }

        for (int r = 0; r < models.Count; r++)
        {
            uint kind = cell(sections, r, 0);
            int index = (int)cell(sections, r, 1);
            switch (kind)
            {
                case FallingModel when index >= 0 && index < components.Count:
                    // Records are immutable, so the list slot is replaced with a copy carrying the
                    // destruction data.
                    models[r] = models[r] with
                    {
                        Destruction = new MapModelDestruction(true, -1, -1,
                            new MapFallParameters(single(components, index, 10),
                                single(components, index, 8)))
                    };
                    break;
                case BreakingModel when index >= 0 && index < targets.Count:
                    {
                        uint replacement = cell(targets, index, 7);
                        models[r] = models[r] with
                        {
                            Destruction = new MapModelDestruction(false,
                                replacement < models.Count ? (int)replacement : -1,
                                ModuleKindOf(text(cell(names, r, 1))),
                                default)
                        };
                        break;
                    }
            }
        }
        return models;
    }

    /// <summary>
    /// Uses the second SpTr table only when it has 52-byte rows and one row per tree; otherwise
    /// null.
    /// </summary>
    private MapFallParameters[]? treeFalls(int trees)
    {
        System.Collections.Generic.List<Table> found;
        try
        {
            found = tables("SpTr", 2);
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }

        Table fallTable = found[1];
        if (fallTable.Size != 52 || fallTable.Count != trees)
        {
            return null;
        }

        var result = new MapFallParameters[trees];
        for (int r = 0; r < trees; r++)
        {
            result[r] = new MapFallParameters(single(fallTable, r, 11), single(fallTable, r, 9));
        }
        return result;
    }

    /// <summary>
    /// Any missing table or unexpected row size gives null instead of throwing.
    /// </summary>
    private MapDestructibleLayout? readDestructibles()
    {
        if (!sections.ContainsKey("WGDE"))
        {
            return null;
        }

        System.Collections.Generic.List<Table> found;
        try
        {
            found = tables("WGDE", 3);
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }

        Table entries = found[0], ranges = found[1], items = found[2];
        if (entries.Size != 12 || ranges.Size != 8 || items.Size != 4)
        {
            return null;
        }

        var byId = new System.Collections.Generic.Dictionary<int, (int, int)>(entries.Count);
        for (int r = 0; r < entries.Count; r++)
        {
            // Entries map an id to two integers; a repeated id keeps the last row.
            byId[(int)cell(entries, r, 0)] = ((int)cell(entries, r, 1), (int)cell(entries, r, 2));
        }

        var pairs = new (int, int)[ranges.Count];
        for (int r = 0; r < pairs.Length; r++)
        {
            pairs[r] = ((int)cell(ranges, r, 0), (int)cell(ranges, r, 1));
        }

        var values = new uint[items.Count];
        for (int r = 0; r < values.Length; r++)
        {
            values[r] = cell(items, r, 0);
        }

        return new MapDestructibleLayout(byId, pairs, values);
    }

    /// <summary>
    /// On first use, looks up table 4 of BSMA with 16-byte rows and caches it; a row outside it, or
    /// no such table, gives null.
    /// </summary>
    private Vector4? vector(uint row)
    {
        if (!vectorsRead)
        {
            vectorsRead = true;
            try
            {
                Table table = tables("BSMA", 5)[4];
                vectorTable = table.Size != 16 ? null : table;
            }
            catch (System.IO.InvalidDataException)
            {
                vectorTable = null;
            }
        }

        if (vectorTable is not Table vectors || row >= vectors.Count)
        {
            return null;
        }

        return new Vector4(single(vectors, (int)row, 0), single(vectors, (int)row, 1),
            single(vectors, (int)row, 2), single(vectors, (int)row, 3));
    }

    /// <summary>
    /// Collects text (kind 6) and vector (kind 5) properties over the same rows as readMaterials; a
    /// repeated property name keeps the last value, ignoring case.
    /// </summary>
    private MapMaterialMix readMix(string? effect, Table properties, int first, int last)
    {
        var strings = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var vectors = new System.Collections.Generic.Dictionary<string, System.Numerics.Vector4>(System.StringComparer.OrdinalIgnoreCase);
        for (int r = first; r <= last && r >= 0 && r < properties.Count; r++)
        {
            uint kind = cell(properties, r, 1), value = cell(properties, r, 2);
            string? property = text(cell(properties, r, 0));
            if (property == null) continue;

            if (kind == PropertyText) strings[property] = text(value)!;
            else if (kind == PropertyVector && vector(value) is System.Numerics.Vector4 components) vectors[property] = components;
        }
        return MapMaterialMix.From(effect, strings, vectors);
    }

    /// <summary>
    /// GOBJ is one table read directly. Each row is 88 bytes, with the matrix in the first 16
    /// floats, a name key in column 21 and a value in column 20; rows with no name or an empty name
    /// are skipped, and a bad header gives an empty list.
    /// </summary>
    private System.Collections.Generic.List<MapPrefabRoot> readPrefabs()
    {
        var result = new System.Collections.Generic.List<MapPrefabRoot>();
        if (!sections.TryGetValue("GOBJ", out (int Offset, int Size) section) || section.Size < 8)
        {
            return result;
        }

        var table = new Table((int)u32(section.Offset), (int)u32(section.Offset + 4), section.Offset + 8);
        if (table.Size != PrefabSize || table.Count < 0 || 8L + ((long)table.Size * table.Count) > section.Size)
        {
            return result;
        }

        for (int r = 0; r < table.Count; r++)
        {
            string? name = text(cell(table, r, 21));
            if (name != null && name.Length > 0)
            {
                result.Add(new MapPrefabRoot(name, matrix(table, r), cell(table, r, 20)));
            }
        }
        return result;
    }
}
