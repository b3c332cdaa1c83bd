/*
 * Builds one instance of each handler family, all built with the same context, and exposes them as
 * properties that table handlers receive as their first argument. The service family is passed in
 * rather than built here.
 */
namespace Peldedex.Service.Pipe;

/// <summary>
/// One instance per Peldedex.Service: every family resolved once and tied to a shared
/// <see cref="PipeHandlerContext" />, rather than each family rebuilt on every envelope.
/// </summary>
internal sealed class PipeHandlerSet(PipeHandlerContext context, ServicePipeHandlers service)
{
    /// <summary>
    /// This is the same object handed to every family below, so state placed on it is visible to
    /// all of them.
    /// </summary>
    internal PipeHandlerContext Context { get; } = context;

    internal ServicePipeHandlers Service { get; } = service;
    /// <summary>
    /// Property initializers run once, in declaration order, when the set is built. Each family
    /// keeps its single instance for the set's lifetime, so any state a family holds is shared by
    /// every call routed to it.
    /// </summary>
    internal ServerPipeHandlers Servers { get; } = new(context);
    internal GamePackagePipeHandlers GamePackages { get; } = new(context);
    internal BackupPipeHandlers Backups { get; } = new(context);
    internal OffsitePipeHandlers Offsite { get; } = new(context);
    internal FirewallPipeHandlers Firewall { get; } = new(context);
    internal ManagedPortsPipeHandlers ManagedPorts { get; } = new(context);
    internal RemotePortalPipeHandlers RemotePortal { get; } = new(context);
    internal DiscordPipeHandlers Discord { get; } = new(context);
    internal NotificationPipeHandlers Notifications { get; } = new(context);
    internal HostPowerPipeHandlers HostPower { get; } = new(context);
    internal ModPipeHandlers Mods { get; } = new(context);
    internal UpdatePipeHandlers Updates { get; } = new(context);
    internal DiagnosticsPipeHandlers Diagnostics { get; } = new(context);
    internal FeedbackPipeHandlers Feedback { get; } = new(context);
    internal HostSettingsPipeHandlers HostSettings { get; } = new(context);
    internal UsageStatisticsPipeHandlers UsageStatistics { get; } = new(context);
    internal EditionPipeHandlers Edition { get; } = new(context);
    internal PeldedexSettingsPipeHandlers PeldedexSettings { get; } = new(context);
}
