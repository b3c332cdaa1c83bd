namespace Peldedex.Service.Notifications;

/// <summary>What a warned server's planned stop does to it; an update delay is the default.</summary>
internal enum PlayerWarningConsequence
{
    DelayUpdate,
}
