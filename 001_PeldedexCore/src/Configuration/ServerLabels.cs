using System.Globalization;

namespace Peldedex.Core.Configuration;

/// <summary>
/// Server names are a game name plus optional user label:
/// <c>"Minecraft · Survival"</c>. The first server of a game keeps its game as
/// its name and its label is exactly the word <c>One</c>, so <c>Minecraft</c>
/// and <c>Minecraft · One</c> are the same server.
/// </summary>
public static class ServerLabels
{
	public const string Separator = " · ";
	public const int MaximumLength = 24;

	/// <summary>
	/// 1 to 20 give words. Every other number, including 0 and negatives, gives digits: 21 → "21".
	/// </summary>
	public static string NumberWord(int number) =>
		number >= 1 && number <= Words.Length
			? Words[number - 1]
			: number.ToString(CultureInfo.InvariantCulture);

	public static string FullName(string gameName, string label)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(gameName);
		ArgumentException.ThrowIfNullOrWhiteSpace(label);
		return gameName + Separator + label;
	}

	/// <summary>
	/// The label a server record already carries. Written names still read back
	/// to the word they would have been written from, so old data keeps its look.
	/// </summary>
	public static string LabelOf(string? displayName, string gameName)
	{
		string name = displayName?.Trim() ?? string.Empty;
		string game = gameName?.Trim() ?? string.Empty;
		if (game.Length == 0)
		{
			return name;
		}

		// The plain game name is the first server, so its label is "One".
		if (string.Equals(name, game, StringComparison.OrdinalIgnoreCase))
		{
			return Words[0];
		}

		// The length test requires text after the separator. "Minecraft · " alone falls through.
		if (name.StartsWith(game + Separator, StringComparison.OrdinalIgnoreCase)
			&& name.Length > game.Length + Separator.Length)
		{
			return name[(game.Length + Separator.Length)..].Trim();
		}

		// Older "Minecraft 3" reads as "Three". NumberStyles.None rejects signs and spaces, and 0
		// is refused. "Minecraft 03" also reads as "Three".
		if (name.StartsWith(game + " ", StringComparison.OrdinalIgnoreCase)
			&& int.TryParse(
				name[(game.Length + 1)..].Trim(),
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out int number)
			&& number > 0)
		{
			return NumberWord(number);
		}

		return name;
	}

	/// <summary>
	/// Consumers of the name path compare against this so the form is not scattered,
	/// and the plain game name keeps meaning the first, unnumbered server.
	/// </summary>
	public static bool IsUnchanged(
		string? displayName,
		string gameName,
		string label)
	{
		string name = displayName?.Trim() ?? string.Empty;
		string game = gameName?.Trim() ?? string.Empty;
		string wanted = label?.Trim() ?? string.Empty;
		if (game.Length == 0 || wanted.Length == 0)
		{
			return false;
		}

		// The label comparison is ordinal, so "two" against "Minecraft · Two" counts as changed.
		// The plain game name is unchanged only for exactly "One".
		return string.Equals(name, game, StringComparison.OrdinalIgnoreCase)
			? wanted.Equals(Words[0], StringComparison.Ordinal)
			: name.Equals(game + Separator + wanted, StringComparison.Ordinal);
	}

	/// <summary>
	/// Checks the label, and the name it would make given
	/// <paramref name="gameName"/>. The length check lives here rather than in
	/// <see cref="ServerDisplayNames"/> because that limit is a naming
	/// convention and deliberately not part of the shared name contract.
	/// </summary>
	public static string? FindProblem(string label, string gameName)
	{
		if (string.IsNullOrWhiteSpace(label))
		{
			return "Enter a label.";
		}
		// The 24-character limit applies to the label alone. The full name is held to the
		// display-name limit below.
		if (label.Length > MaximumLength)
		{
			return $"Use {MaximumLength} characters or fewer.";
		}
		// A label holding the separator mark would be split differently when
		// the full name is read back.
		if (label.Contains(Separator.Trim(), StringComparison.Ordinal))
		{
			return "Leave out the · mark. Peldedex adds it.";
		}
		return ServerDisplayNames.FindProblem(FullName(gameName, label));
	}

	/// <summary>
	/// The next word to offer. Words of other games do not count.
	/// </summary>
	public static string SuggestNext(
		string gameName,
		IEnumerable<string> displayNamesOfThisGame)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(gameName);
		var labels = displayNamesOfThisGame
			.Select(name => LabelOf(name, gameName))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Starts at 2 because "One" is the plain game name. Labels {One, Two, Four} give "Three".
		int number = 2;
		while (labels.Contains(NumberWord(number)))
		{
			number++;
		}
		return NumberWord(number);
	}

	private static readonly string[] Words =
		[
			"One", "Two", "Three", "Four", "Five",
			"Six", "Seven", "Eight", "Nine", "Ten",
			"Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen",
			"Sixteen", "Seventeen", "Eighteen", "Nineteen", "Twenty"
		];
}
