using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Localization;

/// <summary>
/// Translates UI text from a build-time catalog of English → Spanish pairs: exact matches and
/// "{N}" templates, whose arguments are translated too. Unknown text passes through unchanged.
/// </summary>
public sealed class CatalogTranslator
{
	/// <summary>
	/// At the limit the whole memo is cleared rather than evicted entry by entry, which bounds
	/// memory for unbounded input text.
	/// </summary>
	private const int MemoLimit = 50000;

	// Sentence/item boundary: ".", "!", "?" then a space and either a capital or a count item
	// ("8 users"). Lowercase continues ("sent 2 messages").
	private static readonly Regex SentenceBoundary = new(@"[.!?]\s+(?:[A-Z]|\d+ [a-z])",
		RegexOptions.CultureInvariant);

	private readonly string? _valueBreak;
	private readonly bool _spanishDates;
	private readonly Dictionary<string, string> _exact = new(System.StringComparer.Ordinal);

	// key (regex, translated template, literal-character count)
	private readonly List<(Regex Re, string Template, int Literal)> _patterns = [];

	/// <summary>
	/// This holds every Spanish value, so text that is already translated is returned unchanged
	/// instead of being matched again.
	/// </summary>
	private readonly HashSet<string> _translations = new(System.StringComparer.Ordinal);
	private readonly Dictionary<string, string> _memo = new(System.StringComparer.Ordinal);
	private readonly System.Threading.Lock _memoLock = new();

	/// <summary>valueBreak, when set, refuses "{N}" values that contain that separator.</summary>
	public CatalogTranslator(
		IReadOnlyDictionary<string, string> catalog,
		string? valueBreak = null,
		bool spanishDates = false)
	{
		_valueBreak = string.IsNullOrEmpty(valueBreak) ? null : valueBreak;
		_spanishDates = spanishDates;
		foreach (var (key, value) in catalog)
		{
			// Blank and identical pairs add nothing, so such keys pass through untranslated.
			if (string.IsNullOrWhiteSpace(value) || value == key)
			{
				continue;
			}

			_translations.Add(value);
			if (!key.Contains('{'))
			{
				_exact[key] = value;
				continue;
			}

			// A template with fewer than six letters outside its holes ("{0}:{1}"), or fewer than
			// four when it holds parentheses, is too generic to trust.
			var literal = Regex.Replace(key, @"\{\d+\}", string.Empty);
			// Letters are counted outside the holes. "{0} files" (5 letters) is dropped, while
			// "({0} files)" is kept because of its parentheses.
			var letters = literal.Count(char.IsLetter);
			if (letters < 6 && !(letters >= 4 && literal.Contains('(') && literal.Contains(')')))
			{
				continue;
			}

			// Regex.Escape turns "{0}" into "\{0}", which becomes a lazy named group. "Sent {0}
			// files" gives ^Sent\ (?<p0>.*?)\ files$.
			var builder = "^" + Regex.Replace(Regex.Escape(key), @"\\\{(\d+)}", "(?<p$1>.*?)") + "$";
			// A key whose pattern fails to compile is skipped, but its value still counts as a
			// translation.
			try
			{
				// Literal counts all characters outside the holes, not just letters, and it
				// decides the most-specific-first order.
				_patterns.Add((
					new Regex(builder, RegexOptions.Singleline | RegexOptions.CultureInvariant), value,
					literal.Length));
			}
			catch (System.ArgumentException)
			{
			}
		}

		// Most specific template first, independent of file order.
		_patterns.Sort((left, right) => right.Literal.CompareTo(left.Literal));
	}

