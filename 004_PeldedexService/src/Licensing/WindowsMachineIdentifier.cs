using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Peldedex.Service.Licensing;

/// <summary>
/// This PC's identifier as Windows keeps it: the machine GUID Windows writes at setup. It survives
/// updates and reinstalls of Peldedex and differs on another PC. Empty when Windows holds none.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMachineIdentifier : IMachineIdentifier
{
    public string Read()
    {
        using var cryptography = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return (cryptography?.GetValue("MachineGuid") as string)?.Trim() ?? "";
    }
}
