/*
 * One named port check: protocol, port, expected found result. Meaningful defaults to true.
 */
namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Configuration;

internal readonly record struct PeldedexCaPortCheck(string Name, NetworkProtocol Protocol, int Port, bool ExpectedFound, bool Meaningful = true);
