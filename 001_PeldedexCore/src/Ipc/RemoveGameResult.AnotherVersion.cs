namespace Peldedex.Core.Ipc;

/// <summary>Result of a confined removal; ports never reopen by themselves.</summary>
public sealed record RemoveGameResult(
    Guid ProfileId,
    string DisplayName,
    bool DeletedPermanently,
    int DeletedPathCount,
    bool FirewallRulesStillRequireRemoval,
    string QuarantineDirectory = "",
    string Recoverability = "Permanent deletion has no Peldedex recovery quarantine; restore only from an independent backup.");
