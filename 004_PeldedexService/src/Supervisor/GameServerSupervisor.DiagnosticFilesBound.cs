namespace Peldedex.Service.Supervisor;

// GameServerSupervisor.cs's bound, which GameServerSupervisor.DiagnosticFiles.cs (in the build for
// DescribeDownloadAsync) reads while GameServerSupervisor.cs is still left out. This file goes when
// GameServerSupervisor.cs comes in.
internal sealed partial class GameServerSupervisor
{
    internal const int MaximumTrackedPlayerIdentities = 256;
}
