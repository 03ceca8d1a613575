using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>
/// One swap of a destructible object's model at a point in the battle.
/// </summary>
/// <param name="Time">seconds into the battle</param>
/// <param name="Batch">batch of the model shown from this moment on, or -1</param>
/// <param name="Slot">slot of the model within the batch</param>
/// <param name="DestroyedBatch">batch of the model shown in its place, or -1 when nothing is swapped in</param>
/// <param name="Falls">the module falls rather than breaks</param>
/// <param name="Yaw">yaw of the fall</param>
/// <param name="Pitch">pitch of the fall</param>
/// <param name="BuryDepth">how far the fallen module sinks into the world</param>
/// <param name="Instant">the change is applied at once</param>
/// <param name="Appears">the model appears rather than disappears</param>
public readonly record struct DestructionChange(float Time, int Batch, int Slot, int DestroyedBatch,
    bool Falls, float Yaw, float Pitch, float BuryDepth, bool Instant, bool Appears = false);
