namespace Peldedex.Core.Mods;

/// <summary>Why the game did not start, as found in output that was captured.</summary>
public sealed record ModStartFailureClue(IReadOnlyList<string> Reasons, IReadOnlyList<string> NamedMods);
