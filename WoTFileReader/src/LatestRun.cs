namespace WoTFileReader;

/// <summary>
/// Sorgt dafür, dass nur der zuletzt gestartete Lauf eines threadgebundenen Feldes die Oberfläche
/// erreicht. Die Sitzung gehört dem UI-Thread.
/// </summary>
public sealed class LatestRun
{
	private int version;

	public bool IsBusy { get; private set; }

	public int Start()
	{
		IsBusy = true;
		return ++version;
	}

	/// <summary>Wie <see cref="Start"/>, setzt jedoch <see cref="IsBusy"/> zurück, z. B. wenn ein Hintergrundlauf den Status trägt.</summary>
	public void StartIdle()
	{
		version++;
		IsBusy = false;
	}

	/// <summary>
	/// A run stays current only until the next Start or StartIdle, so Finish from an older run
	/// leaves IsBusy unchanged.
	/// </summary>
	public bool IsCurrent(int run) => run == version;

	public void Finish(int run)
	{
		if (IsCurrent(run))
			IsBusy = false;
	}
}
