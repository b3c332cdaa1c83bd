using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Describes one editable server setting the desktop can render and submit back to the game package.
/// Mirrors the machine-readable <c>Peldedex Setting:</c> rows that the bootstrap prints, plus the
/// package-declared editable fields contributed through the setup schema.
/// </summary>
/// <param name="Id">Symbolic identifier sent back with <c>SaveSettings</c>.</param>
/// <param name="DisplayName">Player-facing label the bootstrap would print.</param>
/// <param name="HelpText">Optional player-facing sentence describing what the setting changes.</param>
/// <param name="Kind">Value semantics; drives the editor shape (check box, stepper, or password field).</param>
/// <param name="Value">The setting's current value.</param>
/// <param name="Minimum">Inclusive lower bound for numeric kinds; <see langword="null"/> when unbounded.</param>
/// <param name="Maximum">Inclusive upper bound for numeric kinds; <see langword="null"/> when unbounded.</param>
/// <param name="CanEdit">
/// <see langword="false"/> when the package authority must not change this setting right
/// now (for example the runtime is active and the package requires a stopped server first).
/// </param>
/// <param name="DisabledReason">Player-facing explanation accompanying <paramref name="CanEdit"/> =
/// <see langword="false"/>; <see langword="null"/> when the setting is editable.</param>
/// <param name="IsPassword">
/// When <see langword="true"/> the setting value is a secret (such as an RCON password) that
/// UI clients should present in a masked form while still being submitted back verbatim on save.
/// </param>
public sealed record EditableServerSetting(
    string Id,
    string DisplayName,
    string HelpText,
    GamePackageSetupFieldKind Kind,
    string Value,
    int? Minimum,
    int? Maximum,
    bool CanEdit,
    string? DisabledReason,
    bool IsPassword = false)
{
    /// <summary>
    /// Optional bounded set of valid Text values suitable for a dropdown. Empty means freeform Text.
    /// </summary>
    public IReadOnlyList<GameAdapterSettingChoice>? Choices { get; init; }

    /// <summary>
    /// When a build believes having Choices means closed values, setting this true keeps that exact
    /// behavior. Omitted or false leaves Text fields freeform and uses Choices as examples.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ChoicesOnly { get; init; }

    /// <summary>
    /// True when Kind is Integer and the value represents a TCP/UDP port (for example server.port).
    /// Lets clients validate 1..65535; totally optional for older snapshots.
    /// </summary>
    public bool IsNetworkPort { get; init; }

    /// <summary>
    /// True when the row comes from the package-declared setup schema merged into GetSettings.
    /// False for legacy desktop fallbacks still synthesized from bootstrap refresh.
    /// </summary>
    public bool IsPackageDeclared { get; init; }

    /// <summary>
    /// The package's labels for a Boolean setting's true and false values; null when it declares none.
    /// </summary>
    public string? TrueLabel { get; init; }

    public string? FalseLabel { get; init; }

    /// <summary>True when the value is a package-declared map list.</summary>
    public bool IsMapList { get; init; }

    /// <summary>The Steam app whose Workshop maps a map-list setting takes; null for other settings.</summary>
    public uint? WorkshopMapsAppId { get; init; }
}
