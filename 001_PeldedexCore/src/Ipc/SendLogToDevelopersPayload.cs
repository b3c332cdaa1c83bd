using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// The description an actor gives when asking the service to send its log to the developers.
/// </summary>
public sealed record SendLogToDevelopersPayload([property: JsonRequired] string Description);
