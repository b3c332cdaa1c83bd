/*
 * Declares what the server page calls on its host: feedback with an optional activity title and
 * terminal status, the active firewall profile, async refreshes of cards, profile, log, activity
 * and web readiness, button and cadence updates, and section navigation.
 */
using System.Threading.Tasks;

namespace Peldedex.Desktop;

/// <summary>
/// Cross-section services the server page relies on.
/// </summary>
internal interface IServerPageHost
{
    void Feedback(string message, FeedbackKind kind, string? activityTitle = null, string? terminalActivityStatus = null);
    ActiveFirewallProfile ActiveFirewallProfile { get; }
    void ShowFirewallProfile(string displayName);
    Task RefreshAsync();
    Task RefreshServerCardsAsync();
    Task LoadProfileAsync();
    Task RefreshLogAsync();
    Task RefreshDurableActivityAsync();
    void RefreshActionButtons();
    void UpdateRefreshCadence();
    /// <summary>Switch to another hub section.</summary>
    void NavigateToSection(string tag);
    void ShowWebAuthorizationPending();
    Task RefreshWebReadinessAsync();
}
