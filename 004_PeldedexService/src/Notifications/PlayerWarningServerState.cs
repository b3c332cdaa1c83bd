/*
 * Immutable record pairing a running flag with an optional player count.
 */
using Peldedex.Core.Notifications;

namespace Peldedex.Service.Notifications;

internal sealed record PlayerWarningServerState(bool Running, int? KnownPlayerCount);
