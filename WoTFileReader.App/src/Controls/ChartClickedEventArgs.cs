using System;

namespace WoTFileReader.App.Controls;

/// <summary>Raised when the player clicks one of a chart's bars, segments or tabs.</summary>
public sealed class ChartClickedEventArgs : EventArgs
{
	public ChartClickedEventArgs(string label, int? part, int index)
	{
		Label = label;
		Part = part;
		Index = index;
	}

	public string Label { get; }
	/// <summary>
	/// Nullable: a click may carry no part, while Label and Index are always set.
	/// </summary>
	public int? Part { get; }
	public int Index { get; }
}
