using System.Text.Json;

namespace Peldedex.Core.Serialization;

/// <summary>
/// The shared JSON options for the pipe, stores and manifests: camelCase names, matched without
/// regard to case, and enums written as their numbers, which is how the pipe carries them.
/// </summary>
public static class PeldedexJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
