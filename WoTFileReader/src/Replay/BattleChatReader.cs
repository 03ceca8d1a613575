using System.Buffers.Binary;
using System.Net;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>
/// Decodes the team text messages and chat command pushes recorded in a replay.
/// </summary>
/// <remarks>
/// <para>
/// <b>Team text</b> is packet 0x23: a 4-byte LE payload length and then the message
/// as UTF-8, HTML markup and all, with sender and text split by "&amp;nbsp;:".
/// </para>
/// <para>
/// <b>Commands</b> are <c>bw_chat2.onActionReceived</c> pushes, packet 0x31: the
/// method name, then a pickled tuple whose first item is the request number and
/// whose third item is the argument dictionary.
/// </para>
/// </remarks>
public static partial class BattleChatReader
{
	private const uint TextPacket = 0x23;
	private const uint ActionPacket = 0x31;

	private static readonly byte[] MethodBytes = Encoding.ASCII.GetBytes(ActionMethod);
	private const string ActionMethod = "bw_chat2.onActionReceived";

	private const string Separator = "&nbsp;:";

	internal sealed record RawAction(float Time, int Action, long Sender,
		long Int32Arg, Vector3? Position, double FloatArg, string? StrArg1, CommandShape Shape)
	{
		/// <summary>
		/// Time is left out because the dedup set pairs it with this key; Shape is left out because
		/// it is built from these same fields.
		/// </summary>
		public string Key => $"{Action}|{Sender}|{Int32Arg}|{Position}|{FloatArg}|{StrArg1}";
	}

	/// <summary>
	/// Builds the log, reconciling the duplicated action packets and resolving
	/// numbers to names at the given game version's tables.
	/// </summary>
	public static BattleChatLog Read(IEnumerable<ReplayPacket> packets,
		IReadOnlyList<ReplayVehicle> vehicles, Func<long, bool> isVehicle, string clientVersion)
	{
		var messages = new List<ChatMessage>();
		var actions = new List<RawAction>();
		// Text and action packets share one set: a repeat with the same time and the same HTML or
		// key is dropped, and the first one is kept.
		var seen = new HashSet<(float Time, string Text)>();
		foreach (var packet in packets)
		{
			if (packet.Type == TextPacket)
			{
				var html = ReadText(packet.Payload.Span);
				if (html is null || !seen.Add((packet.Time, html))) continue;
				if (ParseMessage(packet.Time, html, vehicles) is { } message) messages.Add(message);
			}
			else if (packet.Type == ActionPacket)
			{
				if (ReadAction(packet.Payload.Span, packet.Time) is { } action
					&& seen.Add((packet.Time, action.Key)))
					actions.Add(action);
			}
		}

		// Resolve numbers to names with the settings this client build reads.
		var resolved = ChatCommandLayout.Resolve(GameVersion.Parse(clientVersion),
			actions.Select(a => a.Shape).ToList(), isVehicle);
		var commands = actions.Select(a => new ChatCommand(a.Time, a.Action, resolved.NameOf(a.Action),
			a.Sender, a.Int32Arg, a.Position, a.FloatArg, a.StrArg1)).ToList();
		return new BattleChatLog(messages, commands, resolved.Known);
	}

	/// <summary>
	/// A 0x23 payload: an int32 LE length, then the message.
	/// </summary>
	private static string? ReadText(ReadOnlySpan<byte> s)
	{
		if (s.Length < 4) return null;
		var length = BinaryPrimitives.ReadInt32LittleEndian(s);
		// Since s.Length is at least 4, the subtraction cannot go negative. A zero, negative or
		// too-long length yields null rather than a partial string.
		if (length is <= 0 || length > s.Length - 4) return null;
		return Encoding.UTF8.GetString(s.Slice(4, length));
	}

	[GeneratedRegex("<font color='(#[0-9A-Fa-f]{6})'>", RegexOptions.IgnoreCase)]
	private static partial Regex FontColor();

	[GeneratedRegex("<[^>]*>")]
	private static partial Regex Tag();

