namespace Peldedex.Desktop;

/// <summary>Server page sorting.</summary>
internal enum ServerTileSortMode
{
	/// <summary>
	/// Manual is zero, so it is the default sort mode.
	/// </summary>
	Manual,
	RunningFirst
}
