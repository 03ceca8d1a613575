using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>Maps the property-event entity keys back to tanks. <para/>
/// Create packets give the keys that stand directly before a known vehicle id; any other key maps to the
/// nearest such key at or below it, within a fixed distance. Property packets refine this: keys that
/// share a packet vote for each other's entity, and a clear winner overrides the computed one.</summary>
public sealed class EntityKeyMap {
    // key (2), 0x00, 0x01, 0x01, vehicle id (4).
    private const uint CreatePacket = 0x32;
    // After four leading bytes: key (2), 0x00, length (1), field data.
    private const uint PropertyPacket = 0x37;
    // How far above a created key another key may lie and still map to it.
    private const int MaxDistance = 400;
    /// <summary>
    /// The fewest votes a winner needs to become a key's neighbour.
    /// </summary>
    private const int MinVotes = 3;
    // Longest record length accepted.
    private const int MaxRecord = 64;
    // Share of all votes the winner must hold.
    private const double Agreement = 4.0 / 5.0;

    /// <summary>
    /// Sorted by key for the binary search in byBase. An entity of 0 marks a key created without a
    /// known vehicle.
    /// </summary>
    private readonly List<(int Key, int Entity)> bases;
    private readonly Dictionary<int, int> neighbours = [];

    private EntityKeyMap(List<(int Key, int Entity)> bases) => this.bases = bases;

    /// <summary>Keys this replay names a tank on, directly.</summary>
    public int Count => bases.Count(b => b.Entity != 0);

    public static EntityKeyMap Read(IEnumerable<ReplayPacket> packets, IReadOnlySet<int> vehicles) {
        // Every key, with the vehicle seen behind its create tag if it had one; a key seen with none
        // can still gain one later.
        var detected = new Dictionary<int, int>();
        foreach (var p in packets) {
            if (p.Type != CreatePacket) continue;
            var data = p.Payload.Span;
            for (int i = 0; i + 9 <= data.Length; i++) {
                // A create record is nine bytes: the key, the tag 0x00 0x01 0x01, then a
                // little-endian vehicle id.
                if (data[i + 2] != 0 || data[i + 3] != 0x01 || data[i + 4] != 0x01) continue;
                int vehicle = BinaryPrimitives.ReadInt32LittleEndian(data[(i + 5)..]);
                if (vehicle <= 0) continue;
                // The key is read big-endian, so bytes 0x12 0x34 give 0x1234.
                int key = data[i] << 8 | data[i + 1];
                // A known vehicle always overwrites, and the last one wins. An unknown vehicle
                // only adds the key with 0 and never replaces an entry.
                if (vehicles.Contains(vehicle) || !detected.ContainsKey(key))
                    detected[key] = vehicles.Contains(vehicle) ? vehicle : 0;
            }
        }
        var map = new EntityKeyMap([.. detected.Select(f => (f.Key, f.Value)).OrderBy(b => b.Key)]);
        // This must follow construction, because votes are counted through byBase on the sorted
        // bases.
        map.learnNeighbours(packets);
        return map;
    }

    /// <summary>Counts, for each key, the entities of the other keys that share a property packet with
    /// it. A winner with enough votes and a clear majority becomes the key's neighbour; a key whose
    /// winner differs from its computed entity is marked disputed.</summary>
    private void learnNeighbours(IEnumerable<ReplayPacket> packets) {
        var votes = new Dictionary<int, Dictionary<int, int>>();
        var keys = new List<int>();
        foreach (var p in packets) {
            if (p.Type != PropertyPacket) continue;
            var data = p.Payload;
            var span = data.Span;
            keys.Clear();
            for (int i = 4; i + 4 <= span.Length; i++) {
                int length = span[i + 3];
                if (span[i + 2] != 0 || length == 0 || length > MaxRecord || i + 4 + length > span.Length) continue;
                keys.Add(span[i] << 8 | span[i + 1]);
                // Jumps past the record. With the loop's increment, a record of length 15 at
                // offset 4 puts the next header at 23.
                i += 3 + length;
            }
            // A lone key has no other key to vote for it.
            if (keys.Count < 2) continue;
            foreach (int key in keys)
                foreach (int other in keys)
                    if (other != key && byBase(other) is { } named) {
                        if (!votes.TryGetValue(key, out var count)) votes[key] = count = [];
                        count[named] = count.GetValueOrDefault(named) + 1;
                    }
        }

        foreach (var (key, count) in votes) {
            var winner = count.MaxBy(c => c.Value);
            // Both bars must hold: 4 of 5 votes (0.8) passes, but 3 of 4 (0.75) does not.
            if (winner.Value >= MinVotes && winner.Value >= Agreement * count.Values.Sum()) neighbours[key] = winner.Key;
            // A key is disputed even when its winner missed the bars, and also when it has no
            // computed entity.
            if (winner.Key != byBase(key)) disputed.Add(key);
        }
    }

    /// <summary>Keys whose most-voted entity differs from their computed one.</summary>
    private readonly HashSet<int> disputed = [];

    /// <summary>The entity a key maps to: its voted neighbour where one was settled, else the computed
    /// one; <c>null</c> when neither is known.</summary>
    public int? EntityOf(int key) => neighbours.TryGetValue(key, out int entity) ? entity : byBase(key);
    /// <summary>
    /// Voted neighbours are ignored here. The computed entity is returned only when no vote
    /// contradicts it.
    /// </summary>
    public int? CertainEntityOf(int key) => disputed.Contains(key) ? null : byBase(key);
    /// <summary>
    /// Only the first four hex digits, the two key bytes, are read. Shorter or non-hex strings give
    /// null.
    /// </summary>
    public int? CertainEntityOf(string key) =>
        key.Length >= 4 && int.TryParse(key.AsSpan(0, 4), System.Globalization.NumberStyles.HexNumber, null, out int k)
            ? CertainEntityOf(k) : null;
    /// <summary>
    /// Uses the greatest base key at or below the key. With bases 100 and 600, key 450 maps to base
    /// 100 (distance 350), while key 550 gets null (distance 450). A base with entity 0 gives null
    /// and never falls back to a lower base.
    /// </summary>
    private int? byBase(int key) {
        int lo = 0, hi = bases.Count - 1, at = -1;
        while (lo <= hi) {
            int mid = (lo + hi) / 2;
            if (bases[mid].Key <= key) { at = mid; lo = mid + 1; } else hi = mid - 1;
        }
        return at < 0 || bases[at].Entity == 0 || key - bases[at].Key > MaxDistance ? null : bases[at].Entity;
    }
    public int? EntityOf(string key) =>
        key.Length >= 4 && int.TryParse(key.AsSpan(0, 4), System.Globalization.NumberStyles.HexNumber, null, out int k) ? EntityOf(k) : null;
}
