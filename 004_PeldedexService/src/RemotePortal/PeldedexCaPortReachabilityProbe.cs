/*
 * Defines the data a port reachability probe exchanges: port checks carrying a nonce, per-port
 * replies with optional latency and the observed IPv4 address, plus an exception carrying a
 * failure kind.
 */
using Peldedex.Service.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Service.RemotePortal;

internal sealed record PeldedexCaPortCheck(string Protocol, int Port, string Nonce);

internal sealed record PeldedexCaPortResult(string Protocol, int Port, string Reply, int? LatencyMs);

internal sealed record PeldedexCaProbeResponse(string ObservedIpv4, IReadOnlyList<PeldedexCaPortResult> Results);

internal sealed class PeldedexCaProbeException(PeldedexCaProbeFailure failure, string message, Exception? innerException)
	: Exception(message, innerException)
{
	public PeldedexCaProbeFailure Failure { get; } = failure;
	/// <summary>
	/// Set only in an object initializer at construction; stays null unless the thrower supplies a
	/// delay.
	/// </summary>
	public TimeSpan? RetryAfter { get; init; }
}
