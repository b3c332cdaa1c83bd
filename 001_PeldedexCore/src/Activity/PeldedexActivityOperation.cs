/*
 * Lists the kinds of operation an activity item can record, from server lifecycle steps to host
 * and network tasks; explicit values fix each member's number, from 0 through 21.
 */
namespace Peldedex.Core.Activity;

public enum PeldedexActivityOperation
{
    ServerBackup = 0,
    ServerRestore = 1,
    WorldImport = 2,
    WorldExport = 3,
    ServerUpdate = 4,
    ServerInstall = 5,
    ServerStart = 6,
    ServerStop = 7,
    ServerRestart = 8,
    ServerSettings = 9,
    ServerRemove = 10,
    WindowsFirewall = 11,
    ExternalPortTest = 12,
    ScheduleOverride = 13,
    RemotePortal = 14,
    Discord = 15,
    PeldedexUpdate = 16,
    HostMaintenance = 17,
    HostPower = 18,
    Diagnostics = 19,
    ServerOrder = 20,
    Satellite = 21
}
