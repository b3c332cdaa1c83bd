/*
 * Turns a resolved game adapter's prerequisite evaluation into user-facing library requirements,
 * and maps each prerequisite kind to a fixed installer recipe. Project runs the evaluator and
 * matches each evaluated item to its manifest definition by Id. It then looks up the recipe for
 * that definition's kind and picks a status message from three things: whether the item is
 * satisfied, whether a recipe exists, and the item's state. GetRecipe is static and is also used
 * by the Authenticode verifier to learn the exact file name an installer must have.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

/// <summary>
/// One fixed installer recipe. Download is the file to fetch and Information is the page shown to
/// users. FileName is the exact name the signature check requires, and IsMsi marks an MSI package
/// rather than an executable.
/// </summary>
internal sealed record ReviewedGameLibraryInstaller(
    string DisplayName,
    Uri Download,
    Uri Information,
    string FileName,
    bool IsMsi);

internal sealed class GameLibraryInstallationIncompleteException : InvalidOperationException
{
    public GameLibraryInstallationIncompleteException(string message, Exception? inner = null)
        : base(message, inner) { }
}

internal sealed class GameAdapterV2PrerequisiteInstaller
{
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    private readonly PeldedexPaths _paths;
    private readonly IGameLibraryInstallerTransport _transport;
    private readonly Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, GameAdapterV2PrerequisiteEvaluation> _evaluate;

    /// <summary>
    /// Wires in the Windows transport and an evaluator built over the same paths; the second
    /// constructor takes both as arguments so they can be replaced.
    /// </summary>
    internal GameAdapterV2PrerequisiteInstaller(PeldedexPaths paths)
        : this(
            paths,
            new WindowsGameLibraryInstallerTransport(),
            new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate)
    {
    }

    internal GameAdapterV2PrerequisiteInstaller(
        PeldedexPaths paths,
        IGameLibraryInstallerTransport transport,
        Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, GameAdapterV2PrerequisiteEvaluation> evaluate)
    {
        _paths = paths;
        _transport = transport;
        _evaluate = evaluate;
    }

    /// <summary>
    /// Only three kinds have a recipe. Any other kind yields null, which Project reports as having
    /// no automatic installer and VerifyInstaller turns into an InvalidDataException.
    /// </summary>
    internal static ReviewedGameLibraryInstaller? GetRecipe(GameAdapterPrerequisiteKind kind) => kind switch
    {
        GameAdapterPrerequisiteKind.Xinput13 => new ReviewedGameLibraryInstaller(
            "Microsoft DirectX End-User Runtime (XInput 1.3)",
            new Uri("https://download.microsoft.com/download/1/7/1/1718ccc4-6315-4d8e-9543-8e28a4e18c4c/dxwebsetup.exe"),
            new Uri("https://www.microsoft.com/en-us/download/details.aspx?id=35"), "dxwebsetup.exe", false),
        GameAdapterPrerequisiteKind.VcRedist14X64 => new ReviewedGameLibraryInstaller(
            "Microsoft Visual C++ v14 Redistributable (x64)",
            new Uri("https://aka.ms/vc14/vc_redist.x64.exe"),
            new Uri("https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist/"), "vc_redist.x64.exe", false),
        GameAdapterPrerequisiteKind.Xna40Msi => new ReviewedGameLibraryInstaller(
            "Microsoft XNA Framework Redistributable 4.0 Refresh",
            new Uri("https://download.microsoft.com/download/5/3/a/53a804c8-ec78-43cd-a0f0-2fb4d45603d3/xnafx40_redist.msi"),
            new Uri("https://www.microsoft.com/en-us/download/details.aspx?id=27598"), "xnafx40_redist.msi", true),
        _ => null
    };

    internal static IReadOnlyList<GameLibraryRequirement> Project(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile? resolved)
    {
        var compiled = resolved?.CompiledPackageV2;
        if (compiled is null) return [];
        var evaluation = new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate(resolved!);
        return evaluation.Items.Select(item =>
        {
            // SingleOrDefault throws if the manifest lists two prerequisites with the same Id. An
            // Id with no definition gets no recipe and keeps the evaluator's display name.
            var definition = compiled.Manifest.Prerequisites.SingleOrDefault(value => value.Id == item.Id);
            var recipe = definition is null ? null : GetRecipe(definition.Kind);
            // Messages are chosen in order. A satisfied item is Available; otherwise no recipe
            // means no automatic install. A recipe with any state other than Unavailable means
            // installation is refused. Only a recipe plus Unavailable promises an installer run.
            return new GameLibraryRequirement(
                item.Id,
                recipe?.DisplayName ?? item.DisplayName,
                item.IsSatisfied,
                recipe is not null,
                recipe?.Information.AbsoluteUri,
                item.IsSatisfied
                    ? "Available."
                    : recipe is null
                        ? "Required package file is missing or could not be verified. No reviewed automatic installer is available; review the signed package requirements."
                        : item.State != GameAdapterV2PrerequisiteState.Unavailable
                            ? "Required library could not be trusted. Automatic installation was refused; review the official library page."
                            : "Required library is missing. Add, Install or Start will try its reviewed installer; complete Windows approval and installer dialogs.");
        }).ToArray();
    }

    /// <summary>
    /// Builds text like "Name: reason Official download: &lt;page&gt;", pointing at the information
    /// page rather than the direct download.
    /// </summary>
    private static GameLibraryInstallationIncompleteException Missing(
        string name,
        ReviewedGameLibraryInstaller? recipe,
        string reason,
        Exception? inner = null) =>
        new(name + ": " + reason + (recipe is null ? string.Empty : " Official download: " + recipe.Information.AbsoluteUri), inner);
}
