/*
 * Formats DateTimeOffset values in three fixed invariant-culture patterns, and turns English date
 * and time text of those shapes into Spanish 24-hour text with Spanish month and weekday
 * abbreviations. IsDateTime and ToSpanish share one generated regex: IsDateTime needs it to cover
 * the whole text, while ToSpanish rewrites every match inside longer text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Localization;

/// <summary>Rendering and recognition of the app's three dynamic date shapes.</summary>
public static partial class DisplayDateText
{
	public const string TimeFormat = "h:mm tt";
	public const string DayTimeFormat = "MMM d, h:mm tt";
	public const string DateTimeFormat = "MMM d, yyyy h:mm tt";

	/// <summary>
	/// Parallel to SpanishMonths, and EnglishWeekdays to SpanishWeekdays: ToSpanish maps a name by
	/// its index, so reordering either array changes the translation.
	/// </summary>
	private static readonly string[] EnglishMonths =
		["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
	private static readonly string[] SpanishMonths =
		["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sept", "oct", "nov", "dic"];
	private static readonly string[] EnglishWeekdays = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
	private static readonly string[] SpanishWeekdays = ["lun", "mar", "mié", "jue", "vie", "sáb", "dom"];

	/// <summary>
	/// Invariant culture keeps "MMM" and "tt" as English abbreviations and AM/PM whatever the
	/// system culture is, so the output is text EnglishDateTime can match.
	/// </summary>
	public static string Format(DateTimeOffset local, string format)
		=> local.ToString(format, CultureInfo.InvariantCulture);

	public static bool IsDateTime(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}

		var match = EnglishDateTime().Match(text);
		// Only a match spanning the whole text counts: "Jan 5, 3:04 PM" passes, but "at 3:04 PM"
		// fails because its match starts at index 3.
		return match.Success && match.Index == 0 && match.Length == text.Length;
	}

	public static string ToSpanish(string text)
	{
		// A time always holds a colon, so text without one is returned without running the regex.
		if (string.IsNullOrEmpty(text) || !text.Contains(':', System.StringComparison.Ordinal))
		{
			return text;
		}

		return EnglishDateTime().Replace(text, match =>
		{
			// The hour goes to 24-hour form: "12:30 AM" gives 12 % 12 = 0 and "0:30", "12:30 PM"
			// gives 12, and "3:04 PM" gives 15. Minutes keep their two digits.
			var hour = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture) % 12;
			if (match.Groups["tt"].Value is "PM" or "p.m.")
			{
				hour += 12;
			}

			var clock = hour.ToString(CultureInfo.InvariantCulture) + ":" + match.Groups["m"].Value
				+ (match.Groups["s"].Success ? ":" + match.Groups["s"].Value : string.Empty);
			if (!match.Groups["mon"].Success)
			{
				return clock;
			}

			// For example, "Mon, Jan 5, 3:04 PM" becomes "lun 5 ene, 15:04". When a year is
			// present, it follows the month.
			var date = match.Groups["day"].Value + " "
				+ SpanishMonths[System.Array.IndexOf(EnglishMonths, match.Groups["mon"].Value)]
				+ (match.Groups["year"].Success ? " " + match.Groups["year"].Value : string.Empty);
			if (match.Groups["wd"].Success)
			{
				date = SpanishWeekdays[System.Array.IndexOf(EnglishWeekdays, match.Groups["wd"].Value)]
					+ " " + date;
			}

			return date + ", " + clock;
		});
	}

	/// <summary>
	/// The lookbehind rejects a letter, digit or colon just before the match, and the lookahead
	/// rejects a letter after the AM/PM marker. The optional weekday, month, day and year prefix
	/// and the optional seconds fill the named groups that ToSpanish reads.
	/// </summary>
	[GeneratedRegex(
		@"(?<![\p{L}\d:])(?:(?:(?<wd>Mon|Tue|Wed|Thu|Fri|Sat|Sun), )?(?<mon>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) (?<day>\d{1,2}),(?: (?<year>\d{4}),?)? )?(?<h>1[0-2]|0?[1-9]):(?<m>[0-5]\d)(?::(?<s>[0-5]\d))? (?<tt>AM|PM|a.m.|p.m.)(?!\p{L})",
		RegexOptions.CultureInvariant)]
	private static partial Regex EnglishDateTime();
}
