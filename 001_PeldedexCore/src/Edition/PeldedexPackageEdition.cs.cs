using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace Peldedex.Core.Edition;

/// <summary>
/// Which Peldedex a STAGED package or the install ABOVE you is, read from the
/// edition file both builds carry at a fixed place:
/// <c>App/Service/peldedex-edition.json</c>.
///
/// <para>
/// The file is how an update knows which build it holds. Its version is
/// never stored in it: <see cref="Version"/> is whatever version the
/// caller's own manifest says (package or installation), because a second
/// copy of a version is a second copy that can disagree. A package whose
/// edition file is missing is the paid build (which wrote none); a file
/// naming neither build is refused by <see cref="Parse"/> rather than
/// believed.
/// </para>
///
/// <para>
/// The <see cref="Supersedes"/> rule is one-way: paid may replace demo at
/// the same version; demo may never replace paid.
/// </para>
/// </summary>
/// <param name="Build">Which build this is.</param>
/// <param name="Version">
/// The version it carries, owned by the caller's manifest.
/// </param>
public sealed record PeldedexPackageEdition(
    PeldedexBuildKind Build,
    System.Version? Version)
{
    /// <summary>Where the edition file sits, relative to the Peldedex folder.</summary>
    public const string RelativePath = "App/Service/peldedex-edition.json";

    // The file says a few dozen bytes; a multi-megabyte file at this path is
    // a broken package, not a large edition file.
    private const int MaximumFileBytes = 4 * 1024;

    /// <summary>
    /// The build the install above <paramref name="homeDirectory"/> carries,
    /// or <c>null</c> when nothing is installed there at all. An install
    /// without the file is the paid build, which wrote none, but ONLY when
    /// it is an install: the desktop's presence is what proves one.
    /// </summary>
    public static PeldedexPackageEdition? ReadInstalled(
        string homeDirectory,
        System.Version? installedVersion)
    {
        string file = System.IO.Path.Combine(homeDirectory, "App", "Service", "peldedex-edition.json");
        if (System.IO.File.Exists(file))
        {
            var info = new System.IO.FileInfo(file);
            if (info.Length > MaximumFileBytes)
            {
                throw new System.IO.InvalidDataException(
                    "The installed edition file is too large.");
            }

            return Parse(System.IO.File.ReadAllText(file), installedVersion);
        }

        // No file. A desktop binary above proves an install the paid build
        // left; without one there is no install.
        string desktopBinary = System.IO.Path.Combine(
            homeDirectory,
            "App",
            "Desktop",
            "Peldedex.Desktop.exe");

        return System.IO.File.Exists(desktopBinary)
            ? new PeldedexPackageEdition(PeldedexBuildKind.Full, installedVersion)
            : null;
    }

    /// <summary>
    /// The build a package zip holds: its edition file, with a missing file
    /// meaning the paid build (which wrote none), while
    /// <paramref name="manifestVersion"/> is authoritative for
    /// <see cref="Version"/>.
    /// </summary>
    public static PeldedexPackageEdition ReadPackage(
        string packageZipPath,
        System.Version? manifestVersion)
    {
        using ZipArchive archive = ZipFile.OpenRead(packageZipPath);
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(
            candidate => string.Equals(
                candidate.FullName.Replace('\\', '/'),
                RelativePath,
                System.StringComparison.OrdinalIgnoreCase));

        if (entry is null)
        {
            return new PeldedexPackageEdition(PeldedexBuildKind.Full, manifestVersion);
        }

        if (entry.Length > MaximumFileBytes)
        {
            throw new System.IO.InvalidDataException(
                "The package edition file is too large.");
        }

        using System.IO.Stream stream = entry.Open();
        using var reader = new System.IO.StreamReader(stream);
        return Parse(reader.ReadToEnd(), manifestVersion);
    }

    /// <summary>
    /// Reads an edition file. The version comes from the caller's manifest
    /// (the truth), so the file holds exactly one fact: which build. An
    /// unknown build is the parser refusing to believe the file, not a
    /// third build.
    /// </summary>
    public static PeldedexPackageEdition Parse(
        string json,
        System.Version? authoritativeVersion)
    {
        using JsonDocument document = JsonDocument.Parse(json);

        string? edition =
            document.RootElement.TryGetProperty("edition", out JsonElement valueValue)
                ? valueValue.GetString()
                : null;

        PeldedexBuildKind build = edition switch
        {
            "demo" => PeldedexBuildKind.Demo,
            "full" => PeldedexBuildKind.Full,
            _ => throw new System.IO.InvalidDataException(
                "The edition file names neither the demo nor the full build."),
        };

        return new PeldedexPackageEdition(build, authoritativeVersion);
    }

    /// <summary>
    /// Whether installing <paramref name="package"/> retires
    /// <paramref name="installed"/>: same build compares versions, the paid
    /// build may replace the demo build at the same version, and the demo
    /// build may NEVER replace the paid one, at any version.
    /// </summary>
    public static bool Supersedes(
        PeldedexPackageEdition? package,
        PeldedexPackageEdition? installed)
    {
        // Nothing installed: any package may install.
        if (installed is null)
        {
            return true;
        }

        // The demo may never replace the paid build.
        if (package!.Build == PeldedexBuildKind.Demo
            && installed.Build == PeldedexBuildKind.Full)
        {
            return false;
        }

        if (package.Build == PeldedexBuildKind.Full
            && installed.Build == PeldedexBuildKind.Demo)
        {
            return package.Version >= installed.Version; // Graduation at equal version.
        }

        return package.Version > installed.Version;
    }
}
