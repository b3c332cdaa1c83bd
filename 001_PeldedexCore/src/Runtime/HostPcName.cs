/*
 * Exposes the local computer's name as reported by Environment.MachineName.
 */
namespace Peldedex.Core.Runtime;

public static class HostPcName
{
    public static string Current => Environment.MachineName;
}
