/*
 * Holds one settings group's captured JSON, with secrets kept optional.
 */
namespace Peldedex.Service.PeldedexSettings;

using System.Text.Json;

internal sealed record CapturedSettingsGroup(JsonElement Plain, JsonElement? Secrets);
