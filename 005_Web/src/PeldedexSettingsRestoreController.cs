/*
 * Request records for inspecting or restoring Peldedex settings from a source, each with an
 * optional phrase and operation id.
 */
using Peldedex.Core.Backup.PeldedexSettings;

internal sealed record PeldedexSettingsInspectRequest(
    PeldedexSettingsSource Source,
    string? Phrase = null,
    Guid? OperationId = null);

internal sealed record PeldedexSettingsRestoreRequest(
    PeldedexSettingsSource Source,
    string? Phrase = null,
    IReadOnlyList<string>? Groups = null,
    Guid? OperationId = null);
