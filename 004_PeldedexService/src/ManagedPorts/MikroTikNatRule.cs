using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// A forwarding rule exactly as its DNAT entry stores it on a MikroTik device.
/// </summary>
/// <param name="Id">
/// The device's own handle for the entry.
/// </param>
/// <remarks>
/// An entry has no application name beyond a free-text comment, which is the only place the owning
/// application is kept.
/// </remarks>
internal sealed record MikroTikNatRule(
  string Id,
  string Protocol,
  int DestinationStartPort,
  int DestinationEndPort,
  string TargetIp,
  int ToPort,
  string Comment,
  bool Enabled)
  {
    /// <summary>
    /// An empty comment becomes "Port 8080" for an entry with destination start port 8080. Any
    /// protocol other than exactly "udp" is read as TCP. Id and ToPort are not carried over.
    /// </summary>
    internal ManagedPortRule ToManagedRule() => new(
      Comment.Length == 0 ? $"Port {DestinationStartPort}" : Comment,
      DestinationStartPort,
      DestinationEndPort,
      Protocol == "udp" ? NetworkProtocol.Udp : NetworkProtocol.Tcp,
      TargetIp,
      Enabled);
  }
