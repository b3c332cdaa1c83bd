/*
 * Builds the StarRupture server's native credential files, an optional startup-settings file and a
 * protected binding record, without writing any of them. Each result pairs a path with its prior
 * existence, its prior bytes and its new bytes, so the caller can apply or roll back the change.
 * Passwords pass through StarRupturePasswordEncryption. The binding stores hashes of each input
 * password and of each encrypted document, which lets an unchanged password keep its existing
 * ciphertext across runs. BuildAsync checks the package contract and that the server is stopped
 * before reading any of the current files.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

/// <summary>
/// Holds the fixed 4096-bit RSA public key and the format rules for StarRupture passwords.
/// </summary>
internal static class StarRupturePasswordEncryption
{
    internal const int MaximumPasswordLength = 64;
    /// <summary>
    /// Uppercase hex SHA-256 of the decoded SPKI bytes, matching the format of Convert.ToHexString.
    /// </summary>
    internal const string PublicSpkiSha256 = "A71AD84381152A0A45EF66FFD826731608EFA2765D73FB9A6E14DD36375BDB07";
    internal const string PublicSpkiBase64 = "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAs9JtMuzAAm9EKZ1wv2tuCfaTpSpME1NOsxVLKJUjI+Twe7UtqNPsXZa0NXWQAlwMF+8PPrGP5WIRaY0iJ690dwDCtFrigkRnk961T5PbjO0wAyZMwtvW6V6BzP82N66/kDn4Od8DtfVWShzPQNefISEwKbOz1KlSgUokIlu/H4vALEU1GoH6/vZ+y8/WfpA8QzWPeHf6hB1P1vqUfYHebAESXy6V/GkRXssck6ZeosHQqs/OhrtyPcymLaQ8G+ajyZRy+alK8wU7pkOygqKOps2ZOfB+Npyr9YDuXeh4aqVLSiZCmoBZJQvr96g3VBO4pNpTI8fe+HvLA/PNkE8f1+bSrFJq2hso+FVTNClK+ae940vI8SqsxCdcsJ/nZsROZAepJIZuAd4XqydZ6t2DU6zBQp6JUeKEmpFpId+VdJicQKkRWAKRo2JplS6L/RBN3Qxj1OAxLuVEbKG+IkITEGn8YAWF9fJ9p3f3Oxuf8Wt30UNK60xOkNqqx8WSJ7pJzrF/1/jN9dftzv/heZXpzMg3pnuyDWk3fj9q22E4uz46ouAtfvlewlyf43ClC2mr8tQNdtBv85sXNTYE3xCkJNIhH0aPCcP2FzeFQ+RnaQLjs79oL4TmV8eZrblcNNYIXutY3PpsyNPLekVPGRCyjnG2pziL8n5Q1EXLUaRUovcCAwEAAQ==";
    /// <summary>
    /// Rejects null, empty or over-64-character input, and any character outside 33–126, so "hunter
    /// 2" fails on its space (32) before any file is touched.
    /// </summary>
    internal static void Validate(string? password) { if (password is null || password.Length is < 1 or > MaximumPasswordLength || password.Any(value => value is < (char)33 or > (char)126)) throw new InvalidDataException("StarRupture passwords must contain 1–64 printable ASCII characters without spaces. Existing credentials were not changed."); }
    /// <summary>
    /// The production path decodes the embedded key and insists its fingerprint matches, while the
    /// other overload lets a caller supply its own key without that check.
    /// </summary>
    internal static string Encrypt(string password) => Encrypt(password, Convert.FromBase64String(PublicSpkiBase64), requireNativeFingerprint: true);
    /// <summary>
    /// Import must consume every SPKI byte and yield a 4096-bit key, so PKCS#1 v1.5 ciphertext is
    /// exactly 4096/8 = 512 bytes, or 684 Base64 characters. A 64-byte password is well under the
    /// 501-byte padding limit. The ASCII plaintext copy is zeroed even if encryption throws.
    /// </summary>
    internal static string Encrypt(string password, ReadOnlySpan<byte> publicSpki, bool requireNativeFingerprint = false) { Validate(password); if (requireNativeFingerprint && Convert.ToHexString(SHA256.HashData(publicSpki)) != PublicSpkiSha256) throw new CryptographicException("The reviewed StarRupture public key does not match its build-bound fingerprint."); using var rsa = RSA.Create(); rsa.ImportSubjectPublicKeyInfo(publicSpki, out var read); if (read != publicSpki.Length || rsa.KeySize != 4096) throw new CryptographicException("StarRupture requires a complete RSA-4096 public key."); var plaintext = Encoding.ASCII.GetBytes(password); try { var encrypted = rsa.Encrypt(plaintext, RSAEncryptionPadding.Pkcs1); if (encrypted.Length != 512) throw new CryptographicException("Unexpected StarRupture encrypted credential size."); return Convert.ToBase64String(encrypted); } finally { CryptographicOperations.ZeroMemory(plaintext); } }
}

internal sealed partial class StarRuptureNativeSettingsMaterializer(PeldedexPaths paths, IStarRuptureSettingsStateProtector? stateProtector = null, Func<bool>? stoppedForTest = null, Func<Guid, CompiledGameAdapterPackageV2, StarRuptureSaveSelection?>? selectionForTest = null, IUntrackedGameProcessQuery? processQuery = null)
{
    /// <summary>
    /// Encoded output is capped at 64 KiB, and StrictUtf8 writes no BOM and throws on invalid text.
    /// With no protector supplied, the Windows implementation is used.
    /// </summary>
    private const int MaximumNativeBytes = 65_536; private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true); private readonly IStarRuptureSettingsStateProtector _protector = stateProtector ?? new WindowsStarRuptureSettingsStateProtector();
    /// <summary>
    /// A package counts as StarRupture when any of its save roots uses the world-set provider.
    /// </summary>
    internal static bool IsSelected(CompiledGameAdapterPackageV2 package) => package.Manifest.SaveData.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet);
    /// <summary>
    /// The test hook replaces every real check. If a package allows more than one server, a
    /// save-writer guard is built over this profile's roots with {profile-id} filled in, then
    /// invoked at once. Otherwise the check is host-wide: any process with either server name
    /// blocks the change, and every process handle is disposed either way.
    /// </summary>
    internal void EnsureStopped(ResolvedGameAdapterRuntimeProfile? selected = null) { if (stoppedForTest is not null) { if (!stoppedForTest()) throw new InvalidDataException("Stop StarRupture before materializing native settings."); return; } if (selected?.CompiledPackageV2 is { } selectedPackage && SameGameServers.AllowsMoreThanOne(selectedPackage)) { var id = selected.Profile.Id.ToString("D"); SignedSaveWriterGuard.Create(paths, selectedPackage, processQuery ?? new WindowsUntrackedGameProcessQuery(), [.. selectedPackage.Manifest.SaveData.Roots.Select(root => paths.ResolveRootRelative(root.RelativePath.Replace("{profile-id}", id, StringComparison.Ordinal)))])(); return; } foreach (var name in new[] { "StarRuptureServerEOS", "StarRuptureServerEOS-Win64-Shipping" }) { var processes = Process.GetProcessesByName(name); try { if (processes.Length != 0) throw new InvalidDataException("Stop every StarRupture server process on this host before changing native settings."); } finally { foreach (var process in processes) process.Dispose(); } } }
    /// <summary>
    /// Steps run in order: contract, stopped server, save selection, password validation, then path
    /// and reparse-point checks before any read. A password keeps its old bytes only when the
    /// binding's input hash and document hash both still match. Fresh PKCS#1 encryption is
    /// randomized, so re-encrypting would change the file on every run. The tuple expression sets
    /// "Password" and then yields the same object. With a selection, known startup keys must be
    /// absent or strings before they are overwritten.
    /// </summary>
    internal async Task<IReadOnlyList<StarRuptureSettingsDocument>> BuildAsync(ServerProfile profile, CompiledGameAdapterPackageV2 package, Func<string, CancellationToken, Task<(bool Exists, byte[]? Data)>> readOriginal, CancellationToken cancellationToken) { RequireContract(profile, package); EnsureStopped(); var selection = selectionForTest is null ? new StarRuptureSaveBackupStore(paths, package).TryResolveStartupSelection(profile.Id) : selectionForTest(profile.Id, package); var admin = profile.GameSettings["admin-password"]; var player = profile.GameSettings["password"]; StarRupturePasswordEncryption.Validate(admin); StarRupturePasswordEncryption.Validate(player); var directory = paths.ResolveRootRelative(package.Manifest.Distribution.InstallDirectoryRelativePath); var statePath = paths.ResolveRootRelative($"Data/Servers/{profile.Id:D}/StarRupture/Credentials/native-settings-binding.bin"); var adminPath = Path.Combine(directory, "Password.json"); var playerPath = Path.Combine(directory, "PlayerPassword.json"); var settingsPath = Path.Combine(directory, "DSSettings.txt"); foreach (var path in new[] { adminPath, playerPath, settingsPath, statePath }) FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path); var oldAdmin = await readOriginal(adminPath, cancellationToken).ConfigureAwait(false); var oldPlayer = await readOriginal(playerPath, cancellationToken).ConfigureAwait(false); var oldSettings = await readOriginal(settingsPath, cancellationToken).ConfigureAwait(false); var oldState = await readOriginal(statePath, cancellationToken).ConfigureAwait(false); var adminDocument = ParseNative(oldAdmin, true); var playerDocument = ParseNative(oldPlayer, true); var settingsDocument = ParseNative(oldSettings, optional: false); var binding = ReadBinding(profile.Id, oldState); var adminHash = HashInput(admin); var playerHash = HashInput(player); var adminUnchanged = binding is not null && oldAdmin.Exists && binding.AdminInputHash == adminHash && binding.AdminDocumentHash == Hash(oldAdmin.Data!); var playerUnchanged = binding is not null && oldPlayer.Exists && binding.PlayerInputHash == playerHash && binding.PlayerDocumentHash == Hash(oldPlayer.Data!); var adminBytes = adminUnchanged ? oldAdmin.Data! : Encode((adminDocument["Password"] = StarRupturePasswordEncryption.Encrypt(admin), adminDocument).adminDocument); var playerBytes = playerUnchanged ? oldPlayer.Data! : Encode((playerDocument["Password"] = StarRupturePasswordEncryption.Encrypt(player), playerDocument).playerDocument); if (selection is not null) { foreach (var key in new[] { "SessionName", "SaveGameInterval", "StartNewGame", "LoadSavedGame", "SaveGameName" }) { if (settingsDocument[key] is { } existing && (existing is not JsonValue value || !value.TryGetValue<string>(out _))) throw new InvalidDataException("StarRupture native startup settings contain a known field with an unsupported type. Existing settings were left unchanged."); } settingsDocument["SessionName"] = selection.SessionName; settingsDocument["SaveGameInterval"] = profile.GameSettings["save-interval-seconds"]; settingsDocument["StartNewGame"] = "false"; settingsDocument["LoadSavedGame"] = "true"; settingsDocument["SaveGameName"] = selection.SaveGameName; }
        // Record equality compares every field, so an unchanged binding reuses the stored
        // protected bytes rather than re-protecting them. Cancellation is checked once more before
        // anything is returned. DSSettings.txt is parsed in every case but is only emitted when a
        // save selection exists.
        var binding2 = new CredentialBinding(1, profile.Id, "A71AD84381152A0A45EF66FFD826731608EFA2765D73FB9A6E14DD36375BDB07", adminHash, playerHash, Hash(adminBytes), Hash(playerBytes)); var stateBytes = binding == binding2 ? oldState.Data! : ProtectBinding(binding2); cancellationToken.ThrowIfCancellationRequested(); var documents = new List<StarRuptureSettingsDocument> { new StarRuptureSettingsDocument(adminPath, oldAdmin.Exists, oldAdmin.Data, adminBytes), new StarRuptureSettingsDocument(playerPath, oldPlayer.Exists, oldPlayer.Data, playerBytes), new StarRuptureSettingsDocument(statePath, oldState.Exists, oldState.Data, stateBytes) }; if (selection is not null) documents.Add(new StarRuptureSettingsDocument(settingsPath, oldSettings.Exists, oldSettings.Data, Encode(settingsDocument))); return documents; }
    /// <summary>
    /// The package must be the starrupture package from peldedex-official, and the profile must use
    /// schema 2. The profile must pin the same archive hash and define all three settings read by
    /// BuildAsync.
    /// </summary>
    private static void RequireContract(ServerProfile profile, CompiledGameAdapterPackageV2 package) { GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest); if (!IsSelected(package) || package.Manifest.PackageId != "starrupture" || package.Manifest.PublisherId != "peldedex-official" || profile.SchemaVersion != 2 || profile.Package.PackageId != package.Manifest.PackageId || profile.AdapterPackageV2 is null || profile.AdapterPackageV2.ArchiveSha256 != package.ArchiveSha256 || !profile.GameSettings.ContainsKey("password") || !profile.GameSettings.ContainsKey("admin-password") || !profile.GameSettings.ContainsKey("save-interval-seconds")) throw new InvalidDataException("The native StarRupture setup requires its exact reverified signed provider and profile."); }
    /// <summary>
    /// Serialized binding bytes are protected under the profile id and zeroed afterwards.
    /// </summary>
    private byte[] ProtectBinding(CredentialBinding value) { var bytes = JsonSerializer.SerializeToUtf8Bytes(value); try { return _protector.Protect(value.ProfileId, bytes); } finally { CryptographicOperations.ZeroMemory(bytes); } }
    /// <summary>
    /// Only a SHA-256 of the password's ASCII bytes is kept, and the temporary byte array is
    /// cleared.
    /// </summary>
    private static string HashInput(string value) { var bytes = Encoding.ASCII.GetBytes(value); try { return Hash(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); } }
    private static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Output is indented, nests at most 16 levels and ends with a newline. Anything over 65,536
    /// bytes throws instead of returning.
    /// </summary>
    private static byte[] Encode(JsonObject root) { var data = StrictUtf8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, MaxDepth = 16 }) + "\n"); return data.Length <= MaximumNativeBytes ? data : throw new InvalidDataException("StarRupture native settings exceed their safe output size."); }
    /// <summary>
    /// The version is fixed at 1, and the document hashes cover the final encrypted file bytes, not
    /// the JSON objects.
    /// </summary>
    private sealed record CredentialBinding(int Version, Guid ProfileId, string PublicKeyHash, string AdminInputHash, string PlayerInputHash, string AdminDocumentHash, string PlayerDocumentHash);
}
