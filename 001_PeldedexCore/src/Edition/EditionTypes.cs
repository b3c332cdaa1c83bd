/*
 * Enums for the build kind, edition, licence state and limit reason, and string ids for held-back
 * features. Each enum's first member is 0 and so its default: Full, NotApplicable and None.
 */
namespace Peldedex.Core.Edition;

public enum PeldedexBuildKind
{
    Full,
    Demo,
}

/// <summary>
/// Kept apart from PeldedexBuildKind, though the values match (Full 0, Demo 1), so a cast maps one
/// onto the other.
/// </summary>
public enum PeldedexEditionKind
{
    Full,
    Demo,
}

public enum PeldedexLicenceState
{
    NotApplicable,
    NotActivated,
    FirstLicence,
    Licensed,
    Refused,
    Expired,
}

public enum PeldedexLimitReason
{
    None,
    DemoBuild,
    NoLicence,
    WorldsLimit,
}

/// <summary>
/// Ids are lowercase words joined by hyphens. As consts they are compiled into callers, and a
/// changed value no longer equals text saved with the old one.
/// </summary>
public static class HeldBackFeatureIds
{
    public const string MoreThanOneGame = "more-than-one-game";
    public const string ServersStayUp = "servers-stay-up";
    public const string GameUpdates = "game-updates";
    public const string GameUpdateChecks = "game-update-checks";
    public const string AdministratorApproval = "administrator-approval";
    public const string OffsiteBackups = "offsite-backups";
    public const string Discord = "discord";
    public const string RemotePortal = "remote-portal";
    public const string WeeklyDigestAndEmail = "weekly-digest-and-email";
    public const string PeldedexSettingsBackup = "peldedex-settings-backup";
    public const string DuplicateServer = "duplicate-server";
}
