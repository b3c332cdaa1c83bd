namespace Peldedex.Core.Ipc;

/// <summary>UI-language setting returned by Core.</summary>
/// <param name="Language">
/// Requested language code: <c>en</c>, <c>tr</c>, or <c>system</c> when Peldedex may
/// follow the local Core clock. An invalid saved setting is returned as
/// <see cref="Localization.UiLanguageSetting.English"/>.
/// </param>
public sealed record UiLanguageSettingResult(string Language);
