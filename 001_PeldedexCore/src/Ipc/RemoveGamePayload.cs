/*
 * Immutable request record pairing a profile id with a confirmation string.
 */
namespace Peldedex.Core.Ipc;

public sealed record RemoveGamePayload(Guid ProfileId, string Confirmation);
