namespace Peldedex.Service.ManagedPorts;

/// <summary>A logged-in LuCI session: the router's origin and the ubus session id.</summary>
internal sealed record OpenWrtLuciSession(Uri Origin, string Sid)
{
    /// <summary>Null until one call succeeds; after that, every call goes only to this path.</summary>
    internal string? UbusPath { get; set; }
}
