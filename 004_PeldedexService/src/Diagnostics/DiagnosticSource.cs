/*
 * Where a diagnostic comes from, with explicit values; Unknown is 0, the default.
 */
namespace Peldedex.Service.Diagnostics;

internal enum DiagnosticSource
{
    Unknown = 0,
    Feedback = 1,
    RemotePortal = 2,
    ManagedPorts = 3,
    Discord = 4,
    ProfileSecrets = 5,
    ServiceLog = 6,
    Preview = 7,
    OffsiteBackups = 8,
    Email = 9,
    PeldedexSettings = 10
}
