/*
 * Describes one native process run: its profile, process id and start time, the executable and
 * portable root, and the output and error files with their identities and a contract hash.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed record NativeFileOutputRunRecord
{
    /// <summary>
    /// Every member is required, so an object initializer that leaves any of them out won't
    /// compile.
    /// </summary>
    public required int SchemaVersion { get; init; }
    public required Guid ProfileId { get; init; }
    public required int ProcessId { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required string ExecutablePath { get; init; }
    public required string PortableRootPath { get; init; }
    public required string OutputRelativePath { get; init; }
    public required string ErrorRelativePath { get; init; }
    public required NativeProbeFileIdentity OutputIdentity { get; init; }
    public required NativeProbeFileIdentity ErrorIdentity { get; init; }
    public required string NativeContractSha256 { get; init; }
}
