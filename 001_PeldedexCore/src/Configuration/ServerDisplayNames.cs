using System.Globalization;
using System.Text;

namespace Peldedex.Core.Configuration;

/// <summary>
/// The one definition of what a server display name may be. Owns no state: it
/// operates only on the values it is passed, with no locking of its own.
/// </summary>
public static class ServerDisplayNames
{
	/// <summary>
	/// Longest display name accepted.
	/// </summary>
	public const int MaximumLength = 48;

	public static string? FindProblem(string? name)
	{
		// Whitespace-only names pass here and fail the trim check.
		if (string.IsNullOrEmpty(name))
		{
			return "Enter a server name.";
		}

		if (name.Length > MaximumLength)
		{
			return $"Use {MaximumLength} characters or fewer.";
		}

		if (name.Trim().Length != name.Length)
		{
			return "Remove the spaces at the start or end.";
		}

		// NFC gives canonically equivalent spellings one safe form.
		if (!name.IsNormalized(NormalizationForm.FormC) ||
			name.EnumerateRunes().Any(rune =>
			{
				UnicodeCategory category = Rune.GetUnicodeCategory(rune);
				return category is
					UnicodeCategory.LineSeparator or
					UnicodeCategory.ParagraphSeparator or
					UnicodeCategory.Control or
					UnicodeCategory.Format or
					UnicodeCategory.Surrogate or
					UnicodeCategory.PrivateUse or
					UnicodeCategory.OtherNotAssigned;
			}))
		{
			return "Use ordinary letters, numbers and punctuation.";
		}

		return null;
	}

	/// <summary>
	/// Case-insensitive and untrimmed: "Minecraft" matches "MINECRAFT" but not "Minecraft ".
	/// </summary>
	public static bool IsTaken(
		string name,
		IEnumerable<string> namesInUse)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(namesInUse);
		return namesInUse.Any(
			other => string.Equals(
				other,
				name,
				StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The game name alone when unused, then "{gameName} · {word}" with the
	/// first free number word, and otherwise the first unused "{gameName} {n}",
	/// shortened to fit the length limit.
	/// </summary>
	public static string Suggest(
		string gameName,
		IEnumerable<string> namesInUse)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(gameName);
		var taken = namesInUse.ToHashSet(StringComparer.OrdinalIgnoreCase);

		if (!taken.Contains(gameName))
		{
			return gameName;
		}

		// Fills a gap instead of following the count, so deleting "Two"
		// offers it back rather than "Four" while "Three" is still in use.
		string count = ServerLabels.SuggestNext(
			gameName,
			taken.Where(name =>
				string.Equals(name, gameName, StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith(gameName + " ", StringComparison.OrdinalIgnoreCase)));
		// A long game name can push this past 48 characters. In that case the digit fallback below
		// is used.
		string numbered = ServerLabels.FullName(gameName, count);
		if (numbered.Length <= MaximumLength && !taken.Contains(numbered))
		{
			return numbered;
		}

		// Appends " 2", " 3" and so on, cutting the game name so the whole candidate fits. A
		// 48-character game name with " 2" keeps its first 46 characters, with trailing spaces
		// removed. The loop ends because the taken set is finite.
		int worst = 2;
		while (true)
		{
			string suffix = " " + worst.ToString(CultureInfo.InvariantCulture);
			string head =
				gameName.Length + suffix.Length <= MaximumLength
					? gameName
					: gameName[..(MaximumLength - suffix.Length)].TrimEnd();
			string candidate = head + suffix;

			if (!taken.Contains(candidate))
			{
				return candidate;
			}

			worst++;
		}
	}
}
