/*
 * Loads an embedded JSON resource of per-package layouts once and answers case-insensitive lookups
 * by package id. Load reads the "packages" array and builds one layout per entry from its string
 * arrays and its label object. Find scans that cached list and returns the first match, or null
 * when none matches.
 */
using System.Reflection;
using System.Text.Json;

namespace Peldedex.Core.Persistence;

public static class RetiredPackageLayouts
{
    /// <summary>
    /// The Lazy defers parsing until the first Find call and runs Load once; a missing resource or
    /// malformed JSON surfaces as an exception from that call.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<RetiredPackageLayout>> All = new(Load);

    public static RetiredPackageLayout? Find(string packageId)
    {
        return All.Value.FirstOrDefault(layout => string.Equals(layout.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<RetiredPackageLayout> Load()
    {
        using Stream stream = Assembly.GetExecutingAssembly()
                                  .GetManifestResourceStream("Peldedex.Core.Persistence.RetiredPackageLayouts.json")
                              ?? throw new InvalidDataException("The retired package layouts are missing from Peldedex.Core.");
        using JsonDocument document = JsonDocument.Parse(stream);
        // GetProperty throws when a key is absent, so every package entry needs packageId,
        // saveRoots, settingsFiles, executables and labels. Labels become a case-insensitive
        // dictionary, so two label names differing only by case make ToDictionary throw.
        JsonElement packages = document.RootElement.GetProperty("packages");
        return packages.EnumerateArray().Select(package => new RetiredPackageLayout(
            package.GetProperty("packageId").GetString()!,
            Strings(package, "saveRoots"),
            Strings(package, "settingsFiles"),
            Strings(package, "executables"),
            package.GetProperty("labels").EnumerateObject()
                .ToDictionary(label => label.Name, label => label.Value.GetString()!, StringComparer.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// The named property must be an array of strings; a JSON null entry yields null.
    /// </summary>
    private static string[] Strings(JsonElement package, string name)
    {
        return package.GetProperty(name).EnumerateArray().Select(item => item.GetString()!).ToArray();
    }
}
