/*
 * Scans a replay's packets for the recorded player's own ammunition, device slots and shell
 * settings, and returns them as one OwnVehicleLog. Read routes each packet by type. Old-style
 * method packets go to readOldMethod, and version packets set the major game version. Property
 * packets are swept by readProperties, which tries each candidate entry as ammo, then as a
 * setting, then as a device. The slot with the most listed ammo entries is then chosen. Devices
 * and settings are kept only from that slot's component, each narrowed to its own most frequent
 * slot.
 */
using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>
/// What a replay recorded about the player's own vehicle: its ammo changes, its device slots and its shell settings.
/// </summary>
public sealed record OwnVehicleLog(
    IReadOnlyList<OwnAmmoChange> Ammo,
    IReadOnlyList<OwnDeviceChange> Devices,
    IReadOnlyList<OwnShellSetting> Settings,
    bool HasList,
    bool HasDevices);

/// <summary>
/// Reads the player's own ammo, device slots and shell settings from a replay's packets.
/// Packet type 8 carries the old ammo method, type 24 the game version and type 55 the property updates.
/// Property updates are scanned for entries whose flag byte is 1 (a listed loadout) or 2; the slot whose
/// listed ammo appears most often is taken as the player's loadout.
/// </summary>
public static class OwnVehicleReader
{
    private const uint PropertyPacket = 55;
    private const uint VersionPacket = 24;
    private const int FirstVersionWithDevices = 2;
    /// <summary>
    /// These counts are byte lengths of entry bodies after the path marker. Ammo uses 17 for the
    /// packed layout and 15 for the older one, and a setting has a 9-byte tail of entity, flag and
    /// shell.
    /// </summary>
    private const int AmmoFields = 17;
    private const int OldAmmoFields = 15;
    private const int DamageFields = 9;
    private const int SettingFields = 9;
    private const int MaxPath = 3;
    private const int MaxDeviceCode = 24;
    private const int FirstExtra = 20;
    private const byte NoDamageExtra = 255;
    private const int ShellKind = 10;
    private const int ConsumableKind = 11;
    private const int ConsumableNation = 240;
    private const int MaxQuantity = 1000;
    private const int OldMethodLength = 16;
    private const int MaxStage = 12;

    public static OwnVehicleLog Read(IEnumerable<ReplayPacket> packets, int ownEntity)
    {
        var ammo = new List<OwnAmmoChange>();
        var listedAmmo = new List<(Slot Slot, OwnAmmoChange Change)>();
        var devices = new List<(Slot Slot, OwnDeviceChange Change)>();
        var settingsAt = new List<(Slot Slot, OwnShellSetting Settings)>();
        var gameVersion = 0;
        foreach (var packet in packets)
        {
            var data = packet.Payload.Span;
            // Packets of any other type are ignored, and a later version packet overwrites the
            // version from an earlier one.
            if (packet.Type == ReplayEventReader.MethodPacket) readOldMethod(packet.Time, data, ownEntity, ammo);
            else if (packet.Type == VersionPacket) gameVersion = majorVersion(data);
            else if (packet.Type == PropertyPacket) readProperties(packet.Time, data, ownEntity, listedAmmo, devices, settingsAt);
        }

        // Only listed entries vote. GroupBy keeps first-seen order and OrderByDescending is
        // stable, so on a tie the slot seen first wins.
        var winner = listedAmmo.Where(a => a.Change.Listed).GroupBy(a => a.Slot).OrderByDescending(g => g.Count()).FirstOrDefault();
        // With no listed ammo, the old-method ammo is returned and both flags are false; once a
        // winner exists, that old-method list is dropped.
        if (winner == null) return new OwnVehicleLog(ammo, Array.Empty<OwnDeviceChange>(), Array.Empty<OwnShellSetting>(), false, false);
        var devicesPresent = gameVersion >= FirstVersionWithDevices;
        var slot = winner.Key;
        // The final ammo list also takes unlisted entries of the winning slot, as long as their
        // item was listed there at least once.
        var items = winner.Select(a => a.Change.Item).ToHashSet();
        return new OwnVehicleLog(
            [
                .. listedAmmo.Where(a => a.Slot == slot && items.Contains(a.Change.Item)).Select(a => a.Change),
            ],
            devicesPresent
                ? mostFrequent([.. devices.Where(d => d.Slot.Component == slot.Component && d.Slot != slot)])
                : [],
            mostFrequent([.. settingsAt.Where(s => s.Slot.Component == slot.Component && items.Contains(s.Settings.Shell))]),
            HasList: true, HasDevices: devicesPresent);
    }

    /// <summary>
    /// Returns the changes of the slot with the most candidates, the first-seen slot on a tie, or
    /// an empty list when there are none.
    /// </summary>
    private static List<T> mostFrequent<T>(List<(Slot Slot, T Change)> candidates) =>
        [.. candidates.GroupBy(c => c.Slot).OrderByDescending(g => g.Count()).FirstOrDefault()?.Select(c => c.Change) ?? []];

    internal static int majorVersion(ReadOnlySpan<byte> data)
    {
        var version = 0;
        // Digits are read from offset 4 up to the first non-digit, so bytes "1.22" there give 1;
        // no digit gives 0, which marks devices as absent.
        for (var i = 4; i < data.Length && data[i] is >= (byte)'0' and <= (byte)'9'; i++)
            version = version * 10 + data[i] - '0';
        return version;
    }

