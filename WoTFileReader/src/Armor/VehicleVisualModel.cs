/*
 * Immutable records for one rendered vehicle variant, plus the lods and styles available for it.
 */
namespace WoTFileReader.Armor;

/// <summary>
/// TriangleCount counts three Triangles entries per triangle.
/// </summary>
public sealed record VehicleVisualModel(string Tag,IReadOnlyList<VisualMesh> Meshes,IReadOnlyList<TextureImage> Textures,int Lod,string Style,bool HdTextures=false)
{public int TriangleCount=>Meshes.Sum(m=>m.Triangles.Length/3);}
public sealed record VisualOptions(IReadOnlyList<int> Lods,IReadOnlyList<string> Styles,bool HasHdTextures=false);
