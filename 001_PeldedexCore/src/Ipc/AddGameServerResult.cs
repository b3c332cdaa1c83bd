/*
 * Carries the added server profile, plus an installation status and whether installation was
 * queued; both are unset by default.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record AddGameServerResult(
    ServerProfile Profile,
    GamePackageInstallationStatus? Installation = null,
    bool InstallationQueued = false);
