using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Mods;

namespace Peldedex.Service.Mods;

/// <summary>One mod in the players' pack: its file name, where Modrinth serves it and the hashes that check it.</summary>
internal sealed record ModrinthClientPackFile(
    string FileName,
    string Url,
    string Sha1,
    string Sha512,
    long Size,
    ModSideRequirement ClientSide,
    ModSideRequirement ServerSide);

/// <summary>
/// The <c>.mrpack</c> players open in their launcher: a zip holding only <c>modrinth.index.json</c>, which
/// names the game version, the loader and every mod file with its download address and hashes.
/// </summary>
internal static class ModrinthClientPack
{
    /// <summary>Players need the mods their client requires or can use.</summary>
    public static bool IsForPlayers(ModSideRequirement clientSide) =>
        clientSide is ModSideRequirement.Required or ModSideRequirement.Optional;

    public static byte[] Build(
        string name,
        string versionId,
        string gameVersion,
        string loaderKey,
        string loaderVersion,
        IReadOnlyList<ModrinthClientPackFile> files)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry("modrinth.index.json", CompressionLevel.Optimal);
            using var stream = entry.Open();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            writer.WriteNumber("formatVersion", 1);
            writer.WriteString("game", "minecraft");
            writer.WriteString("versionId", versionId);
            writer.WriteString("name", name);
            writer.WriteStartArray("files");
            foreach (var file in files)
            {
                writer.WriteStartObject();
                writer.WriteString("path", "mods/" + file.FileName);
                writer.WriteStartObject("hashes");
                writer.WriteString("sha1", file.Sha1);
                writer.WriteString("sha512", file.Sha512);
                writer.WriteEndObject();
                writer.WriteStartObject("env");
                writer.WriteString("client", Side(file.ClientSide));
                writer.WriteString("server", Side(file.ServerSide));
                writer.WriteEndObject();
                writer.WriteStartArray("downloads");
                writer.WriteStringValue(file.Url);
                writer.WriteEndArray();
                writer.WriteNumber("fileSize", file.Size);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteStartObject("dependencies");
            writer.WriteString("minecraft", gameVersion);
            writer.WriteString(loaderKey, loaderVersion);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return output.ToArray();
    }

    /// <summary>The server's name made safe for a file name, e.g. "My: Server" gives "My- Server (players).mrpack".</summary>
    public static string FileNameFor(string displayName)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var name = new StringBuilder();
        foreach (var character in displayName.Trim())
        {
            name.Append(invalid.Contains(character) || char.IsControl(character) ? '-' : character);
        }

        var text = name.ToString().Trim('.', ' ');
        return (text.Length == 0 ? "server" : text) + " (players).mrpack";
    }

    // A side the mod's page does not state is left for the launcher to offer.
    private static string Side(ModSideRequirement side) => side switch
    {
        ModSideRequirement.Required => "required",
        ModSideRequirement.Unsupported => "unsupported",
        _ => "optional"
    };
}
