using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

// Geländeflicken liegen als "heightmap.bin" im Karten-.pkg: ein ZIP mit apply/heights und revert/heights.

/// <summary>
/// Ein Geländeflicken: Rechteck aus Width×Height Stützpunkten ab (MinX, MinZ),
/// mit Höhen für apply und revert.
/// </summary>
public sealed record MapTerrainPatch(string Zone,float MinX,float MinZ,int Width,int Height,float[] Apply,float[] Revert)
{
    /// <summary>
    /// Rounds the patch corner to the nearest grid sample. Example: MinX 105, OriginX 100, Spacing
    /// 2 gives 2.5, and MathF.Round's default to-even rule makes that 2.
    /// </summary>
    public (int OffsetX, int OffsetZ) Origin(MapTerrain terrain)
        =>((int)MathF.Round((MinX-terrain.OriginX)/terrain.Spacing),(int)MathF.Round((MinZ-terrain.OriginZ)/terrain.Spacing));

    public Vector2 Center(MapTerrain terrain)
    {
        var (ox,oz)=Origin(terrain);
        return new(
            terrain.OriginX+(ox+(Width-1)/2f)*terrain.Spacing,
            terrain.OriginZ+(oz+(Height-1)/2f)*terrain.Spacing);
    }

    /// <summary>
    /// The whole patch must lie inside the grid, because With writes through these offsets without
    /// further bounds checks.
    /// </summary>
    public bool Fits(MapTerrain terrain)
    {
        var (offsetX,offsetZ)=Origin(terrain);
        return offsetX>=0&&offsetZ>=0&&
            offsetX+Width<=terrain.SamplesX&&
            offsetZ+Height<=terrain.SamplesZ;
    }

    /// <summary>
    /// Bilinear interpolierte Höhen (apply, revert) an der Stelle (x, z).
    /// Außerhalb des Flickens ist das Ergebnis null.
    /// </summary>
    public (float Apply,float Revert)?At(MapTerrain terrain,float x,float z)
    {
        var (ox,oz)=Origin(terrain);
        var fx=(x-terrain.OriginX)/terrain.Spacing-ox;
        var fz=(z-terrain.OriginZ)/terrain.Spacing-oz;
        var ix=(int)MathF.Floor(fx);
        var iz=(int)MathF.Floor(fz);
        // Interpolation needs the next sample in x and z, so points in the patch's last row or
        // column also give null.
        if(ix<0||iz<0||ix+1>=Width||iz+1>=Height)
            return null;
        var tx=fx-ix;
        var tz=fz-iz;
        float Lerp(float[] h)
        {
            // Heights are row-major with Width entries per row.
            var lowerRow=h[iz*Width+ix]+(h[iz*Width+ix+1]-h[iz*Width+ix])*tx;
            var upperRow=h[(iz+1)*Width+ix]+(h[(iz+1)*Width+ix+1]-h[(iz+1)*Width+ix])*tx;
            return lowerRow+(upperRow-lowerRow)*tz;
        }
        return(Lerp(Apply),Lerp(Revert));
    }
}

/// <summary>
/// Ein Flicken mit der Bedingung, unter der er gilt.
/// </summary>
/// <param name="Part">
/// Name des Prefabs, an das der Flicken gebunden ist.
/// </param>
/// <param name="Position">
/// Lage des Prefabs; fehlt sie, zählt das Prefab, das der Mitte des Flickens am nächsten liegt.
/// </param>
/// <param name="FromStart">
/// Bei WithPart gilt der Flicken von Anfang an.
/// </param>
public sealed record MapTerrainZone(MapTerrainPatch Patch,MapTerrainSwitch Switch,string? Part=null,Vector3?Position=null,bool FromStart=false);

/// <summary>
/// Wann ein Flicken gilt: immer, solange das Prefab besteht, oder ab dem Erscheinen eines Folge-Prefabs.
/// </summary>
public enum MapTerrainSwitch{
    Always,WithPart,WithoutPart
}

/// <summary>heightmap.bin: ZIP mit den Höhen für apply und revert.</summary>
public static class MapTerrainPatchReader{
    /// <summary>
    /// The RGBA-PNG starts right after this many header bytes.
    /// </summary>
    const int HeaderSize=52;

    public static MapTerrainPatch Read(string zone,byte[] heightmapBin)
    {
        using var archive=new ZipArchive(new MemoryStream(heightmapBin),ZipArchiveMode.Read);
        var(apply,applyMeta)=heights(archive,"apply/heights");
        var(revert,revertMeta)=heights(archive,"revert/heights");
        // Tuple equality compares size and corner, so apply and revert must describe the same
        // grid.
        if(applyMeta!=revertMeta)
            throw new InvalidDataException(Tr.L("Geländeflicken: unbekanntes Format"));
        // Zone names are upper-cased so that later ordinal sorting and set keys treat case
        // variants as one zone.
        return new(zone.ToUpperInvariant(),applyMeta.MinX,applyMeta.MinZ,
            applyMeta.Width,applyMeta.Height,apply,revert);
    }

    static(float[] Heights,(int Width,int Height,float MinX,float MinZ)Meta)heights(ZipArchive archive,string name)
    {
        var entry=archive.GetEntry(name)
            ??throw new InvalidDataException(Tr.L("Geländeflicken: unbekanntes Format"));
        using var stream=entry.Open();
        using var buffer=new MemoryStream();
        stream.CopyTo(buffer);
        var bytes=buffer.ToArray();

        // Kopf: Kennung, Breite (0x04), Höhe (0x08), MinX (0x10), MinZ (0x14); danach ein RGBA-PNG.
        if(bytes.Length<=HeaderSize||
            bytes[0]!='h'||bytes[1]!='t'||bytes[2]!='p')
            throw new InvalidDataException(Tr.L("Geländeflicken: unbekanntes Format"));
        var width=BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        var height=BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        var minX=BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(16));
        var minZ=BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(20));

        var(imageWidth,imageHeight,pixels)=RgbaPng.Decode(bytes.AsSpan(HeaderSize));
        // Matching dimensions guarantee that the pixel buffer holds 4 bytes for every height read
        // below.
        if(imageWidth!=width||imageHeight!=height||
            !float.IsFinite(minX)||!float.IsFinite(minZ))
            throw new InvalidDataException(Tr.L("Geländeflicken: unbekanntes Format"));

        // Jeder Pixel hält die Höhe als Int32 in Tausendsteln.
        var values=new float[width*height];
        // Example: a pixel read as 12345 gives a height of 12.345.
        for(var index=0;index<values.Length;index++)
            values[index]=BinaryPrimitives.ReadInt32LittleEndian(
                pixels.AsSpan(4*index))/1000f;
        return(values,(width,height,minX,minZ));
    }
}
