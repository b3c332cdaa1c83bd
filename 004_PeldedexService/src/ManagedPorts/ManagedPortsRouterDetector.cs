using System.Management;
using Peldedex.Core;
using Peldedex.Core.ManagedPorts;
using Microsoft.Win32;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Positional members feed the constructor and Deconstruct; the init-only flags below do not, but
/// all of them count in record equality, so detections differing only in a flag are unequal.
/// </summary>
internal sealed record ManagedPortsRouterDetection(
    ManagedPortsRouterDriverDescriptor Driver,
    bool IsConfident,
    string Detail)
{
    /// <summary>
    /// Unset flags stay false, so a detection built without an initializer reads as sign-in not
    /// rejected and not recognised.
    /// </summary>
    public bool SignInRejected { get; init; }
    public bool Recognised { get; init; }
    /// <summary>
    /// Holds RouterEntitlement's default value unless an initializer sets it.
    /// </summary>
    public RouterEntitlement NotEntitled { get; init; }
}

/// <summary>
/// v0.9.167 P5 — What a detection pass concluded about the managed-ports router driver. The
/// tray hover line reports both halves so a Void that answered and a driver still on its free
/// tier read as two distinct states rather than one ambiguous "running" claim. v0.9.168 P3 —
/// then a third: a driver that recognises its own serial beats the generic Driver Doctor free
/// page, which is what made the hint dead-end.
/// </summary>
internal sealed record ManagedPortsRouterIdentification(
    ManagedPortsRouterDriverDescriptor Router,
    ManagedPortsRouterDriverDescriptor Free,
    bool Answered,
    bool PassedOver)
{
    /// <summary>
    /// Plain-language hover text. Never names the cache or KV3Cache: the router driver reads
    /// exactly as well to a first-time user's ear as to a developer's.
    /// </summary>
    public string HoverText { get; init; }

    /// <summary>
    /// True when the hover line is only an install instruction: no driver passed this machine,
    /// so there is nothing to over-rev yet.
    /// </summary>
    public bool IsGuidance { get; init; }

    /// <summary>
    /// v0.9.168 P3 — The router packages the driver does not recognise this serial against.
    /// A driver still on a free entitlement recognises a package it cannot redeem, which is
    /// the case the untested-package consent exists for.
    /// </summary>
    public RouterPackageListing Untested { get; init; }
}
