/*
 * Collects secret strings from registered providers and stored server profiles into one
 * deduplicated, size-bounded snapshot, encrypts feedback credentials for the current Windows user,
 * and defines the feedback enrollment record. CollectAsync drains the providers first, then scans
 * GUID-named profile files, and passes every value through AddSecretVariants into one shared
 * SecretAccumulator. Exceeding any limit, or reading an incomplete source, fails the whole
 * collection instead of returning a partial set. Failures are tagged with the stage that was
 * running and then rethrown.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Feedback;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;
#pragma warning disable IDE0005
#pragma warning disable CA1031
#pragma warning disable CA1303
#pragma warning disable CA2000
#pragma warning disable CA2012
#pragma warning disable CA1806
#pragma warning disable IDE0028
#pragma warning disable CA5394
namespace Peldedex.Service;

internal sealed class FeedbackDiagnosticSecretCollector : IFeedbackDiagnosticSecretCollector
{
    private readonly PeldedexPaths paths;
    private readonly IEnumerable<IDiagnosticSecretProvider> providers;
    private readonly GameAdapterRuntimeProfileResolver? runtimeResolver;
    /// <summary>
    /// Limits for the profile scan: at most 64 profile files, each read with a 256 KiB cap.
    /// </summary>
    internal const int MaximumProfiles = 64, MaximumProfileBytes = 256 * 1024;
    /// <summary>
    /// Limits for the accumulator: at most 2048 distinct strings and 1 MiB of characters across all
    /// of them.
    /// </summary>
    internal const int MaximumSecretValues = 2048, MaximumSecretCharacters = 1024 * 1024;
    public FeedbackDiagnosticSecretCollector(PeldedexPaths paths, IEnumerable<IDiagnosticSecretProvider> providers, GameAdapterRuntimeProfileResolver? runtimeResolver = null)
    {
        this.paths = paths;
        this.providers = providers;
        this.runtimeResolver = runtimeResolver;
    }
    public async Task<DiagnosticSecretSnapshot> CollectAsync(CancellationToken token)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on the caller's token or after 10 seconds, whichever comes
        // first; the catch block uses this difference to tell the two apart.
        deadline.CancelAfter(TimeSpan.FromSeconds(10)); var cancellation = deadline.Token;
        // Records which stage is running, so a failure can be attributed to a specific provider or
        // to the profile scan.
        var source = DiagnosticSource.Unknown;
        try
        {
            SecretAccumulator secrets;
            secrets.values = new HashSet<string>(StringComparer.Ordinal);
            secrets.characters = 0;
            // Taking 17 providers is enough to detect more than 16 without enumerating the whole
            // sequence; zero providers is also rejected.
            var complete = providers.Take(17).ToArray();
            if (complete.Length > 16 || complete.Length == 0) throw new InvalidDataException("Complete diagnostic secret providers are unavailable.");
            foreach (var provider in complete)
            {
                source = provider.Source;
                cancellation.ThrowIfCancellationRequested();
                var snapshot = await DiagnosticSecretSnapshotReader.ReadAsync(provider, cancellation).ConfigureAwait(false);
                // A snapshot that is missing, marked incomplete, or has more than 2048 values
                // aborts the run, reusing the provider's own failure description when it supplies
                // one.
                if (snapshot is null || !snapshot.IsComplete || snapshot.Values is null ||
                    snapshot.Values.Count > MaximumSecretValues) throw DiagnosticPreparationFailure.Attach(
                        new InvalidDataException("Complete diagnostic secret collection is unavailable."),
                        snapshot?.Failure ?? new DiagnosticPreparationFailure(
                            source, DiagnosticFailureCategory.IncompleteSecretCollection, "InvalidDataException"));
                foreach (var value in snapshot.Values) AddSecretVariants(value, ref secrets);
            }
            source = DiagnosticSource.ProfileSecrets;
            DiagnosticPinnedTextFile.EnsurePlainPath(paths.RootDirectory, paths.ProfilesDirectory);
            if (Directory.Exists(paths.ProfilesDirectory))
            {
                // Only top-level files whose names parse as GUIDs in "D" form are read. Taking 65
                // of them is enough to detect an overflow past 64.
                var files = Directory.EnumerateFiles(paths.ProfilesDirectory, "*.json", SearchOption.TopDirectoryOnly)
                    .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out _)).Take(
                        MaximumProfiles + 1).ToArray();
                if (files.Length > MaximumProfiles) throw new InvalidDataException("Diagnostic profile secret collection exceeded its safe bounds.");
                foreach (var file in files)
                {
                    // A null read means the file changed while it was being read, so the scan
                    // aborts instead of using inconsistent content.
                    var read = await DiagnosticPinnedTextFile.ReadAsync(paths.RootDirectory, file, MaximumProfileBytes, false, cancellation).ConfigureAwait(false) ??
                        throw new InvalidDataException("A diagnostic profile changed during secret collection.");
                    try
                    {
                        var profile = JsonSerializer.Deserialize<ServerProfile>(read.Bytes, PeldedexJson.Options) ?? throw new InvalidDataException("A diagnostic profile is invalid.");
                        ServerProfileValidator.ValidateAndThrow(profile);
                        // The file name must match the profile's own Id, so a profile copied under
                        // another GUID name is rejected.
                        if (!string.Equals(Path.GetFileNameWithoutExtension(file), profile.Id.ToString("D"), StringComparison.Ordinal)) throw new InvalidDataException("A diagnostic profile identity is invalid.");
                        foreach (var setting in profile.GameSettings)
                            if (setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase)) AddSecretVariants(setting.Value, ref secrets);
                        if (profile.SchemaVersion == 2)
                        {
                            // Schema-2 profiles need the resolver: every Password-kind setting in
                            // the compiled package must have a value in the resolved profile,
                            // otherwise collection fails.
                            var runtime = await (runtimeResolver ?? throw new InvalidDataException("Signed profile secret collection is unavailable."))
                                .ResolveAsync(profile, cancellation).WaitAsync(cancellation).ConfigureAwait(false);
                            foreach (var setting in runtime.CompiledPackageV2.SettingsById.Values)
                                if (setting.Kind == GameAdapterSettingKind.Password)
                                {
                                    if (!runtime.Profile.GameSettings.TryGetValue(setting.Id, out var secret)) throw new InvalidDataException("A signed password setting is unavailable.");
                                    AddSecretVariants(secret, ref secrets);
                                }
                        }
                        else TrustedServerProfile.Validate(profile);
                    }
                    finally { CryptographicOperations.ZeroMemory(read.Bytes); }
                }
            }
            return new DiagnosticSecretSnapshot(secrets.values.ToArray(), true);
        }
        catch (Exception exception)
        {
            var failure = DiagnosticPreparationFailure.Describe(exception, source);
            // Cancellation while the caller's token is still live can only come from the 10-second
            // deadline, so it is reported as a timeout.
            if (exception is OperationCanceledException && !token.IsCancellationRequested)
                failure = failure with { Category = DiagnosticFailureCategory.Timeout };
            DiagnosticPreparationFailure.Attach(exception, failure);
            throw;
        }
    }
    /// <summary>
    /// Adds one string under the limits: no single value may exceed 32 KiB of characters, and the
    /// count and total-character limits are checked before adding. Only newly added strings count
    /// toward the character total.
    /// </summary>
    private static void AddSecret(string value, ref SecretAccumulator secrets)
    {
        if (string.IsNullOrEmpty(value)) return;
        if (value.Length > 32 * 1024 || secrets.values.Count >= MaximumSecretValues ||
            secrets.characters + value.Length > MaximumSecretCharacters) throw new InvalidDataException("Diagnostic secret collection exceeded its safe bounds.");
        if (secrets.values.Add(value)) secrets.characters += value.Length;
    }
    private static void AddSecretVariants(string value, ref SecretAccumulator secrets)
    {
        if (string.IsNullOrEmpty(value)) return;
        AddSecret(value, ref secrets);
        var json = JsonSerializer.Serialize(value); AddSecret(json[1..^1], ref secrets); AddSecret(Uri.EscapeDataString(value), ref secrets); AddSecret(WebUtility.HtmlEncode(value), ref secrets);
    }
    [StructLayout(LayoutKind.Auto)]
    private struct SecretAccumulator
    {
        #pragma warning disable CA1051
        public HashSet<string> values;
        public int characters;
        #pragma warning restore CA1051
    }
}

internal sealed class WindowsCurrentUserFeedbackSecretProtector : IFeedbackSecretProtector
{
    /// <summary>
    /// Fixed entropy from a SHA-256 of a constant label. Unprotect only succeeds with the same
    /// entropy and the same Windows user account.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData("Peldedex.Feedback.v1\ninstallation-credentials"u8.ToArray());
    public byte[] Protect(byte[] clear) => ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] cipher) => ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Enrollment state for an installation: identity and key material, pairing details, link status,
/// usage opt-in, and sync and heartbeat timestamps. Properties are init-only, so changes produce
/// new instances via with-expressions.
/// </summary>
internal sealed record FeedbackEnrollment
{
    public required string InstallationId { get; init; }
    public required string PrivateKey { get; init; }
    public required string PublicKey { get; init; }
    public required string KeyFingerprint { get; init; }
    public string? DeviceSecret { get; init; }
    public string? PairingId { get; init; }
    public string? UserCode { get; init; }
    public long PairingExpiresAt { get; init; }
    public long AccountId { get; init; }
    public string? DisplayName { get; init; }
    public bool Linked { get; init; }
    public bool UsageOptIn { get; init; }
    public bool PendingOptOut { get; init; }
    public bool AuthorizationDenied { get; init; }
    public long? LastHeartbeatAt { get; init; }
    public long ObservedUsageSeconds { get; init; }
    public long? LastSuccessfulSyncAt { get; init; }
}
