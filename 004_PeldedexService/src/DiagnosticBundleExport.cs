/*
 * Declares a cleanup contract for a partially started process, plus enums naming diagnostic
 * sources and failure categories.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Peldedex.Core.Compliance;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Feedback;
using Peldedex.Core.Security;

namespace Peldedex.Service;

internal interface IPartialStartProcessCleanup
{
    Task<bool> TryStopAndConfirmExitedAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken);
}

internal enum DiagnosticSource
{
    /// <summary>
    /// Unknown is zero and is therefore the default source.
    /// </summary>
    Unknown = 0,
    Feedback = 1,
    RemotePortal = 2,
    ManagedPorts = 3,
    Discord = 4,
    ProfileSecrets = 5,
    ServiceLog = 6,
    Preview = 7,
}

internal enum DiagnosticFailureCategory
{
    /// <summary>
    /// IncompleteSecretCollection is zero, so this is the value a default-initialized category
    /// holds, rather than a neutral value.
    /// </summary>
    IncompleteSecretCollection = 0,
    Decryption = 1,
    InvalidData = 2,
    FileAccess = 3,
    Timeout = 4,
    Cancelled = 5,
    Unavailable = 6,
}
