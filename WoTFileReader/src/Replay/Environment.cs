/*
 * Two immutable records hold timed replay events: chat lines with text and colors, and ping marks
 * with optional positions.
 */
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Vehicle and Own default to null and false, so callers may omit them.
/// </summary>
public sealed record ChatLine(
    float Time,
    string Sender,
    string Text,
    string SenderColor,
    string TextColor,
    bool FromCommand,
    int? Vehicle = null,
    bool Own = false);

public sealed record PingMark(float Time, float Until, PingSymbol Symbol,
    Vector3? Position, int? Vehicle, string Label, long Sender, bool Own);
