/*
 * Polls a dedicated server's window by identity, reporting waiting, minimized, unavailable, or
 * identity mismatch.
 */
namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

internal enum DedicatedServerWindowResult { Waiting, Minimized, Unavailable, IdentityMismatch }

internal interface IDedicatedServerWindowPoller { DedicatedServerWindowResult Poll(DedicatedServerWindowIdentity identity); }
