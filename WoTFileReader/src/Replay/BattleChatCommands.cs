using System.Buffers.Binary;
using System.Numerics;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace WoTFileReader.Replay;

/// <summary>
/// One message of the battle chat log. The timestamp is the replay clock (equal to <c>ReplayPacket.Time</c>),
/// shared with the called-command log.
/// </summary>
public sealed record ChatMessage(float Time, int? Sender, string Name, string Text, string NameColor, string TextColor);

/// <summary>
/// One chat command call: a player pressing a command key. It carries the message timestamp, the action id,
/// the sender's player name and account id, further numeric arguments, an optional position and the chat
/// entry text.
/// </summary>
/// <param name="Position">The position attached to the call, if any.</param>
/// <param name="StrArg1">Chat entry text.</param>
public sealed record ChatCommand(
    float Time,
    int Action,
    string Name,
    long Sender,
    long Int32Arg,
    Vector3? Position,
    double FloatArg,
    string StrArg1);

/// <summary>
/// The battle chat log: the chat messages, the called commands and whether the message layout was recognised.
/// </summary>
public sealed record BattleChatLog(IReadOnlyList<ChatMessage> Messages, IReadOnlyList<ChatCommand> Commands, bool LayoutKnown)
{
    /// <summary>
    /// A shared empty log for when no chat was read; LayoutKnown is false because no message layout
    /// was recognised.
    /// </summary>
    public static readonly BattleChatLog Empty =
        new([], [], false);
}