	/// <summary>Loads a catalog (English → Spanish dictionary JSON).</summary>
	public static CatalogTranslator? Load(
		Stream? stream,
		string? valueBreak = null,
		bool spanishDates = false)
	{
		if (stream is null)
		{
			return null;
		}

		try
		{
			// A JSON null, an empty object and malformed JSON all yield no translator. Errors
			// reading the stream propagate.
			var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
			return catalog is { Count: > 0 } ? new CatalogTranslator(catalog, valueBreak, spanishDates) : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>A translator with no exact entries.</summary>
	public bool IsEmpty => _exact.Count == 0;

	/// <summary>Translates text; whitespace and unknown text return unchanged.</summary>
	public string Translate(string text)
	{
		// This check runs before taking the lock, and a known Spanish value is never retranslated.
		if (string.IsNullOrWhiteSpace(text) || _translations.Contains(text))
		{
			return text;
		}

		using (_memoLock.EnterScope())
		{
			if (_memo.TryGetValue(text, out var memoized))
			{
				return memoized;
			}
		}

		// The translation is computed outside the lock, so two threads may translate the same text
		// at once. Both store the same result.
		var result = TranslateUncached(text);
		using (_memoLock.EnterScope())
		{
			if (_memo.Count >= MemoLimit)
			{
				_memo.Clear();
			}

			_memo[text] = result;
		}

		return result;
	}

	/// <summary>
	/// Translates text only when the whole text is a known entry (exact or templated);
	/// true when translated. In grid cells, mixing a translated token with an untouched
	/// one leaves text neither language reads naturally.
	/// </summary>
	public bool TryTranslateWhole(string text, out string translated)
	{
		translated = text;
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		if (_translations.Contains(text))
		{
			return true;
		}

		var trimmed = text.Trim();
		var normalized = Normalize(trimmed);
		if (!TryWhole(normalized, out var value))
		{
			return false;
		}

		translated = Rewrap(text, trimmed, value);
		return true;
	}

	/// <summary>
	/// The lookup key for multi-line or double-spaced texts: whitespace runs collapse to single spaces.
	/// </summary>
	private static string Normalize(string trimmed)
		=> !trimmed.Contains('\n') && !trimmed.Contains("  ")
			? trimmed :
			Regex.Replace(trimmed, @"\s+", " ");

	/// <summary>Translates one whole trimmed text; false leaves the original by contract.</summary>
	private bool TryWhole(string normalized, out string translated)
	{
		if (_exact.TryGetValue(normalized, out var exact))
		{
			translated = exact;
			return true;
		}

		if (_spanishDates && DisplayDateText.IsDateTime(normalized))
		{
			translated = DisplayDateText.ToSpanish(normalized);
			return true;
		}

		translated = normalized;

		// Overlong texts are not matched against templates.
		if (normalized.Length > 2000)
		{
			return false;
		}

		foreach (var (re, template, _) in _patterns)
		{
			var match = re.Match(normalized);
			if (!match.Success)
			{
				continue;
			}

			// Refuse holes that span a sentence boundary or hold the value break.
			var unsafeHole = match.Groups.Values.Skip(1).Any(group =>
				group.Success && (SentenceBoundary.Matches(normalized).Any(boundary => boundary.Index >= group.Index
						&& boundary.Index < group.Index + group.Length)
					|| _valueBreak is not null && group.Value.Contains(_valueBreak, System.StringComparison.Ordinal)));
			if (unsafeHole)
			{
				continue;
			}

			// A template hole with no matching English group is left as written.
			translated = Regex.Replace(template, @"\{(\d+)\}", hole =>
			{
				var group = match.Groups["p" + hole.Groups[1].Value];
				return group.Success ? TranslateValue(group.Value) : hole.Value;
			});
			return true;
		}

		return false;
	}

	private string TranslateUncached(string text)
	{
		var trimmed = text.Trim();
		var normalized = Normalize(trimmed);
		if (TryWhole(normalized, out var translated))
		{
			return Rewrap(text, trimmed, translated);
		}

		// A whole text can contain several sentences; each is translated on its own, and the
		// result is used only when any of them changed.
		if (normalized.Length > 2000)
		{
			return text;
		}

		// The lookbehind keeps each sentence's punctuation. The whitespace between sentences is
		// dropped and rejoined as one space.
		var fragments = Regex.Split(normalized,
			@"(?<=[.!?])\s+(?=[A-Z]|\d+ [a-z])");
		if (fragments.Length > 1)
		{
			// Each fragment goes through Translate, so fragments are memoized and may be split
			// again.
			var translatedFragments = fragments.Select(Translate).ToArray();
			if (!fragments.SequenceEqual(translatedFragments, System.StringComparer.Ordinal))
			{
				return Rewrap(text, trimmed, string.Join(" ", translatedFragments));
			}
		}

		return text;
	}

	/// <summary>
	/// A "{N}" argument: English dates inside it become Spanish when the build renders them so,
	/// "; " and ", " value lists are translated piece by piece, and anything else is translated whole.
	/// </summary>
	private string TranslateValue(string value)
	{
		if (_spanishDates)
		{
			value = DisplayDateText.ToSpanish(value);
		}

		// "; " is tried first, and the recursion splits each piece on ", ". If all pieces for a
		// separator stay unchanged, the next separator is tried, then whole-value translation.
		foreach (var separator in new[] { "; ", ", " })
		{
			if (!value.Contains(separator, System.StringComparison.Ordinal))
			{
				continue;
			}

			var pieces = value.Split(separator);
			var translated = pieces.Select(TranslateValue).ToArray();
			if (!pieces.SequenceEqual(translated, System.StringComparer.Ordinal))
			{
				return string.Join(separator, translated);
			}
		}

		return Translate(value);
	}

	/// <summary>Preserves the original surrounding whitespace and translates only trimmed core.</summary>
	private static string Rewrap(string original, string trimmed, string translated)
	{
		// Trimmed text starts with a non-space, so its first occurrence begins right after the
		// leading whitespace.
		var leading = original.IndexOf(trimmed, System.StringComparison.Ordinal);
		return original[..leading] + translated + original[(leading + trimmed.Length)..];
	}
}
