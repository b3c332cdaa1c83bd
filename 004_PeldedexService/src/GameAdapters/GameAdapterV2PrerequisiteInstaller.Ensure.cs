using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

internal sealed partial class GameAdapterV2PrerequisiteInstaller
{
    /// <summary>Exit codes of a reviewed installer that mean the library is now in place (3010: a
    /// restart completes it; 1638: a newer version was already installed).</summary>
    private static readonly int[] AcceptedExitCodes = [0, 1638, 3010];

    /// <summary>
    /// Puts every missing prerequisite of the server's package in place, one installer at a time
    /// across the process: a Microsoft library through its reviewed installer (downloaded to a
    /// fresh file, verified, then run), Steam's client libraries by copying Valve-signed files
    /// from the portable SteamCMD next to the declared executable. A library that is still missing
    /// afterwards throws <see cref="GameLibraryInstallationIncompleteException"/>.
    /// </summary>
    internal async Task EnsureAsync(ResolvedGameAdapterRuntimeProfile resolved, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        if (resolved.CompiledPackageV2 is not { } compiled)
            return;
        await InstallGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var item in _evaluate(resolved, cancellationToken).Items.Where(static item => !item.IsSatisfied))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var definition = compiled.Manifest.Prerequisites.SingleOrDefault(value => value.Id == item.Id)
                    ?? throw Missing(item.DisplayName, null, "The signed package does not declare this library.");
                if (definition.Kind is GameAdapterPrerequisiteKind.SteamCmdClientLibraries64 or GameAdapterPrerequisiteKind.SteamCmdClientLibraries32)
                {
                    CopySteamClientLibraries(definition);
                    continue;
                }

                var recipe = GetRecipe(definition.Kind)
                    ?? throw Missing(item.DisplayName, null, "No reviewed automatic installer is available.");
                await RunInstallerAsync(recipe, definition.Kind, cancellationToken).ConfigureAwait(false);
            }

            if (_evaluate(resolved, cancellationToken).Items.FirstOrDefault(static item => !item.IsSatisfied) is { } still)
            {
                var definition = compiled.Manifest.Prerequisites.SingleOrDefault(value => value.Id == still.Id);
                var recipe = definition is null ? null : GetRecipe(definition.Kind);
                throw Missing(recipe?.DisplayName ?? still.DisplayName, recipe, "It is still not available after its installation finished.");
            }
        }
        finally
        {
            InstallGate.Release();
        }
    }

    private async Task RunInstallerAsync(ReviewedGameLibraryInstaller recipe, GameAdapterPrerequisiteKind kind, CancellationToken cancellationToken)
    {
        var directory = _paths.ResolveRootRelative("Data/Temp/GameLibraries/" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var file = Path.Combine(directory, recipe.FileName);
            int exitCode;
            try
            {
                await _transport.DownloadAsync(recipe, file, cancellationToken).ConfigureAwait(false);
                _transport.Verify(file, kind);
                exitCode = await _transport.RunAsync(recipe, file, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not (OperationCanceledException or GameLibraryInstallationIncompleteException))
            {
                throw Missing(recipe.DisplayName, recipe, "Its reviewed installer could not be downloaded, verified or run.", exception);
            }

            if (!AcceptedExitCodes.Contains(exitCode))
                throw Missing(recipe.DisplayName, recipe, $"Its installer ended with exit code {exitCode}.");
        }
        finally
        {
            try { Directory.Delete(directory, recursive: true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Copies Steam's client libraries of the declared bitness from the portable SteamCMD folder
    /// into the folder of the declared executable. Each file is checked against Valve's signature
    /// before it is copied.
    /// </summary>
    private void CopySteamClientLibraries(GameAdapterPrerequisiteDefinition definition)
    {
        string[] names = definition.Kind == GameAdapterPrerequisiteKind.SteamCmdClientLibraries64
            ? ["steamclient64.dll", "tier0_s64.dll", "vstdlib_s64.dll"]
            : ["steamclient.dll", "tier0_s.dll", "vstdlib_s.dll"];
        var source = _paths.ResolveRootRelative("Runtime/SteamCMD");
        var target = Path.GetDirectoryName(_paths.ResolveRootRelative(definition.PathOrFileName))
            ?? throw Missing(definition.DisplayName, null, "Its install folder is not valid.");
        foreach (var name in names)
        {
            var file = Path.Combine(source, name);
            if (!File.Exists(file))
                throw Missing(definition.DisplayName, null, "SteamCMD has not placed " + name + " yet. Install, update and Start fetch it.");
            try
            {
                _steamCmdLibraryVerifier.Verify(file);
                Directory.CreateDirectory(target);
                File.Copy(file, Path.Combine(target, name), overwrite: true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw Missing(definition.DisplayName, null, name + " could not be verified or copied.", exception);
            }
        }
    }
}
