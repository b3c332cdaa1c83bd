using System;

namespace Peldedex.Service.ManagedPorts;

/// <summary>A gateway's port-mapping control URL and the service type it answers to.</summary>
internal sealed record UpnpIgdDevice(Uri ControlUrl, string ServiceType);
