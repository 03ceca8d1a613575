using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WoTFileReader.Replay;

/// <summary>
/// One scenario part: its name, position, active flag and batch indexes, with loose and root flags.
/// </summary>
public sealed record MapScenarioPart(string Name, Vector3 Position, bool Active, IReadOnlyList<int> Batches,
    bool Loose = false, bool Root = false);
