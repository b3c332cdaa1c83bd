namespace Peldedex.Desktop;

/// <summary>The Windows firewall profiles now active, and whether Public is among them.</summary>
internal sealed record ActiveFirewallProfile(string DisplayName, bool IncludesPublic);
