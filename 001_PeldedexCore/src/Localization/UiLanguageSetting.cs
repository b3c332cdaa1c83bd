/*
 * Stores the chosen UI language as a JSON string in a small file under the root, and coerces every
 * value to "es" or "en". Read falls back to English when the file is missing, oversized,
 * unreadable or malformed. WriteAsync normalizes the language before handing it to
 * AtomicJsonStore.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Localization;

/// <summary>Durable selected UI language (never following the operating-system culture).</summary>
public static class UiLanguageSetting
{
	public const string English = "en";
	public const string Spanish = "es";
	public const string RelativePath = "Data/State/ui-language.json";

	/// <summary>
	/// Anything other than exactly "es", including null and "ES", becomes English.
	/// </summary>
	public static string Normalize(string? language) => language == Spanish ? Spanish : English;

	public static string Read(PeldedexPaths paths)
	{
		try
		{
			var path = paths.ResolveRootRelative(RelativePath);
			// A file over 256 bytes is treated as absent and is never read.
			if (!File.Exists(path) || new FileInfo(path).Length > 256)
			{
				return English;
			}

			return Normalize(JsonSerializer.Deserialize<string>(File.ReadAllText(path)));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
			return English;
		}
	}

	public static System.Threading.Tasks.Task WriteAsync(
		PeldedexPaths paths,
		string language,
		System.Threading.CancellationToken cancellationToken = default)
		=> new AtomicJsonStore().WriteAsync(
			paths.ResolveRootRelative(RelativePath), Normalize(language), cancellationToken);
}
