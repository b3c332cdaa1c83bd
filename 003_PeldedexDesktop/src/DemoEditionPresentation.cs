using Peldedex.Core.Edition;

namespace Peldedex.Desktop;

/// <summary>
/// Pure wording and numbers for the demo edition's user interface. No clock of its
/// own: every "now" is a parameter.
/// </summary>
internal static partial class DemoEditionPresentation
{
    /// <summary>
    /// The navigation tag a held section is redirected to.
    /// </summary>
    public const string FullVersionTag = "FullVersion";

    /// <summary>
    /// Differs from SwitchedToFullNoServerToast only by the closing sentence about a running
    /// server.
    /// </summary>
    public const string SwitchedToFullToast =
        "Peldedex is now the full version. Nothing was reinstalled. Your server kept running.";

    public const string SwitchedToFullNoServerToast =
        "Peldedex is now the full version. Nothing was reinstalled.";

    public const string DemoStripLabel = "Demo:";

    /// <summary>
    /// ForServer shows this label instead of DemoStripLabel when the edition is limited for having
    /// no licence.
    /// </summary>
    public const string NoLicenceStripLabel = "No licence:";

    public const string DemoBadge = "DEMO";

    public const string DemoBadgeTip =
        "This is the Peldedex demo: one server, 2 hours per start. Everything you set up carries into the full version.";

    public const string NoLicenceBadge = "NO LICENCE";

    /// <summary>
    /// The "2 hours per start" here is fixed text. It is not read from DemoEditionLimits, so it
    /// must be edited by hand to stay in step with the limit.
    /// </summary>
    public const string NoLicenceBadgeTip =
        "This Peldedex has no licence yet: one game, 2 hours per start. Enter your licence code to remove the limits. Nothing you set up is lost.";

    public const string GetFullVersionButton = "Get the full version";

    public const string GetFullVersionTip =
        "Shows what the full version adds. Your server, world, backups and settings stay exactly as they are.";

    public const string EnterLicenceCodeButton = "Enter licence code";

    public const string EnterLicenceCodeTip =
        "Opens the box for your licence code. Your servers, worlds, backups and settings stay exactly as they are.";

    public const string StillDemoToast =
        "This is still the demo. After buying the full version in Steam, check again.";

    /// <summary>
    /// The strip turns red when this much or less is left in the current run.
    /// </summary>
    public static readonly TimeSpan UrgentRemaining = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Navigation target of a held section -> the feature key that holds it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> HeldSectionTags { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Activity"] = "game-update-checks",
            ["RemotePortal"] = "remote-portal",
            ["Discord"] = "discord",
            ["OffsiteBackups"] = "offsite-backups",
            ["AdminApproval"] = "administrator-approval",
            ["WeeklyDigest"] = "weekly-digest-and-email",
            ["PeldedexSettingsBackup"] = "peldedex-settings-backup",
        };

    /// <summary>
    /// Navigation target of a held section -> the element that shows it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> HeldSectionElements { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Activity"] = "FeedbackBorder",
            ["RemotePortal"] = "RemotePortalSection",
            ["Discord"] = "DiscordSection",
            ["OffsiteBackups"] = "OffsiteBackupsSection",
            ["AdminApproval"] = "AdminApprovalSection",
            ["WeeklyDigest"] = "WeeklyDigestSection",
            ["PeldedexSettingsBackup"] = "PeldedexSettingsBackupSection",
        };

    /// <summary>
    /// The navigation target to use: the demo's full-version page when the target's
    /// feature is held, otherwise the target itself.
    /// </summary>
    public static string RedirectNavigation(PeldedexEditionStatus? edition, string target)
    {
        // A null edition or a full version never redirects, so every target passes through
        // unchanged.
        if (edition is null || !edition.IsDemo)
        {
            return target;
        }

        // Only targets listed in HeldSectionTags can redirect, and only while the demo holds their
        // feature. Any other target keeps its own page.
        if (HeldSectionTags.TryGetValue(target, out var feature) && edition.IsHeld(feature))
        {
            return FullVersionTag;
        }

        // Reached for unlisted targets and for listed ones whose feature is not held.
        return target;
    }
}
