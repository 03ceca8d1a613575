using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>
/// Reads the rows of the battle-results dialog out of a replay.
///
/// The rows are packed, up to thirty to a packet, into a property packet,
/// each row a fixed fifteen bytes: kind, entity, amount and count.
/// </summary>
public static class BattleEventReader
{
    private const uint PropertyPacket = 55;
    private const int EventLength = 15;
    private const int MaxArt = 3;
    private const int MaxEvents = 30;
    private const int MaxKind = 24;
    private const int MaxCount = 100;
    /// <summary>
    /// The ceiling on an amount worth believing; bigger than that and the
    /// block is not a set of rows.
    /// </summary>
    private const int MaxAmount = 5000;

    /// <summary>
    /// The battler's rows, from the block that turned up most often.
    ///
    /// Found by scanning every packet for a header whose count runs within
    /// the packet and whose rows all read as valid: known kind, a vehicle
    /// that is not the own entity, a sane count and, where the kind carries
    /// damage, a sane amount.
    /// </summary>
    public static IReadOnlyList<BattleEvent> Read(
        IEnumerable<ReplayPacket> packets,
        int ownEntity,
        IReadOnlySet<int> vehicles)
    {
        var found = new Dictionary<(byte, byte), List<BattleEvent>>();
        var votes = new Dictionary<(byte, byte), int>();
        foreach (var packet in packets)
        {
            if (packet.Type != PropertyPacket)
            {
                continue;
            }
            var payload = packet.Payload.Span;
            // Every byte offset from four on is tried as a four-byte header, so blocks can match
            // at overlapping offsets. The bound leaves room for a header and at least one row.
            for (var at = 4; at + 4 + EventLength <= payload.Length; at++)
            {
                var rowCount = payload[at + 3];
                var art = payload[at + 2];
                // Byte three is the row count, kept within one to thirty, and byte two the art,
                // within one to three. A count whose rows would run past the payload is not a
                // block.
                if (art == 0 || art > MaxArt
                    || rowCount == 0 || rowCount > MaxEvents
                    || at + 4 + (rowCount * EventLength) > payload.Length)
                {
                    continue;
                }
                var rows = payload.Slice(at + 4, rowCount * EventLength);
                if (!valid(rows, ownEntity, vehicles))
                {
                    continue;
                }
                // The first two header bytes key the block. Every matching block appends its rows
                // under its key, so a key seen in several places gains its rows each time.
                var key = (payload[at], payload[at + 1]);
                if (!found.TryGetValue(key, out var read))
                {
                    found[key] = read = [];
                }
                votes[key] = votes.GetValueOrDefault(key) + 1;
                for (var i = 0; i < rowCount; i++)
                {
                    var row = rows.Slice(i * EventLength, EventLength);
                    read.Add(new BattleEvent(
                        packet.Time,
                        (BattleEventKind)row[0],
                        BinaryPrimitives.ReadInt32LittleEndian(row[1..]),
                        amountOf(row)));
                }
            }
        }
        // With no block found the result is empty. Otherwise the key counted most often wins.
        return votes.Count == 0
            ? []
            : found[votes.MaxBy(pair => pair.Value).Key];
    }

    /// <summary>
    /// The sixteen bits of the amount the dialog printed, twenty-five bits
    /// into the word after kind and entity.
    /// </summary>
    private static int amountOf(ReadOnlySpan<byte> row) =>
        (int)((BinaryPrimitives.ReadUInt64LittleEndian(row[5..]) >> 25) & 0xFFFF);

    private static bool valid(ReadOnlySpan<byte> events, int ownEntity, IReadOnlySet<int> vehicles)
    {
        for (var at = 0; at < events.Length; at += EventLength)
        {
            var row = events.Slice(at, EventLength);
            var entity = BinaryPrimitives.ReadInt32LittleEndian(row[1..]);
            // The count sits in the last two bytes, after the eight-byte word the amount is read
            // from.
            var count = BinaryPrimitives.ReadUInt16LittleEndian(row[13..]);
            // One bad row rejects the whole block. The entity must be a listed vehicle other than
            // the own one, and the count must be between 1 and 99.
            if (row[0] > MaxKind || entity == ownEntity || !vehicles.Contains(entity)
                || count == 0 || count >= MaxCount)
            {
                return false;
            }
            if (carriesDamage((BattleEventKind)row[0]))
            {
                var amount = amountOf(row);
                // Only kinds that carry damage have their amount checked; 1 to 4999 passes.
                if (amount == 0 || amount >= MaxAmount)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Kinds whose amount is a damage figure: assists, damage dealt and
    /// damage tanked.
    /// </summary>
    private static bool carriesDamage(BattleEventKind kind) => kind is
        BattleEventKind.Tanking
        or BattleEventKind.Damage
        or BattleEventKind.StunAssist
        or BattleEventKind.RadioAssist
        or BattleEventKind.TrackAssist;

    /// <summary>
    /// The totals the dialog had up to a moment: the assist kinds summed,
    /// the tanking apart.
    /// </summary>
    public static AssistTotals TotalsAt(IReadOnlyList<BattleEvent> events, float time)
    {
        var assist = 0;
        var tanked = 0;
        foreach (var row in events)
        {
            // This stops at the first row past the moment, so the rows must be in ascending time.
            if (row.Time > time)
            {
                break;
            }
            switch (row.Kind)
            {
                case BattleEventKind.RadioAssist:
                case BattleEventKind.TrackAssist:
                case BattleEventKind.StunAssist:
                // Smoke and inspire amounts are summed here even though valid never checks their
                // range.
                case BattleEventKind.SmokeAssist:
                case BattleEventKind.InspireAssist:
                    assist += row.Amount;
                    break;
                case BattleEventKind.Tanking:
                    tanked += row.Amount;
                    break;
            }
        }
        return new AssistTotals(assist, tanked);
    }
}
