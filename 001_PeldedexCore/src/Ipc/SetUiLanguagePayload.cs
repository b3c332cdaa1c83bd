namespace Peldedex.Core.Ipc;

/// <summary>Explicit request to save the requested UI language.</summary>
/// <param name="Language">
/// Requested language code: <c>en</c> or <c>tr</c> at a fixed translation, or
/// <c>system</c> to let Peldedex follow the Core clock's <c>Europe/London</c> or <c>TRT</c> zone.
/// </param>
public sealed record SetUiLanguagePayload(
    string Language);
