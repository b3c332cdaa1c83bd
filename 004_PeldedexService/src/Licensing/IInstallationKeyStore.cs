/*
 * Creates installation keys by name, opens them by name and provider with a nullable result, and
 * reads a machine identifier string.
 */
using System.Runtime.Versioning;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Licensing;

public interface IInstallationKeyStore
{
    IInstallationKey Create(string name);
    IInstallationKey? Open(string name, string provider);
}

public interface IMachineIdentifier
{
    string Read();
}
