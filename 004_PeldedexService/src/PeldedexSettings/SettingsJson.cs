/*
 * JSON helpers shared by settings groups: they serialize and deserialize with the common Peldedex
 * options, remap server-keyed values onto local servers, and word a note about skipped entries.
 */
namespace Peldedex.Service.PeldedexSettings;

using System.IO;
using System.Text.Json;
using Peldedex.Core.Serialization;

internal static class SettingsJson
{
	public static JsonElement ToElement<T>(T value) =>
		JsonSerializer.SerializeToElement(value, PeldedexJson.Options);

	/// <summary>
	/// Throws InvalidDataException when the element deserializes to null, such as a JSON null.
	/// </summary>
	public static T Read<T>(JsonElement element) =>
		JsonSerializer.Deserialize<T>(element, PeldedexJson.Options)
		?? throw new InvalidDataException("This settings backup has a damaged group.");

	/// <summary>
	/// Entries whose server lookup returns null are dropped and counted. For example, three
	/// webhooks with one unknown server give two mapped and Skipped 1. When two ids map to the same
	/// local server, the later value is kept.
	/// </summary>
	public static (Dictionary<Guid, string> Mapped, int Skipped) MapServers(
		IReadOnlyDictionary<Guid, string> values,
		LocalServerLookup servers,
		bool keepEmptyId = false)
	{
		var mapped = new Dictionary<Guid, string>();
		var skipped = 0;
		// A null dictionary counts as empty, giving no mapped entries and zero skipped.
		foreach (var (id, value) in values ?? new Dictionary<Guid, string>())
		{
			if (id == Guid.Empty && keepEmptyId)
				mapped[id] = value;
			else if (servers(id) is { } local)
				mapped[local] = value;
			else
				skipped++;
		}

		return (mapped, skipped);
	}

	/// <summary>
	/// Zero gives null. Above one, the plural is formed by adding s to what.
	/// </summary>
	public static string? SkippedNote(int skipped, string what) => skipped switch
	{
		0 => null,
		1 => $"1 {what} was skipped because its server is not on this PC.",
		_ => $"{skipped} {what}s were skipped because their servers are not on this PC."
	};
}
