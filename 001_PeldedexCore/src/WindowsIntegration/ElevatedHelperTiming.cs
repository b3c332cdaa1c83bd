/*
 * Fixed timeout spans, in seconds, for elevated-helper work; each is a static readonly field, so
 * every user shares one value.
 */
using System;

namespace Peldedex.Core.WindowsIntegration;

public static class ElevatedHelperTiming
{
    public static readonly TimeSpan Approval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan FirewallOperation = TimeSpan.FromSeconds(50);
    public static readonly TimeSpan TemporaryEndpointProcess = TimeSpan.FromSeconds(55);
    public static readonly TimeSpan FirewallServiceRequest = TimeSpan.FromSeconds(130);
    public static readonly TimeSpan FirewallBrowserRequest = TimeSpan.FromSeconds(140);
}
