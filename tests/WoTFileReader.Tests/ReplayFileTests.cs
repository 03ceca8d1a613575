using System.Text.Json;
using GameStandIn;
using WoTFileReader.Chunks;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class ReplayFileTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("replayfile").FullName;
	static readonly int[] Vehicles = [1001, 1002, 1003, 1004];

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void StandInReplayReadsBackWithItsBlocksAndPackets()
	{
		var path = ReplayWriter.WriteBattles(folder, 2)[0];

		using var chunks = new ReadChunks().ReadChunkContent(path);
		Assert.Equal(ReadStatus.Ok, chunks.Status);
		var overview = JsonSerializer.Deserialize<ReplayOverview>(chunks.FirstChunk)!;
		Assert.Equal(("Stand_In", "99_standin", 4), (overview.PlayerName, overview.MapName, overview.Vehicles!.Count));
		// The second block is a JSON array, and its first element names team 1 as the winner.
		Assert.Equal(1, JsonDocument.Parse(chunks.SecondChunk.ToArray()).RootElement[0].GetProperty("common").GetProperty("winnerTeam").GetInt32());

		using var stream = ReplayStream.Read(path);
		// The stream's blocks hold the same bytes that ReadChunks returned.
		Assert.True(stream.Blocks[0].Span.SequenceEqual(chunks.FirstChunk) && stream.Blocks[1].Span.SequenceEqual(chunks.SecondChunk));
		var written = ReplayWriter.Packets(ReplayWriter.Plan(0));
		// Payloads become hex strings so that the tuples compare by content.
		var read = stream.Packets().Select(p => (p.Type, p.Time, Convert.ToHexString(p.Payload.Span))).ToList();
		Assert.Equal(written.Select(p => (p.Type, p.Time, Convert.ToHexString(p.Payload))), read);
		// A second enumeration of Packets gives the same count.
		Assert.Equal(read.Count, stream.Packets().Count());
	}

	[Fact]
	public void UnfinishedBattleHasNoSecondBlockButItsPackets()
	{
		var path = ReplayWriter.WriteBattle(Path.Combine(folder, "unfinished.wotreplay"), 0, finished: false);

		Assert.Equal(ReadStatus.Incomplete, new ReadChunks().ReadChunkContent(path).Status);
		using var stream = ReplayStream.Read(path);
		Assert.Single(stream.Blocks);
		Assert.Equal(ReplayWriter.Packets(ReplayWriter.Plan(0)).Count, stream.Packets().Count());
	}

	[Fact]
	public void CutOffAndWrongMagicFilesAreErrors()
	{
		var bytes = File.ReadAllBytes(ReplayWriter.WriteBattles(folder, 1)[0]);
		// The first block's length is the int32 at byte 8. The second block's length follows that
		// block at 12 + first, so the second block ends at 16 + first + second.
		int first = BitConverter.ToInt32(bytes, 8), second = BitConverter.ToInt32(bytes, 12 + first);

		// The cut falls halfway into the second block, and the error names that block's declared
		// length.
		var cutInBlock = ReadChunks.FromBytes(bytes[..(16 + first + second / 2)]);
		Assert.Equal((ReadStatus.Error, Tr.L("Ungültige Länge des zweiten Blocks: {0}", second)), (cutInBlock.Status, cutInBlock.Error));
		var wrongMagic = (byte[])bytes.Clone();
		// Flipping every bit of the first byte breaks the magic number.
		wrongMagic[0] ^= 0xFF;
		Assert.Equal((ReadStatus.Error, Tr.L("Keine gültige Replay-Datei (Magic-Number)")), (ReadChunks.FromBytes(wrongMagic).Status, ReadChunks.FromBytes(wrongMagic).Error));

		// Cut inside the packet stream: the blocks are whole, the stream is not.
		var cutInStream = bytes[..(bytes.Length - 100)];
		Assert.Equal(ReadStatus.Ok, ReadChunks.FromBytes(cutInStream).Status);
		// The packet stream reader throws on a file that ReadChunks, which reads only the blocks,
		// accepted.
		Assert.Throws<EndOfStreamException>(() => ReplayStream.FromOwnedBytes(cutInStream, null));
		Assert.Throws<InvalidDataException>(() => ReplayStream.FromOwnedBytes(wrongMagic, null));
	}

	[Fact]
	public void ChainedBlowfishMatchesKnownAnswer()
	{
		// Computed independently: Blowfish-ECB with the format's key over plain[i] ^ plain[i-1].
		var key = Convert.FromHexString("DE72BEA0DE04BEB1DEFEBEEFDEADBEEF");
		// 40 bytes, which is five whole 8-byte Blowfish blocks with no padding.
		var plain = "Known answer: five blocks of plain text."u8.ToArray();
		var cipher = Convert.FromHexString("8C3CA0FCC096B48B22E012E0ED5E7765EB98CD3C08A41CDC41D4DE8ADFA2EF690B8967B33980B2D3");

		var encrypted = (byte[])plain.Clone();
		ReplayWriter.EncryptChained(encrypted);
		Assert.Equal(cipher, encrypted);
		// Decrypts in place, so afterwards the cipher array holds the plain text again.
		new Blowfish(key).DecryptChained(cipher);
		Assert.Equal(plain, cipher);
	}

	[Fact]
	public void PacketReadersFindTheStandInsShotsDamageAndKills()
	{
		var path = ReplayWriter.WriteBattles(folder, 1)[0];
		var battle = ReplayWriter.Plan(0);
		using var stream = ReplayStream.Read(path);
		var packets = stream.Packets().ToList();
		var own = battle.Hits.Where(h => h.Shooter == 1001).ToList();

		var results = ShotResultReader.Read(packets, Vehicles, Vehicles);
		// Each hit by 1001 shows up as a shot result at the hit's time plus the writer's flight
		// time, hitting only that target.
		Assert.Equal(own.Select(h => (h.Time + ReplayWriter.Flight, h.Target)), results.Select(r => (r.Time, r.Hits.Single().Target)));
		var impacts = ShotImpactReader.Read(packets, Vehicles);
		Assert.Equal(battle.Hits.Select(h => (h.Target, h.Shooter)), impacts.Select(i => (i.Target, i.Attacker)));
		// Two deaths: 1003 at 60.3 s with 1001, and 1004 at 100.3 s with 1002.
		Assert.Equal([(60.3f, 1003, 1001), (100.3f, 1004, 1002)], DeathNoticeReader.Read(packets, Vehicles.ToHashSet()));

		var events = ReplayEventReader.Read(stream, Vehicles);
		Assert.Equal(battle.Hits.Count, events.Count(e => e.Kind == ReplayEventKind.Shot && e.Point is not null));
		// The damage events add up to the sum of each hit's Old minus New.
		Assert.Equal(battle.Hits.Sum(h => h.Old - h.New), events.Where(e => e.Kind == ReplayEventKind.Damage).Sum(e => e.Amount));
		Assert.Equal([1003, 1004], events.Where(e => e.Kind == ReplayEventKind.Destroyed).Select(e => e.Target));
	}
}
