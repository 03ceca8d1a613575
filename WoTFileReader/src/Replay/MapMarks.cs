namespace WoTFileReader.Replay;

/// <summary>
/// Lage der Zeichen an einem Panzer in der Karte: die Höhe des Striches und die der Namen.
/// </summary>
public readonly record struct MapMarkLayout(double BarY, double LabelY);

/// <summary>
/// Inhalt und Lage der Namen, die neben einem Panzer in der Karte stehen.
/// </summary>
public static class MapLabels
{
	/// <summary>Höhe des Striches, der an einem Panzer den Marker bildet.</summary>
	public const double BarHeight = 4;

	/// <summary>Luft zwischen Strich und Panzer und zwischen zwei Zeilen.</summary>
	private const double Space = 2;

	/// <summary>
	/// Was neben einem Panzer steht: der Panzername vor dem Spielernamen, soweit gewählt und
	/// vorhanden; fehlt der Panzername, steht der Spielername allein.
	/// </summary>
	public static (string? First, string? Second) Lines(bool tank, bool player,
		string tankName, string playerName) =>
		tank && tankName.Length > 0 ? (tankName, player && playerName.Length > 0 ? playerName : null)
			: (player && playerName.Length > 0 ? playerName : null, null);

	/// <summary>Ob ein Kreis, auf das Vollbild ausgelegt, in einem sichtbaren Ausschnitt liegt.</summary>
	public static bool IsShown(double x, double y, double radius,
		double left, double top, double right, double bottom) =>
		x + radius >= left && x - radius <= right && y + radius >= top && y - radius <= bottom;

	/// <summary>Der Klartext eines Panzers: der bekannte, sonst der aus seiner Kennung.</summary>
	public static string TankName(string tag, string? known) =>
		tag.Length == 0 ? Localization.Tr.L("Panzer unbekannt")
			: known is null ? ReplayData.VehicleNames.Pretty(tag) : known;

	/// <summary>
	/// Wie die Lage von Strich und Namen an einem Panzer ausfällt: ist über ihm Platz, steht
	/// der Strich darüber und die Namen darunter, sonst der Strich darunter; passen die Namen
	/// unten nicht mehr, rücken sie über den Panzer.
	/// </summary>
	public static MapMarkLayout Place(double y, double gap, double radius, double labelHeight,
		double top, double bottom)
	{
		// Above means the bar fits below the top edge of the view.
		bool above = y - gap >= top;
		// Below the tank, the bar ends at y + gap: with y 100 and gap 10 it spans 106 to 110.
		double barY = above ? y - gap : y + gap - BarHeight;
		// With the bar above, the names go under the circle; with the bar below, they go under the
		// bar.
		double labelY = above ? y + radius + Space : y + gap + Space;
		// Names that would pass the bottom move over the bar or the circle. The top edge is not
		// checked again.
		if (labelY + labelHeight > bottom)
			labelY = above ? y - gap - Space - labelHeight : y - radius - Space - labelHeight;
		return new(barY, labelY);
	}

	/// <summary>
	/// Die Lage eines Namens, der geschoben wird: in den Ausschnitt, möglichst mittig unter
	/// dem Marker.
	/// </summary>
	public static double ClampX(double center, double width, double left, double right) =>
		Math.Max(left, Math.Min(center - width / 2, right - width));
}
