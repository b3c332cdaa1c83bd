/*
 * Maps an adapter package's declared prerequisites to fixed Microsoft installers, reports their
 * status, and installs the missing ones. GetRecipe turns a prerequisite kind into a download
 * recipe, or null when none exists. Project builds status rows from an evaluation but never
 * installs anything. EnsureAsync evaluates, installs each item whose state is Unavailable through
 * InstallAsync while holding a process-wide gate, then evaluates again and fails if anything is
 * still unsatisfied. Steam client library kinds are skipped throughout, and the verifier in the
 * other file takes its expected installer file names from GetRecipe.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.SteamCmd;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Reviewed Microsoft installer for a Game Adapter prerequisite. Microsoft's
/// Visual C++ 14 Redistributable supplies the native runtime, Microsoft's
/// XNA Framework Redistributable 4.0 Refresh supplies the managed graphics
/// runtime, and Microsoft's DirectX End-User Runtime Web Installer supplies
/// XInput 1.3.
/// </summary>
internal sealed record ReviewedGameLibraryInstaller(
    string DisplayName,
    Uri Download,
    Uri Information,
    string FileName,
    bool IsMsi);

/// <summary>
/// Signals that a prerequisite is still unsatisfied. Missing builds the message. Because it derives
/// from InvalidOperationException, callers that catch that base type also catch it.
/// </summary>
internal sealed class GameLibraryInstallationIncompleteException : InvalidOperationException
{
    public GameLibraryInstallationIncompleteException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

internal sealed class GameAdapterV2PrerequisiteInstaller
{
    /// <summary>
    /// Being static, the gate is shared by every instance in the process. With a count of 1, only
    /// one EnsureAsync body runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    private static readonly Uri VisualCppInformation = new(
        "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist/");
    private readonly PeldedexPaths _paths;
    private readonly IGameLibraryInstallerTransport _transport;
    /// <summary>
    /// The evaluation is injected so callers can replace it. The short constructor binds it to
    /// GameAdapterV2PrerequisiteEvaluator.Evaluate.
    /// </summary>
    private readonly Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, GameAdapterV2PrerequisiteEvaluation> _evaluate;
    private readonly ISteamCmdExecutableVerifier _steamCmdLibraryVerifier;

    /// <summary>
    /// Production wiring: the Windows download and run transport plus the real evaluator, both
    /// built over the same paths.
    /// </summary>
    internal GameAdapterV2PrerequisiteInstaller(PeldedexPaths paths)
        : this(paths, new WindowsGameLibraryInstallerTransport(),
            new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate)
    {
    }

    internal GameAdapterV2PrerequisiteInstaller(
        PeldedexPaths paths,
        IGameLibraryInstallerTransport transport,
        Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, GameAdapterV2PrerequisiteEvaluation> evaluate,
        ISteamCmdExecutableVerifier? steamCmdLibraryVerifier = null)
    {
        _paths = paths;
        _transport = transport;
        _evaluate = evaluate;
        // A null verifier argument falls back to the Windows implementation.
        _steamCmdLibraryVerifier = steamCmdLibraryVerifier
            ?? new WindowsSteamCmdExecutableVerifier();
    }

    /// <summary>
    /// Builds a new record on every call. Kinds without a case return null, which both Project and
    /// EnsureAsync read as "no automatic installer". Only the XNA recipe has IsMsi set to true.
    /// </summary>
    internal static ReviewedGameLibraryInstaller? GetRecipe(
        GameAdapterPrerequisiteKind kind)
    {
        var visualCppX64 = new ReviewedGameLibraryInstaller(
            "Microsoft Visual C++ v14 Redistributable (x64)",
            new Uri("https://aka.ms/vc14/vc_redist.x64.exe"),
            VisualCppInformation,
            "vc_redist.x64.exe",
            false);
        return kind switch
        {
            GameAdapterPrerequisiteKind.WindowsVisualCppX64 => visualCppX64,
            GameAdapterPrerequisiteKind.WindowsVisualCppX86 =>
                new ReviewedGameLibraryInstaller("Microsoft Visual C++ v14 Redistributable (x86)",
                    new Uri("https://aka.ms/vc14/vc_redist.x86.exe"),
                    VisualCppInformation, "vc_redist.x86.exe", false),
            GameAdapterPrerequisiteKind.WindowsXnaFramework40X86 =>
                new ReviewedGameLibraryInstaller(
                    "Microsoft XNA Framework Redistributable 4.0 Refresh",
                    new Uri("https://download.microsoft.com/download/5/3/a/53a804c8-ec78-43cd-a0f0-2fb4d45603d3/xnafx40_redist.msi"),
                    new Uri("https://www.microsoft.com/en-us/download/details.aspx?id=27598"),
                    "xnafx40_redist.msi",
                    true),
            GameAdapterPrerequisiteKind.WindowsSystemFile =>
                new ReviewedGameLibraryInstaller(
                    "Microsoft DirectX End-User Runtime (XInput 1.3)",
                    new Uri("https://download.microsoft.com/download/1/7/1/1718ccc4-6315-4d8e-9543-8e28a4e18c4c/dxwebsetup.exe"),
                    new Uri("https://www.microsoft.com/en-us/download/details.aspx?id=35"),
                    "dxwebsetup.exe",
                    false),
            _ => null
        };
    }

    internal static IReadOnlyList<GameLibraryRequirement> Project(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        // A null profile, or one without a compiled package, gives an empty list instead of an
        // exception.
        var compiled = resolved?.CompiledPackageV2;
        if (compiled is null)
        {
            return [];
        }
        // Runs with CancellationToken.None, so the status projection cannot be cancelled.
        return new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate(
                resolved!,
                CancellationToken.None)
            .Items
            .Select(item =>
            {
                // Items are matched to manifest definitions by Id. SingleOrDefault throws if two
                // definitions share an Id, and yields null if none matches.
                var definition = compiled.Manifest.Prerequisites
                    .SingleOrDefault(value => value.Id == item.Id);
                var recipe = definition is null ? null : GetRecipe(definition.Kind);
                // Steam client library kinds are always marked automatic and have no information
                // link, because another step supplies them.
                if (definition?.Kind is GameAdapterPrerequisiteKind.SteamCmdClientLibraries64
                    or GameAdapterPrerequisiteKind.SteamCmdClientLibraries32)
                {
                    return new GameLibraryRequirement(
                        item.Id,
                        item.DisplayName,
                        item.IsSatisfied,
                        true,
                        null,
                        item.IsSatisfied
                            ? "Available."
                            : "Install, update and Start copy Peldedex's current Steam client libraries next to the server.");
                }

                // Example: a missing XNA item with state Unavailable finds its recipe. It shows
                // the recipe's display name, is marked automatic, gets the recipe's information
                // page, and receives the "Required library is missing" message. The same item in
                // any other unsatisfied state gets the "could not be trusted" message instead.
                return new GameLibraryRequirement(
                    item.Id,
                    recipe?.DisplayName ?? item.DisplayName,
                    item.IsSatisfied,
                    recipe is not null,
                    recipe?.Information.AbsoluteUri,
                    item.IsSatisfied ? "Available." :
                        recipe is null ? "Required package file is missing or could not be verified. No reviewed automatic installer is available; review the signed package requirements." :
                        item.State != GameAdapterV2PrerequisiteState.Unavailable
                            ? "Required library could not be trusted. Automatic installation was refused; review the official library page."
                            : "Required library is missing. Add, Install or Start will try its reviewed installer; complete Windows approval and installer dialogs.");
            })
            .ToArray();
    }

    /// <summary>
    /// Installs each missing prerequisite of the selected package through its reviewed installer,
    /// one installation at a time on this PC, then evaluates again. A prerequisite without a
    /// reviewed installer, present but untrusted, or still missing afterwards fails the call. The
    /// Steam client libraries are left to Install, update and Start.
    /// </summary>
    internal async Task EnsureAsync(ResolvedGameAdapterRuntimeProfile runtimeProfile, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(runtimeProfile);
        // This check runs before the gate is taken, so a failure here never holds the semaphore.
        var package = runtimeProfile.CompiledPackageV2
            ?? throw new InvalidDataException("Game libraries require the server's signed adapter package.");
        // If WaitAsync is cancelled it throws before the try block begins. That way Release runs
        // only after a successful wait.
        await InstallGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The evaluation is taken once, so installing one item does not change which items
            // this loop visits.
            foreach (var item in _evaluate(runtimeProfile, token).Items.Where(static item => !item.IsSatisfied))
            {
                // Cancellation is checked between items, but not inside a running installer step.
                token.ThrowIfCancellationRequested();
                var definition = package.Manifest.Prerequisites.SingleOrDefault(value => value.Id == item.Id);
                if (definition?.Kind is GameAdapterPrerequisiteKind.SteamCmdClientLibraries32
                    or GameAdapterPrerequisiteKind.SteamCmdClientLibraries64)
                {
                    continue;
                }
                var recipe = definition is null ? null : GetRecipe(definition.Kind);
                if (recipe is null)
                {
                    throw Missing(item.DisplayName, null, "No reviewed automatic installer is available.");
                }
                // Any state other than Unavailable means the library is present but failed
                // verification. The loop throws at once instead of reinstalling, and later items
                // are not attempted.
                if (item.State != GameAdapterV2PrerequisiteState.Unavailable)
                {
                    throw Missing(recipe.DisplayName, recipe, "The installed library could not be trusted, so Peldedex did not reinstall it.");
                }
                // The null-forgiving operator holds here because a non-null recipe implies a
                // non-null definition.
                await InstallAsync(recipe, definition!.Kind, token).ConfigureAwait(false);
            }
            // The second evaluation ignores Steam kinds. An item with no matching definition has a
            // null Kind, which passes the "is not" pattern, so it is still reported.
            var remaining = _evaluate(runtimeProfile, token).Items.FirstOrDefault(item => !item.IsSatisfied
                && package.Manifest.Prerequisites.SingleOrDefault(value => value.Id == item.Id)?.Kind
                    is not (GameAdapterPrerequisiteKind.SteamCmdClientLibraries32 or GameAdapterPrerequisiteKind.SteamCmdClientLibraries64));
            if (remaining is not null)
            {
                var recipe = package.Manifest.Prerequisites.SingleOrDefault(value => value.Id == remaining.Id) is { } definition
                    ? GetRecipe(definition.Kind)
                    : null;
                // The recipe's display name and download page are preferred over the evaluator's
                // name when a recipe exists.
                throw Missing(recipe?.DisplayName ?? remaining.DisplayName, recipe, "It is still missing after its installer finished.");
            }
        }
        finally
        {
            InstallGate.Release();
        }
    }

    /// <summary>
    /// Downloads into a fresh folder, verifies and runs one reviewed installer. Exit codes 0, 1638
    /// (already installed), 1641 and 3010 (restart needed) count as installed.
    /// </summary>
    private async Task InstallAsync(ReviewedGameLibraryInstaller recipe, GameAdapterPrerequisiteKind kind, CancellationToken token)
    {
        // Each attempt gets its own folder, named by a GUID in N format (32 hex digits, no
        // hyphens). A leftover file from an earlier attempt therefore never collides with a new
        // one.
        var directory = _paths.ResolveRootRelative($"Data/State/GameLibraries/{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, recipe.FileName);
        try
        {
            int exitCode;
            try
            {
                // The steps run in a fixed order: download, then Verify against the kind, then
                // run. If Verify throws, the downloaded file is never executed.
                await _transport.DownloadAsync(recipe, path, token).ConfigureAwait(false);
                _transport.Verify(path, kind);
                exitCode = await _transport.RunAsync(recipe, path, token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Every failure except cancellation is wrapped with the installer's name, while
                // cancellation propagates unchanged.
                throw Missing(recipe.DisplayName, recipe, "The reviewed installer could not be downloaded, verified or run.", exception);
            }
            // Example: exit code 3010 passes, while 1603 throws with the message "The installer
            // ended with code 1603."
            if (exitCode is not (0 or 1638 or 1641 or 3010))
            {
                throw Missing(recipe.DisplayName, recipe, $"The installer ended with code {exitCode}.");
            }
        }
        finally
        {
            try
            {
                // The recursive delete runs whether the install succeeded or threw.
                Directory.Delete(directory, true);
            }
            catch (IOException)
            {
                // A running or locked installer file is left for the next attempt's fresh folder.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Produces "name: reason", followed by " Official download: " and the recipe's information
    /// page when a recipe is given. The inner exception, if any, is kept.
    /// </summary>
    private static GameLibraryInstallationIncompleteException Missing(
        string name,
        ReviewedGameLibraryInstaller? recipe,
        string reason,
        Exception? inner = null)
    {
        return new GameLibraryInstallationIncompleteException(
            name + ": " + reason +
            (recipe is null ? string.Empty : " Official download: " + recipe.Information.AbsoluteUri),
            inner);
    }
}
