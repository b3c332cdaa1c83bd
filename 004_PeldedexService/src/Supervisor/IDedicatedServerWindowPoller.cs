namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

internal enum DedicatedServerWindowResult { Waiting, Minimized, Unavailable, IdentityMismatch }

/// <summary>
/// A single synchronous poll; callers repeat it while the result is Waiting.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Radical service-only public dispatch; callback/debounce/fire-and-forget placement and authorized-state switch gating are pure-tested")]
internal interface IDedicatedServerWindowPoller { DedicatedServerWindowResult Poll(DedicatedServerWindowIdentity identity); }
