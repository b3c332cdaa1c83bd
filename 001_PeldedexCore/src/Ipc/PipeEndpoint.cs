/*
 * Holds the service's pipe name as a single shared constant.
 */
namespace Peldedex.Core.Ipc;

public static class PipeEndpoint
{
    public const string ServicePipeName = "Peldedex.Service.v1";
}
