/*
 * Declares private records in the OpenGL replay view that group mesh buffer handles and draw
 * ranges, plus one tank's transforms and color.
 */
using System.Collections.Generic;
using System.Numerics;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    private sealed record TreeMesh(uint Vao, uint Vbo, uint InstanceVbo, uint Vertices, uint Instances);
    /// <summary>
    /// Each draw entry pairs a vertex range, First and Count, with a texture.
    /// </summary>
    private sealed record TankMesh(uint Vao, uint Vbo, List<(int First, int Count, int Texture)> Draws, List<uint> Textures);

    private readonly record struct AimedTarget(TankMesh Mesh, Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun, Vector3 Color);
}