	/// <summary>
	/// One push inside a packet payload: the method, then its pickled
	/// arguments. The first occurrence of the method name locates the record.
	/// </summary>
	/// <remarks>
	/// packed_params is a length-prefixed pickled tuple, protocol 2: the request
	/// number first and the argument dictionary third.
	/// </remarks>
	internal static RawAction? ReadAction(ReadOnlySpan<byte> s, float time)
	{
		var start = s.IndexOf(MethodBytes);
		if (start < 0) return null;
		var pickle = s[(start + MethodBytes.Length)..];
		// This needs four length bytes plus the two protocol-2 header bytes that are checked
		// below.
		if (pickle.Length < 6) return null;
		var length = BinaryPrimitives.ReadInt32LittleEndian(pickle);
		// A length under 2 could not hold the 0x80 0x02 header, and the header is checked before
		// any unpickling.
		if (length is < 2 || length > pickle.Length - 4 || pickle[4] != 0x80 || pickle[5] != 2)
			return null;

		object? root;
		// Only InvalidDataException is turned into null; any other exception propagates to the
		// caller.
		try { root = PickleReader.Load(pickle.Slice(4, length)); }
		catch (InvalidDataException) { return null; }

		if (root is not object?[] { Length: >= 3 } tuple
			|| tuple[0] is not long requestId
			|| tuple[2] is not Dictionary<object, object> args) return null;
		var sender = Number(args, "int64Arg1");
		var int32 = Number(args, "int32Arg1");
		var strArg2 = args.GetValueOrDefault("strArg2") as byte[];
		// Only a 12-byte strArg2 gives a point, read as three little-endian floats X, Y, Z. Any
		// other length leaves it null.
		Vector3? position = strArg2 is { Length: 12 }
			? new Vector3(BinaryPrimitives.ReadSingleLittleEndian(strArg2),
				BinaryPrimitives.ReadSingleLittleEndian(strArg2.AsSpan(4)),
				BinaryPrimitives.ReadSingleLittleEndian(strArg2.AsSpan(8)))
			: null;
		// Coordinates that are not finite become no point.
		if (position is { } p && (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)))
			position = null;
		// A missing, non-double or non-finite floatArg1 becomes 0.
		var floatArg = args.GetValueOrDefault("floatArg1") is double d && double.IsFinite(d) ? d : 0;
		var strArg1 = PickleReader.Text(args.GetValueOrDefault("strArg1"));
		return new RawAction(time, (int)requestId, sender, int32, position, floatArg, strArg1,
			new CommandShape((int)requestId, int32, position is not null, floatArg, strArg1));

		long Number(Dictionary<object, object> args, string key)
			=> args.GetValueOrDefault(key) is long v ? v : 0;
	}

	/// <summary>
	/// Splits a team message into sender and text, reading colours from
	/// the markup the client renders.
	/// </summary>
	internal static ChatMessage? ParseMessage(float time, string html, IReadOnlyList<ReplayVehicle> vehicles)
	{
		// Tags are stripped before entities are decoded, so a decoded "&lt;" in the text survives
		// as "<".
		string Plain(string part) => WebUtility.HtmlDecode(Tag().Replace(part, ""))
			.Replace('\u00A0', ' ').Trim();

		var split = html.IndexOf(Separator, StringComparison.Ordinal);
		// A result of -1 means no separator, and 0 means an empty sender; both are rejected.
		if (split <= 0) return null;
		var head = html[..split];
		var body = html[(split + Separator.Length)..];

		var senderText = Plain(head);
		var text = Plain(body);
		if (senderText.Length == 0 || text.Length == 0) return null;

		// The last colored span is the speaker; the message's own may be coloured too.
		var senderMatches = FontColor().Matches(head);
		var bodyMatches = FontColor().Matches(body);
		var senderColor = senderMatches.Count > 0 ? senderMatches[^1].Groups[1].Value : null;
		// Without a colour in the body, the message takes the sender's colour.
		var messageColor = bodyMatches.Count > 0 ? bodyMatches[^1].Groups[1].Value : senderColor;

		// The player name ends at the first clan tag, space or parenthesis.
		var end = senderText.IndexOfAny(['[', ' ', '(']);
		// For "Name [CLAN]" the player is "Name". A leading '[' gives end 0, so the whole text is
		// used.
		var player = end > 0 ? senderText[..end] : senderText;
		// This is an exact ordinal match on the first vehicle with that name; it is null when no
		// one matches.
		var sender = vehicles.FirstOrDefault(v => string.Equals(v.Name, player, StringComparison.Ordinal))?.EntityId;
		return new ChatMessage(time, sender, senderText, text, senderColor, messageColor);
	}
}

/// <summary>
/// A command push's numbers, the inputs the argument dictionary decodes from.
/// </summary>
/// <param name="Action">The request number.</param>
/// <param name="Int32Arg">The argument dictionary's int32Arg1.</param>
/// <param name="HasPosition">Whether the dictionary carried a usable strArg2.</param>
/// <param name="FloatArg">The argument dictionary's floatArg1.</param>
/// <param name="StrArg1">The argument dictionary's strArg1.</param>
public readonly record struct CommandShape(int Action, long Int32Arg, bool HasPosition,
	double FloatArg, string? StrArg1);
