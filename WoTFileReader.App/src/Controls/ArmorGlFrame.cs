using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.App.Controls;

/// <summary>Ein Bild der Panzeransicht: Größe und Modus, die Dreiecke der Platten und des sichtbaren Modells
/// (je drei Ecken, eine Normale und ein Bauteil pro Dreieck), die Schussregeln und Kamera und Pose.
/// Die Versionen ändern sich nur mit neuen Dreiecken, damit die Fläche sie nur dann neu hochlädt.</summary>
internal sealed record ArmorGlFrame(
    int Width, int Height, ArmorGlMode Mode,
    VehicleArmorModel Model, int[] ArmorPlates, Vector3[] ArmorVertices, Vector3[] ArmorNormals, ArmorPart[] ArmorParts, int ArmorVersion,
    VehicleVisualModel? Visual, int[] VisualTextures, Vector3[] VisualVertices, Vector3[] VisualNormals, Vector2[] VisualUvs,
    ArmorPart[] VisualParts, int VisualVersion,
    int HoveredPlate, ShellKind Shell, float Caliber, float Penetration,
    Matrix4x4 ViewRotation, Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun, Vector3 Center, float Distance, float Radius, float Focal);
