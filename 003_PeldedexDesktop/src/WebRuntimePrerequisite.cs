using System.IO;
using System.Text.Json;

namespace Peldedex.Desktop;

/// <summary>
/// Checks that the ASP.NET Core shared runtime the Web companion's runtimeconfig names is
/// installed in the machine-wide dotnet folder.
/// </summary>
internal static class WebRuntimePrerequisite
{
    private const string FrameworkName = "Microsoft.AspNetCore.App";

    internal static async Task<WebRuntimePrerequisiteResult> CheckAsync(string runtimeConfigPath)
    {
        Version? required;
        try
        {
            await using var stream = File.OpenRead(runtimeConfigPath);
            using var document = await JsonDocument.ParseAsync(stream);
            required = FindRequiredVersion(document.RootElement.GetProperty("runtimeOptions"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new WebRuntimePrerequisiteResult(WebRuntimeAvailability.Unknown, null, null);
        }

        if (required is null)
            return new WebRuntimePrerequisiteResult(WebRuntimeAvailability.Unknown, null, null);
        var download = new Uri($"https://dotnet.microsoft.com/download/dotnet/{required.Major}.{required.Minor}");
        var frameworkDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", FrameworkName);
        if (!Directory.Exists(frameworkDirectory))
            return new WebRuntimePrerequisiteResult(WebRuntimeAvailability.Missing, required, download);
        // Roll-forward stays within the same major.minor, on a patch at least the one required.
        var compatible = Directory.EnumerateDirectories(frameworkDirectory)
            .Select(Path.GetFileName)
            .Select(name => Version.TryParse(name?.Split('-')[0], out var version) ? version : null)
            .Any(version => version is not null && version.Major == required.Major &&
                version.Minor == required.Minor && version >= required);
        return new WebRuntimePrerequisiteResult(
            compatible ? WebRuntimeAvailability.Compatible : WebRuntimeAvailability.Missing,
            required,
            download);
    }

    private static Version? FindRequiredVersion(JsonElement options)
    {
        if (options.TryGetProperty("framework", out var single))
            return ReadIfAspNet(single);
        if (options.TryGetProperty("frameworks", out var list))
        {
            foreach (var framework in list.EnumerateArray())
            {
                if (ReadIfAspNet(framework) is { } version)
                    return version;
            }
        }
        return null;
    }

    private static Version? ReadIfAspNet(JsonElement framework) =>
        framework.GetProperty("name").GetString() == FrameworkName &&
        Version.TryParse(framework.GetProperty("version").GetString(), out var version)
            ? version
            : null;
}
