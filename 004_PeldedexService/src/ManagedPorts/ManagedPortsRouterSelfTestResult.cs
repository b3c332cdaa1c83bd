/*
 * Pass or fail outcome of a router self-test, with detail text.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed record ManagedPortsRouterSelfTestResult(
    bool Passed,
    string Detail);
