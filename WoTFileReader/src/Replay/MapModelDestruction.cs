using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>How a fallen module tilts and how far it sinks into the ground.</summary>
/// <param name="SpringAngle">angle by which the module tilts as it falls</param>
/// <param name="BuryDepth">how far the fallen module sinks into the world</param>
public readonly record struct MapFallParameters(float SpringAngle, float BuryDepth);

/// <summary>
/// The destroyed-state model of a breakable module of a map model, and whether the module falls
/// when it is destroyed.
/// </summary>
/// <param name="Falls">the module falls when destroyed</param>
/// <param name="DestroyedModel">index of the destroyed model</param>
/// <param name="ModuleKind">ModuleKind of the module being made breakable</param>
/// <param name="Fall">how the module falls</param>
public sealed record MapModelDestruction(bool Falls, int DestroyedModel, int ModuleKind, MapFallParameters Fall);