    private static void readOldMethod(float time, ReadOnlySpan<byte> data, int ownEntity, List<OwnAmmoChange> ammo)
    {
        // Only a 28-byte packet passes, with 16 in its length field at offset 8 and the own entity
        // id at offset 12.
        if (data.Length != 28 || BinaryPrimitives.ReadInt32LittleEndian(data[8..]) != OldMethodLength
            || BinaryPrimitives.ReadInt32LittleEndian(data[12..]) != ownEntity) return;
        var item = BinaryPrimitives.ReadInt32LittleEndian(data[16..]);
        var quantity = BinaryPrimitives.ReadUInt16LittleEndian(data[20..]);
        // Old-method changes carry no stage or total and are never marked as listed.
        if (kindOf(item) == ShellKind && quantity < MaxQuantity) ammo.Add(new OwnAmmoChange(time, item, quantity, 0, 0f, false));
    }

    private static void readProperties(float time, ReadOnlySpan<byte> data, int ownEntity,
        List<(Slot, OwnAmmoChange)> ammo, List<(Slot, OwnDeviceChange)> devices, List<(Slot, OwnShellSetting)> settings)
    {
        // Each entry header is component, property, flag and length. The offset advances one byte
        // at a time rather than past a matched entry, so entries can also be found inside other
        // entries' bodies.
        for (var offset = 4; offset + 4 <= data.Length; offset++)
        {
            byte flag = data[offset + 2];
            if (flag != 1 && flag != 2) continue;
            var length = data[offset + 3];
            if (length == 0 || offset + 4 + length > data.Length) continue;
            var slot = new Slot(data[offset], data[offset + 1]);
            var fields = data.Slice(offset + 4, length);
            var isFlagged = data[offset + 2] == 1;
            // The order matters: a body that parses as ammo is never tried as a setting or a
            // device.
            if (readAmmo(time, fields, isFlagged) is { } change) ammo.Add((slot, change));
            else if (readSetting(time, fields, ownEntity) is { } setting) settings.Add((slot, setting));
            else if (readDevice(time, fields) is { } device) devices.Add((slot, device));
        }
    }

    internal static OwnAmmoChange? readAmmo(float time, ReadOnlySpan<byte> body, bool listed)
    {
        // Path lengths 1 to 3 are tried; marker byte 1 must follow the path, and the rest must be
        // exactly 15 or 17 bytes. For example, an 18-byte body with body[2] == 1 matches at path
        // length 2 with the older 15-byte layout.
        for (var pathLength = 1; pathLength <= MaxPath && pathLength + 1 + OldAmmoFields <= body.Length; pathLength++)
        {
            if (body[pathLength] != 1) continue;
            var fields = body[(pathLength + 1)..];
            if (fields.Length is not (OldAmmoFields or AmmoFields)) continue;
            var item = BinaryPrimitives.ReadInt32LittleEndian(fields);
            var kind = kindOf(item);
            // A consumable also needs all four bits of 0xF0 set in its item.
            if (kind is not (ShellKind or ConsumableKind)
                || (kind == ConsumableKind && (item & ConsumableNation) != ConsumableNation)) continue;
            var isPacked = fields.Length == AmmoFields;
            var quantity = BinaryPrimitives.ReadInt16LittleEndian(fields[4..]);
            // The 17-byte layout holds a 2-byte stage with the total at offset 14. The
            // 15-byte layout holds one byte with the total at 12.
            var stage = isPacked ? BinaryPrimitives.ReadUInt16LittleEndian(fields[6..]) : fields[6];
            var total = BinaryPrimitives.ReadInt16LittleEndian(fields[(isPacked ? 14 : 12)..]);
            if (stage > MaxStage || quantity > MaxQuantity) continue;
            // Negative quantities pass only for consumables.
            if (kind != ConsumableKind && quantity < 0) continue;
            return new OwnAmmoChange(time, item, quantity, stage, total, listed);
        }
        return null;
    }

    internal static OwnDeviceChange? readDevice(float time, ReadOnlySpan<byte> body)
    {
        // Device bodies are 11 to 13 bytes: path, marker 1, an extra byte of at least 20, a device
        // code of at most 24, and a final 255. An 11-byte body has path length 1, with the marker
        // at 1, the extra at 2, the code at 3 and 255 at 10.
        var pathLength = body.Length - DamageFields - 1;
        if (pathLength < 1 || pathLength > MaxPath || body[pathLength] != 1 || body[pathLength + 1] < FirstExtra
            || body[pathLength + 2] > MaxDeviceCode || body[^1] != NoDamageExtra) return null;
        return new OwnDeviceChange(time, body[pathLength + 1], body[pathLength + 2]);
    }

    private static OwnShellSetting? readSetting(float time, ReadOnlySpan<byte> body, int ownEntity)
    {
        // Accepts bodies of 10 to 13 bytes; the last 9 hold the entity id, a 0 or 1 flag and the
        // shell item.
        if (body.Length is <= SettingFields or > 13) return null;
        var tail = body[^SettingFields..];
        var shell = BinaryPrimitives.ReadInt32LittleEndian(tail[5..]);
        return BinaryPrimitives.ReadInt32LittleEndian(tail) != ownEntity || tail[4] > 1 || kindOf(shell) != ShellKind
            ? null : new OwnShellSetting(time, tail[4] == 1, shell);
    }

    /// <summary>
    /// Items in 1..0xFFFFFF take their low four bits as the kind, so 0x1A gives 10, a shell.
    /// Anything else gets kind 0, which every caller rejects.
    /// </summary>
    private static int kindOf(int item) => item is > 0 and < 0x1000000 ? item & 15 : 0;
    /// <summary>
    /// Identifies a property entry by its component and property bytes, and equality compares both.
    /// </summary>
    private readonly record struct Slot(byte Component, byte Property);
}

/// <summary>One shell item and how many of it there are.</summary>
public readonly record struct ShellState(int Item, int Quantity);

/// <summary>One consumable item, its condition and what remains of it.</summary>
public readonly record struct ConsumableState(int Item, ConsumableCondition Condition, float Remaining);
