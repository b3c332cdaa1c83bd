/*
 * Builds the replacement bytes for StarRupture's native admin password, player password and
 * startup settings files, plus a protected binding state file, without writing any of them.
 * BuildAsync first checks the profile and package contract and that no server is running. It then
 * reads every original file through the caller's delegate and compares the stored binding with the
 * current passwords and files. Verified password files keep their exact bytes; any other password
 * file gets freshly encrypted. Each returned document carries the path, whether the file existed,
 * its old bytes and its new bytes, so the caller can write or roll back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Buffers;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

// An occupied native field can never be silently corrupted.
// A protected binding proves the previously written inputs and documents;
// no credential is read from any native credential field.
internal sealed partial class StarRuptureNativeSettingsMaterializer(
    PeldedexPaths paths,
    IStarRuptureSettingsStateProtector? stateProtector = null,
    Func<bool>? stoppedForTest = null,
    Func<Guid, CompiledGameAdapterPackageV2, StarRuptureSaveSelection>? selectionForTest = null)
{
    /// <summary>
    /// Encodes without a BOM and throws on invalid characters such as lone surrogates, instead of
    /// silently substituting them in the output.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Upper bound of 65,536 bytes, enforced by Encode on every document it produces.
    /// </summary>
    private const int MaximumNativeBytes = 64 * 1024;
    private PeldedexPaths paths = paths;
    private Func<bool>? stoppedForTest = stoppedForTest;
    private Func<Guid, CompiledGameAdapterPackageV2, StarRuptureSaveSelection>? selectionForTest =
        selectionForTest;
    /// <summary>
    /// Falls back to the Windows protector when no protector is injected.
    /// </summary>
    private readonly IStarRuptureSettingsStateProtector _protector =
        stateProtector ?? new WindowsStarRuptureSettingsStateProtector();

    /// <summary>
    /// True as soon as any save root uses the native StarRupture provider; CreateOperation
    /// elsewhere demands that all roots do.
    /// </summary>
    internal static bool IsSelected(CompiledGameAdapterPackageV2 package) =>
        package.Manifest.SaveData.Roots.Any(root =>
            root.Provider == GameAdapterSaveProviderKind.StarRuptureNative);

    /// <summary>
    /// When a test delegate is set, it replaces the process scan entirely.
    /// </summary>
    internal void EnsureStopped()
    {
        if (stoppedForTest is not null)
        {
            if (!stoppedForTest()) throw new InvalidDataException(
                "Stop StarRupture before materializing native settings.");
            return;
        }
        // A running process with either name aborts the build. The Process handles are disposed in
        // the finally block even when the throw fires.
        foreach (var name in new[] { "StarRuptureServerEOS", "StarRuptureServerEOS-Win64-Shipping" })
        {
            var processes = Process.GetProcessesByName(name);
            try { if (processes.Length != 0) throw new InvalidDataException(
                "Stop every StarRupture server process on this host before changing native settings."); }
            finally { foreach (var process in processes) process.Dispose(); }
        }
    }

    internal async Task<IReadOnlyList<StarRuptureSettingsDocument>> BuildAsync(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        Func<string, CancellationToken, Task<(bool Exists, byte[]? Bytes)>> readOriginal,
        CancellationToken cancellationToken)
    {
        // Must run first: it proves the three GameSettings keys exist, so the indexers below
        // cannot throw KeyNotFoundException.
        RequireContract(profile, package);
        EnsureStopped();
        // A null selection leaves DSSettings.txt out of the result entirely, so its bytes are
        // neither rewritten nor returned.
        var selection = selectionForTest?.Invoke(profile.Id, package)
            ?? new StarRuptureSaveBackupStore(paths, package).TryResolveStartupSelection(profile.Id);
        var admin = profile.GameSettings["admin-password"];
        var player = profile.GameSettings["password"];
        // Bad passwords are rejected before any file is read.
        StarRupturePasswordEncryption.Validate(admin);
        StarRupturePasswordEncryption.Validate(player);
        var installDirectory = paths.ResolveRootRelative(
            package.Manifest.Distribution.InstallDirectoryRelativePath);
        var adminPath = Path.Combine(installDirectory, "Password.json");
        var playerPath = Path.Combine(installDirectory, "PlayerPassword.json");
        var settingsPath = Path.Combine(installDirectory, "DSSettings.txt");
        var statePath = paths.ResolveRootRelative(
            $"Data/Servers/{profile.Id:D}/StarRupture/Credentials/native-settings-binding.bin");
        // All four targets, including the state file, are checked under the root before any read.
        foreach (var path in new[] { adminPath, playerPath, settingsPath, statePath })
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        var oldAdmin = await readOriginal(adminPath, cancellationToken).ConfigureAwait(false);
        var oldPlayer = await readOriginal(playerPath, cancellationToken).ConfigureAwait(false);
        var oldSettings = await readOriginal(settingsPath, cancellationToken).ConfigureAwait(false);
        var oldState = await readOriginal(statePath, cancellationToken).ConfigureAwait(false);
        var adminRoot = ParseNative(oldAdmin, preserve: true);
        var playerRoot = ParseNative(oldPlayer, preserve: true);
        var settingsRoot = ParseNative(oldSettings, preserve: false);
        var binding = ReadBinding(profile.Id, oldState);
        var adminInputHash = HashInput(admin);
        var playerInputHash = HashInput(player);
        // Reuse requires all of these: a binding exists, the file exists, the hashed current
        // password matches, and the file's bytes hash to what was last produced. A changed
        // password or a hand-edited file both force re-encryption. PKCS#1 v1.5 encryption is
        // randomized, so reusing verified bytes keeps unchanged files byte-identical.
        var adminVerified = binding is not null && oldAdmin.Exists &&
            binding.AdminInputHash == adminInputHash &&
            binding.AdminDocumentHash == Hash(oldAdmin.Bytes!);
        var playerVerified = binding is not null && oldPlayer.Exists &&
            binding.PlayerInputHash == playerInputHash &&
            binding.PlayerDocumentHash == Hash(oldPlayer.Bytes!);
        byte[] adminBytes;
        if (adminVerified) adminBytes = oldAdmin.Bytes!;
        else { adminRoot["Password"] = StarRupturePasswordEncryption.Encrypt(admin);
            adminBytes = Encode(adminRoot); }
        byte[] playerBytes;
        if (playerVerified) playerBytes = oldPlayer.Bytes!;
        else { playerRoot["Password"] = StarRupturePasswordEncryption.Encrypt(player);
            playerBytes = Encode(playerRoot); }
        if (selection is not null)
        {
            // Missing keys are allowed, but an existing key with a non-string value throws. For
            // example, "SaveGameInterval": 300 as a number fails. Because this throws before
            // anything is returned, the original files stay as read.
            foreach (var key in new[] { "SessionName", "SaveGameInterval", "StartNewGame",
                "LoadSavedGame", "SaveGameName" })
            {
                if (settingsRoot[key] is { } node &&
                    (node is not JsonValue value || !value.TryGetValue<string>(out _)))
                    throw new InvalidDataException(
                        "StarRupture native startup settings contain a known field with an " +
                        "unsupported type. Existing settings were left unchanged.");
            }
            settingsRoot["SessionName"] = selection.SessionName;
            settingsRoot["SaveGameInterval"] = profile.GameSettings["save-interval-seconds"];
            // The flags are written as the strings "false" and "true", matching the string-only
            // check above.
            settingsRoot["StartNewGame"] = "false";
            settingsRoot["LoadSavedGame"] = "true";
            settingsRoot["SaveGameName"] = selection.SaveGameName;
        }
        // The new binding hashes the bytes about to be emitted. The next build can then verify
        // them as long as the password files are left unedited.
        var nextBinding = new CredentialBinding(1, profile.Id, StarRupturePasswordEncryption.PublicSpkiSha256,
            adminInputHash, playerInputHash, Hash(adminBytes), Hash(playerBytes));
        // Record equality compares every field. Equality implies a prior binding was read, and
        // then the old protected state is reused instead of producing a new blob.
        var stateBytes = binding == nextBinding ? oldState!.Bytes! : ProtectBinding(nextBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Admin, player and state documents are always returned; the settings document is appended
        // last, only when a save selection exists.
        var documents = new List<StarRuptureSettingsDocument>
        {
            new(adminPath, oldAdmin.Exists, oldAdmin.Bytes, adminBytes),
            new(playerPath, oldPlayer.Exists, oldPlayer.Bytes, playerBytes),
            new(statePath, oldState.Exists, oldState.Bytes, stateBytes),
        };
        if (selection is not null) documents.Add(new StarRuptureSettingsDocument(
            settingsPath, oldSettings.Exists, oldSettings.Bytes, Encode(settingsRoot)));
        return documents;
    }

    /// <summary>
    /// Checks that the manifest is valid, that this exact package and publisher are in use, that
    /// the profile is pinned to the same archive hash, and that the three settings keys are
    /// present.
    /// </summary>
    private static void RequireContract(ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        if (!IsSelected(package) || profile.SchemaVersion != 2 ||
            package.Manifest.PackageId != "starrupture" ||
            package.Manifest.PublisherId != "peldedex-official" ||
            profile.Package.PackageId != package.Manifest.PackageId ||
            profile.AdapterPackageV2 is null ||
            profile.AdapterPackageV2.ArchiveSha256 != package.ArchiveSha256 ||
            !profile.GameSettings.ContainsKey("password") ||
            !profile.GameSettings.ContainsKey("admin-password") ||
            !profile.GameSettings.ContainsKey("save-interval-seconds"))
            throw new InvalidDataException(
                "The native StarRupture setup requires its exact reverified signed provider and profile.");
    }
    /// <summary>
    /// The serialized binding is zeroed after protection, including when Protect throws.
    /// </summary>
    private byte[] ProtectBinding(CredentialBinding value)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            return _protector.Protect(value.ProfileId, plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
    /// <summary>
    /// Validate restricts passwords to '!'..'~', so the ASCII conversion is lossless. The temporary
    /// bytes are zeroed once hashed.
    /// </summary>
    private static string HashInput(string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        try
        {
            return Hash(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
    /// <summary>
    /// Produces 64 uppercase hex characters of SHA-256, the form stored in and compared against the
    /// binding.
    /// </summary>
    private static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Indented JSON with at most 16 levels of nesting and a trailing newline; the size limit is
    /// checked on the final encoded bytes.
    /// </summary>
    private static byte[] Encode(JsonObject root)
    {
        var value = StrictUtf8.GetBytes(root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            MaxDepth = 16,
        }) + "\n");
        if (value.Length > MaximumNativeBytes)
            throw new InvalidDataException("StarRupture native settings exceed their safe output size.");
        return value;
    }

    /// <summary>
    /// Stored protected in the state file. Its value equality drives the reuse decision in
    /// BuildAsync.
    /// </summary>
    private sealed record CredentialBinding(
        int Version,
        Guid ProfileId,
        string PublicKeyHash,
        string AdminInputHash,
        string PlayerInputHash,
        string AdminDocumentHash,
        string PlayerDocumentHash);
}
