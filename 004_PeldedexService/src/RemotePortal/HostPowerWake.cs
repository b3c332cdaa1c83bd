using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Power;
using Peldedex.Service.HostPower;

namespace Peldedex.Service.RemotePortal;

/// <summary>Reads host wake-capability facts by invoking <c>powercfg /devicequery wake_armed</c> through an <see cref="IPowerCfgRunner"/>.</summary>
internal sealed class PowerCfgNetworkWakeReader : INetworkWakeReader
{
    private readonly IPowerCfgRunner _powerCfg;

    public PowerCfgNetworkWakeReader(IPowerCfgRunner powerCfg)
    {
        _powerCfg = powerCfg;
    }

    public async Task<NetworkWakeState> ReadAsync(string adapterDescription, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(adapterDescription)) return NetworkWakeState.Unknown;
        try
        {
            var result = await _powerCfg.RunAsync(new[] { "/devicequery", "wake_armed" }, cancellationToken).ConfigureAwait(false);
            if (result.ExitCode != 0) return NetworkWakeState.Unknown;
            return Parse(result.StandardOutput, adapterDescription);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is rethrown; any other failure reports Unknown.
            return NetworkWakeState.Unknown;
        }
    }

    internal static NetworkWakeState Parse(string output, string adapterDescription)
    {
        // TrimEntries also strips the carriage return left by CRLF output, so each line is
        // compared whole and case-insensitively; a line that merely contains the description does
        // not count.
        var armed = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(line => line.Equals(adapterDescription.Trim(), StringComparison.OrdinalIgnoreCase));
        // A successful run that does not list the adapter yields NotAllowed, distinct from
        // Unknown, which covers blank input, nonzero exits and errors.
        return armed ? NetworkWakeState.Allowed : NetworkWakeState.NotAllowed;
    }
}

/// <summary>Reads the host's primary wake-capable adapter via the IP-helper resolver.</summary>
internal sealed class HostWakeAdapterReader : IWakeAdapterReader
{
    public (string Name, string Description, string HardwareAddress, bool IsWireless)? Read()
    {
        ManagedPortsHostAdapter? adapter = HostNetworkAdapterResolver.TryDescribe(null);
        return adapter is null ? null : (adapter.Name, adapter.Description, adapter.HardwareAddress, adapter.IsWireless);
    }
}
