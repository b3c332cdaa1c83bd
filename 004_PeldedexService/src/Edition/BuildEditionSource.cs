using Peldedex.Core.Edition;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Edition;

/// <summary>
/// Build-time edition source: <see cref="PeldedexBuild.IsDemo"/> set → Demo, otherwise Full.
/// Reads <see cref="PeldedexPaths.DemoTestSettingsPath"/> for optional test overrides
/// (<c>TestMinutesPerStart</c>).
/// </summary>
public sealed class BuildEditionSource : IEditionSource
{
    private readonly PeldedexPaths _paths;
    private readonly bool _demoBuild;
    private readonly AtomicJsonStore _json;

    public BuildEditionSource(PeldedexPaths paths, bool demoBuild)
    {
        _paths = paths;
        _demoBuild = demoBuild;
        _json = new AtomicJsonStore();
    }

    /// <summary>
    /// Takes the edition from the compile-time PeldedexBuild.IsDemo flag.
    /// </summary>
    public BuildEditionSource(PeldedexPaths paths)
        : this(paths, PeldedexBuild.IsDemo)
    {
    }

    public async Task<EditionSourceAnswer> ReadAsync(CancellationToken cancellationToken)
    {
        // Full builds skip the test settings file entirely and report no minute value.
        if (!_demoBuild)
        {
            return new EditionSourceAnswer(
                PeldedexEditionKind.Full,
                null,
                "Full build (no licence check yet)");
        }

        int? testMinutes = null;
        try
        {
            // Only InvalidDataException is swallowed; cancellation and any other read failure
            // reach the caller.
            var settings = await _json.ReadAsync<DemoTestSettings>(_paths.DemoTestSettingsPath, cancellationToken)
                .ConfigureAwait(false);
            // A null settings object leaves testMinutes null, so no test override is passed on.
            testMinutes = settings?.TestMinutesPerStart;
        }
        catch (InvalidDataException)
        {
            // A malformed test override must not break startup; default cap applies.
        }

        return new EditionSourceAnswer(
            PeldedexEditionKind.Demo,
            testMinutes,
            "Demo build",
            limitReason: PeldedexLimitReason.DemoBuild);
    }
}
