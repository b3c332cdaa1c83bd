/*
 * Declares a record that pairs a read payload with its kind label, plus enums for unavailability
 * causes and probe boundary state; Unknown and Unusable are the zero-value defaults.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Peldedex.Core;
using Peldedex.Core.Discord;
using Peldedex.Core.GameServers;

namespace Peldedex.Service;

internal sealed record RemotePortalStreamRead(
    byte[] Payload,
    string Kind);

internal enum RemotePortalExternalUnavailableCause
{
    Unknown,
    TargetPolicyUnavailable,
    StreamSocketsUnavailable,
    NonceRuntimeUnavailable,
    EchoSocketUnavailable,
}

internal enum ProbeSourceBoundaryState
{
    Unusable,
    Absent,
    Present,
}
