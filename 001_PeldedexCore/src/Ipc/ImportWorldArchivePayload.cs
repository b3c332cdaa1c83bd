/*
 * Immutable request record whose two settings fields default to null when omitted.
 */
namespace Peldedex.Core.Ipc;

public sealed record ImportWorldArchivePayload(
    Guid ProfileId,
    string ArchivePath,
    string? SettingsSuggestionToken = null,
    IReadOnlyList<string>? ApplySettingIds = null);
