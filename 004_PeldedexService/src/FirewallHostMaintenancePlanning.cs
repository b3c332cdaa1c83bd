/*
 * Declares network profile flags that combine bitwise; for example, Domain combined with Public
 * gives 5, and None is 0.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

[Flags]
internal enum FirewallNetworkProfileMask
{
    None = 0,
    Domain = 1,
    Private = 2,
    Public = 4,
}
