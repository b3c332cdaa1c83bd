namespace Peldedex.Service.Notifications;

/// <summary>What a player warning holds back for a server; a warning delays the update by default.</summary>
internal enum PlayerWarningConsequence { DelayUpdate }
