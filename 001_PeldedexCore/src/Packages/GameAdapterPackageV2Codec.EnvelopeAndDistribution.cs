/*
 * Builds and checks the signed v2 adapter package envelope, and validates the manifest's
 * presentation, distribution, executable coverage and settings. WriteEnvelopePrefix writes the
 * fixed header fields and the serialized manifest as Payload. WriteCanonicalManifestEnvelope and
 * WriteEnvelopeWithPayload then add an optional Signature and close the object.
 * CreateSignatureInput prefixes the unsigned bytes with the signature domain.
 * IsManifestBoundToVerifiedUnsignedEnvelope reads an envelope back and compares re-serialized
 * payload bytes with a manifest. ValidateAcceptance checks a manifest against a prior acceptance
 * record, and the other validators throw InvalidDataException at the first rule a declaration
 * breaks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Packages;

/// <summary>
/// Canonical v2 signed envelope and already signature-verified Core semantics.
/// </summary>
public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Writes the canonical signed envelope for an already complete manifest.
    /// The typed model serializes only declared properties and preserves array
    /// order; no raw or unknown JSON property is copied into canonical output.
    /// </summary>
    public static byte[] WriteCanonicalManifestEnvelope(
        GameAdapterPackageV2Manifest manifest,
        string signingKeyId,
        string signature)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The key ID must be exactly 64 lowercase hexadecimal characters, so an uppercase or
        // shorter ID is rejected before anything is serialized.
        if (!IsLowerHex(signingKeyId, 64))
        {
            throw new InvalidDataException("The signing key ID is not canonical lower hexadecimal SHA-256.");
        }

        // Its result is discarded, and it runs before any bytes are produced, so a signature it
        // rejects never reaches the output.
        ParseSignature(signature);
        // The manifest is serialized with the shared JsonOptions, the same options used when the
        // payload is read back and compared, so the same manifest yields the same payload bytes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so that its buffered output is flushed into the
        // stream before ToArray reads it.
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false }))
        {
            // The prefix leaves the root object open, so the Signature property lands after
            // Payload as the last member before the object is closed.
            WriteEnvelopePrefix(writer, signingKeyId, payload);
            writer.WriteString("Signature", signature);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Deterministic, manifest-bound, versioned ECDSA-P256-SHA256 input.
    /// The raw bytes are prefixed but are not parsed as UTF-16 or normalized.
    /// Unknown envelope properties therefore change the signed bytes and remain
    /// impossible to attach to the verified type.
    /// </summary>
    public static byte[] CreateSignatureInput(ReadOnlySpan<byte> canonicalUnsignedEnvelope)
    {
        // The domain string is encoded as ASCII and placed before the envelope bytes, so a
        // signature over one domain cannot match input framed for another.
        var prefix = Encoding.ASCII.GetBytes(SignatureDomain);
        // Result length is the prefix length plus the envelope length; a 20-byte prefix and a
        // 300-byte envelope give a 320-byte array, with no separator between them.
        var result = new byte[prefix.Length + canonicalUnsignedEnvelope.Length];
        prefix.CopyTo(result, 0);
        canonicalUnsignedEnvelope.CopyTo(result.AsSpan(prefix.Length));
        return result;
    }

    /// <summary>
    /// Copies identity, version, sequence and unsigned-envelope hash from a verified package into
    /// an acceptance record, which ValidateAcceptance later compares against newer manifests.
    /// </summary>
    public static GameAdapterPackageV2Acceptance CreateAcceptance(
        VerifiedGameAdapterPackageV2 verified) => new()
        {
            PackageId = verified.Manifest.PackageId,
            PublisherId = verified.Manifest.PublisherId,
            SigningKeyId = verified.SigningKeyId,
            PackageVersion = verified.Manifest.PackageVersion,
            Sequence = verified.Manifest.Sequence,
            UnsignedEnvelopeSha256 = verified.UnsignedEnvelopeSha256,
        };

    /// <summary>
    /// Returns true only if the unsigned envelope has exactly the expected root properties and
    /// header values, and its Payload round-trips to the same bytes as the supplied manifest.
    /// </summary>
    internal static bool IsManifestBoundToVerifiedUnsignedEnvelope(
        GameAdapterPackageV2Manifest manifest,
        string signingKeyId,
        ReadOnlySpan<byte> unsignedEnvelope)
    {
        try
        {
            // The span is copied to an array because JsonDocument.Parse is given owned memory that
            // must outlive the span.
            using var document = JsonDocument.Parse(unsignedEnvelope.ToArray());
            var root = document.RootElement;
            RequireExactProperties(root, UnsignedRootProperties, "unsigned adapter manifest envelope");
            // Schema version, package type and algorithm must equal the codec constants, and the
            // key ID must equal the caller's key, all compared ordinally.
            if (root.GetProperty(nameof(GameAdapterPackageV2Manifest.SchemaVersion)).GetInt32() != SchemaVersion
                || !string.Equals(root.GetProperty(nameof(GameAdapterPackageV2Manifest.PackageType)).GetString(), PackageType, StringComparison.Ordinal)
                || !string.Equals(root.GetProperty(nameof(GameAdapterPackageV2Manifest.SigningAlgorithm)).GetString(), SigningAlgorithm, StringComparison.Ordinal)
                || !string.Equals(root.GetProperty(nameof(GameAdapterPackageV2Manifest.SigningKeyId)).GetString(), signingKeyId, StringComparison.Ordinal))
            {
                return false;
            }

            // The payload is turned back into the typed model so that only declared properties
            // take part in the comparison below.
            var verifiedPayload = JsonSerializer.Deserialize<GameAdapterPackageV2Manifest>(
                root.GetProperty(nameof(GameAdapterPackageV2Manifest.Payload)),
                JsonOptions);
            if (verifiedPayload is null)
            {
                return false;
            }

            // Both sides are serialized with the same options, so the comparison is made on
            // canonical bytes and does not depend on how the original payload text was spaced or
            // ordered.
            var verifiedBytes = JsonSerializer.SerializeToUtf8Bytes(verifiedPayload, JsonOptions);
            var actualBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            return verifiedBytes.AsSpan().SequenceEqual(actualBytes);
        }
        catch (JsonException)
        {
            // Malformed JSON counts as a failed binding rather than an error, so callers get a
            // plain false.
            return false;
        }
    }

    /// <summary>
    /// Writes the opening brace and the header fields in a fixed order, then the raw payload. The
    /// object is left open for the caller to finish.
    /// </summary>
    private static void WriteEnvelopePrefix(
        Utf8JsonWriter writer,
        string signingKeyId,
        ReadOnlySpan<byte> payload)
    {
        writer.WriteStartObject();
        writer.WriteNumber(nameof(GameAdapterPackageV2Manifest.SchemaVersion), SchemaVersion);
        writer.WriteString(nameof(GameAdapterPackageV2Manifest.PackageType), PackageType);
        writer.WriteString(nameof(GameAdapterPackageV2Manifest.SigningAlgorithm), SigningAlgorithm);
        writer.WriteString(nameof(GameAdapterPackageV2Manifest.SigningKeyId), signingKeyId);
        writer.WritePropertyName(nameof(GameAdapterPackageV2Manifest.Payload));
        // Input validation stays on, so the payload must be one complete JSON value; otherwise the
        // writer throws instead of producing malformed output.
        writer.WriteRawValue(payload, skipInputValidation: false);
    }

    /// <summary>
    /// Builds the same envelope as the public writer. With a null signature it produces the
    /// unsigned form that is hashed and signed.
    /// </summary>
    private static byte[] WriteEnvelopeWithPayload(
        string signingKeyId,
        ReadOnlySpan<byte> payload,
        string? signature)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(writer, signingKeyId, payload);
            if (signature is not null)
            {
                writer.WriteString(nameof(GameAdapterPackageV2Signature.Signature), signature);
            }

            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Returns false when there is no prior record or the manifest carries a newer sequence,
    /// returns true for an identical re-submission, and throws on ownership change, rollback or
    /// equivocation.
    /// </summary>
    private static bool ValidateAcceptance(
        GameAdapterPackageV2Manifest manifest,
        IGameAdapterPackageV2Trust trust,
        Version packageVersion,
        string unsignedSha256,
        GameAdapterPackageV2Acceptance? prior)
    {
        if (prior is null)
        {
            return false;
        }

        // Package ID and publisher must match ordinally, and the prior record's key must still be
        // accepted by the trust set; otherwise a different owner is claiming the package ID.
        if (!string.Equals(prior.PackageId, manifest.PackageId, StringComparison.Ordinal)
            || !string.Equals(prior.PublisherId, manifest.PublisherId, StringComparison.Ordinal)
            || !GameAdapterTrustKeys.Accepts(trust, prior.SigningKeyId))
        {
            throw new InvalidDataException(
                "The package ID is already owned by a different publisher or signing key.");
        }

        // Rollback check: with a prior sequence of 5 and version 1.2.0, a manifest with sequence 4
        // or version 1.1.0 throws, while sequence 6 with version 1.2.0 passes on.
        var priorVersion = ParseVersion(prior.PackageVersion, "accepted package version");
        if (!IsLowerHex(prior.UnsignedEnvelopeSha256, 64)
            || prior.Sequence < 1
            || manifest.Sequence < prior.Sequence
            || packageVersion < priorVersion)
        {
            throw new InvalidDataException(
                "The adapter package attempts to roll back accepted sequence or version evidence.");
        }

        // A higher sequence is a new release, so false tells the caller this is not an already
        // accepted package.
        if (manifest.Sequence != prior.Sequence)
        {
            return false;
        }

        // At the same sequence, the unsigned-envelope hash must match exactly; a different hash
        // means two different packages signed at one sequence.
        if (!string.Equals(prior.UnsignedEnvelopeSha256, unsignedSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The adapter package equivocates at an already accepted sequence.");
        }

        return true;
    }

    private static void ValidatePresentation(GameAdapterPresentationDefinition? value)
    {
        if (value is null)
        {
            throw new InvalidDataException("The package presentation declaration is absent.");
        }

        // Each text field has its own length bound passed to RequireDisplayText.
        RequireDisplayText(value.DisplayName, 80, "package display name");
        RequireDisplayText(value.Description, MaximumInitialJsonCharacters, "package description");
        RequireDisplayText(value.ConnectionSummary, MaximumHttpsZipMappedFiles, "connection summary");
        // The color must be seven characters, '#' followed by lowercase hex digits: "#1a2b3c"
        // passes, while "#1A2B3C" and "1a2b3c" are rejected.
        if (value.TileColor.Length != 7
            || value.TileColor[0] != '#'
            || value.TileColor.AsSpan(1).ContainsAnyExcept("0123456789abcdef"))
        {
            throw new InvalidDataException("The package tile color must be canonical #rrggbb.");
        }

        // Disk estimate must lie between 1,048,576 and 2,199,023,255,552 bytes inclusive,
        // instances between 1 and 16, and any icon path must be exactly "assets/icon.png".
        if (value.EstimatedRequiredDiskBytes is < 1_048_576L or > 2_199_023_255_552L
            || value.MaximumInstances is < 1 or > 16
            || (value.IconPath is not null && !string.Equals(value.IconPath, "assets/icon.png", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("The package presentation limits or icon path are invalid.");
        }
    }

    private static void ValidateDistribution(
        GameAdapterDistributionDefinition? value,
        string packageId,
        Version minimum)
    {
        if (value is null)
        {
            throw new InvalidDataException("The package distribution declaration is absent.");
        }

        // HTTPS ZIP packages need host 0.9.77 or later, no Steam app ID, validation before launch,
        // and an install directory that is exactly "Runtime/Games/" plus the package ID, e.g.
        // "Runtime/Games/foo".
        if (value.Kind == GameAdapterDistributionKind.HttpsZip)
        {
            if (minimum < new Version(0, 9, 77)
                || value.SteamAppId != 0
                || value.InstallDirectoryRelativePath != "Runtime/Games/" + packageId
                || !value.ValidateBeforeLaunch)
            {
                throw new InvalidDataException(
                    "HTTPS ZIP distribution requires host 0.9.77, an isolated package runtime root, validation, and no Steam identity.");
            }

            // The four checks run in order after the distribution fields are accepted, and the
            // first failure throws.
            ValidateHttpsZipDistribution(value.HttpsZip, value.InstallDirectoryRelativePath);
            ValidateHttpsRawFiles(value.HttpsZip, value.InstallDirectoryRelativePath, minimum);
            ValidateHttpsZipTree(value.HttpsZip, minimum);
            ValidateDotNetRuntime(value.HttpsZip, minimum);
            return;
        }

        // Any kind other than HttpsZip must be SteamCmd with a non-zero app ID and no HTTPS ZIP
        // block, so an unknown enum value is rejected here.
        if (value.Kind != GameAdapterDistributionKind.SteamCmd
            || value.SteamAppId == 0
            || value.HttpsZip is not null)
        {
            throw new InvalidDataException(
                "SteamCMD distribution requires a non-zero SteamCMD application declaration and no HTTPS ZIP fields; unknown distribution kinds are unsupported.");
        }

        RequireCanonicalPath(value.InstallDirectoryRelativePath, "SteamCMD install directory");
        // The install path must be canonical and begin with the portable SteamCMD common prefix,
        // and its length is bounded.
        if (!value.InstallDirectoryRelativePath.StartsWith(
                "Runtime/SteamCMD/steamapps/common/",
                StringComparison.Ordinal)
            || value.InstallDirectoryRelativePath.Length > MaximumProbeFailureMessageLength)
        {
            throw new InvalidDataException(
                "The adapter install directory must remain under the portable SteamCMD common directory.");
        }
    }

    private static void ValidateHttpsZipDistribution(
        GameAdapterHttpsZipDistributionDefinition? value,
        string installRoot)
    {
        // The archive and its declared expanded size must be within the codec limits, the SHA-256
        // must be lowercase hex, and the version must be 1 to 64 characters of ASCII letters,
        // digits, '.', '-' or '_'.
        if (value is null
            || value.ArchiveLength is < 1 or > MaximumHttpsZipArchiveBytes
            || !IsLowerHex(value.ArchiveSha256, 64)
            || value.MaximumExpandedBytes is < 1 or > MaximumHttpsZipExpandedBytes
            || string.IsNullOrEmpty(value.Version)
            || value.Version.Length > 64
            || !value.Version.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')
            || value.Files is null
            || value.Files.Count is < 1 or > MaximumHttpsZipMappedFiles)
        {
            throw new InvalidDataException(
                "The immutable HTTPS ZIP identity, version or bounds are invalid.");
        }

        ValidateHttpsZipUrl(value.Url);

        // Both sets ignore case, so "Bin/A.dll" and "bin/a.dll" count as the same path and are
        // reported as a collision.
        var sourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destinationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long mappedBytes = 0;
        foreach (var file in value.Files)
        {
            if (file is null
                || file.Length is < 1 or > MaximumHttpsZipArchiveBytes
                || !IsLowerHex(file.Sha256, 64))
            {
                throw new InvalidDataException(
                    "An HTTPS ZIP file identity or byte bound is invalid.");
            }

            // Each destination is also checked after joining it to the install root, so a combined
            // path that is not canonical is rejected even if both halves pass alone.
            RequireCanonicalPath(file.SourceRelativePath, "HTTPS ZIP source file");
            RequireCanonicalPath(file.DestinationRelativePath, "HTTPS ZIP destination file");
            RequireCanonicalPath(
                installRoot + "/" + file.DestinationRelativePath,
                "HTTPS ZIP installed destination file");

            var extensions = new[]
            {
                Path.GetExtension(file.SourceRelativePath),
                Path.GetExtension(file.DestinationRelativePath),
            };
            // The file is rejected if either its source or its destination extension is on the
            // list, compared without regard to case, so renaming "run.sh" to "run.SH" or mapping
            // "a.txt" to "a.bat" does not get through.
            if (new[]
                {
                    ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
                    ".wsf", ".wsh", ".sh", ".msi",
                }.Any(scriptExtension => extensions.Contains(
                    scriptExtension,
                    StringComparer.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "HTTPS ZIP distribution cannot install scripts, hooks or prerequisite installers.");
            }

            if (!sourcePaths.Add(file.SourceRelativePath)
                || !destinationPaths.Add(file.DestinationRelativePath))
            {
                throw new InvalidDataException(
                    "HTTPS ZIP file mappings contain duplicate or case-colliding paths.");
            }

            // Running total of mapped file lengths; the loop throws as soon as the sum exceeds
            // MaximumExpandedBytes, so three 40-byte files under a 100-byte bound fail on the
            // third.
            mappedBytes += file.Length;
            if (mappedBytes > value.MaximumExpandedBytes)
            {
                throw new InvalidDataException(
                    "HTTPS ZIP mapped files exceed the declared expansion bound.");
            }
        }

        // Within each set, a path may not also be a directory of another path: "bin" together with
        // "bin/a.dll" throws. This compares every pair, so cost grows with the square of the file
        // count.
        foreach (var paths in new[] { sourcePaths, destinationPaths })
        {
            foreach (var path in paths)
            {
                if (paths.Any(other => other.StartsWith(
                        path + "/",
                        StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException(
                        "HTTPS ZIP mappings contain file/directory prefix collisions.");
                }
            }
        }
    }

    private static void ValidateHttpsZipUrl(string value)
    {
        // '%' and '\' are rejected before parsing, so the path can hold no escapes or alternate
        // separators that Uri would rewrite.
        if (string.IsNullOrEmpty(value)
            || value.Length > 2048
            || value.Any(static c => c > 0x7F || char.IsControl(c) || char.IsWhiteSpace(c))
            || value.IndexOfAny(['%', '\\']) >= 0
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.HostNameType != UriHostNameType.Dns
            || uri.Host != uri.Host.ToLowerInvariant()
            || !uri.Host.Contains('.')
            || uri.Host.EndsWith('.')
            || !uri.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)
            || !string.Equals(value, uri.AbsoluteUri, StringComparison.Ordinal)
            || uri.Host.Split('.').Any(label =>
                label.Length is < 1 or > 63
                || label.StartsWith('-')
                || label.EndsWith('-')
                || !label.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
            || new[]
            {
                ".localhost", ".local", ".internal", ".invalid", ".test", ".onion",
            }.Any(suffix => uri.Host.EndsWith(suffix, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The HTTPS ZIP URL must be an exact canonical public DNS HTTPS ZIP endpoint without redirects or credentials.");
        }
    }

    private static void ValidateHttpsZipExecutableCoverage(GameAdapterPackageV2Manifest manifest)
    {
        if (manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip)
        {
            return;
        }

        // A package with a console owner may not also declare raw file attachments.
        if (manifest.Distribution.HttpsZip!.RawFiles is not null
            && manifest.Process.ConsoleOwner is not null)
        {
            throw new InvalidDataException(
                "The fixed console-owner distribution cannot add raw attachments.");
        }

        var installRoot = manifest.Distribution.InstallDirectoryRelativePath + "/";
        var archiveFiles = GameAdapterHttpsZipInventory.GetInstalledFiles(
            manifest.Distribution.HttpsZip!);
        // When a .NET runtime is declared, "dotnet/dotnet.exe" under the install root is treated
        // as a valid executable even though no archive entry maps to it.
        var hostDotnetExecutable = manifest.Distribution.HttpsZip.DotNetRuntime is null
            ? null
            : installRoot + "dotnet/dotnet.exe";
        // Launch, managed and auxiliary executables are all checked. Each must end in ".exe" (any
        // case) and must match either the host dotnet path or the install root plus a mapped
        // destination, compared ordinally.
        foreach (var executable in manifest.Process.ManagedExecutableRelativePaths
            .Concat(manifest.Process.AuxiliaryExecutableRelativePaths)
            .Append(manifest.Launch.ExecutableRelativePath))
        {
            if (!executable.EndsWith(
                    ".exe",
                    StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(
                        executable,
                        hostDotnetExecutable,
                        StringComparison.Ordinal)
                    && !archiveFiles.Any(file => string.Equals(
                        installRoot + file.DestinationRelativePath,
                        executable,
                        StringComparison.Ordinal))))
            {
                throw new InvalidDataException(
                    "Every HTTPS ZIP managed, auxiliary and launch executable must have an exact mapped Windows executable payload.");
            }
        }

        // A built .NET server folder is a self-contained persisted state,
        // not a version-scoped installed kit, so its mutable data may live
        // beneath the declared installation directory.
        if (GameAdapterBuiltServerFolder.IsBuilt(manifest))
        {
            return;
        }

        // Settings documents and save roots must be present, and no settings document, save root,
        // primary log or log-file probe may sit under the install root, compared without regard to
        // case. A null relative path is allowed, but a null entry is not.
        if (manifest.SettingsDocuments is null
            || manifest.SaveData?.Roots is null
            || manifest.SettingsDocuments.Any(document =>
                document is null
                || (document.RelativePath?.StartsWith(
                    installRoot,
                    StringComparison.OrdinalIgnoreCase) ?? false))
            || manifest.SaveData.Roots.Any(save =>
                save is null
                || (save.RelativePath?.StartsWith(
                    installRoot,
                    StringComparison.OrdinalIgnoreCase) ?? false))
            || (manifest.Presentation.PrimaryLogRelativePath?.StartsWith(
                    installRoot,
                    StringComparison.OrdinalIgnoreCase) ?? false)
            || manifest.Probes.Any(probe =>
                probe.SourceKind == GameAdapterProbeSourceKind.LogFile
                && (probe.SourceRelativePath?.StartsWith(
                        installRoot,
                        StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            throw new InvalidDataException(
                "HTTPS ZIP installation roots cannot contain declared mutable settings, logs or save roots.");
        }
    }

    private static IReadOnlyDictionary<string, GameAdapterSettingDefinition> ValidateSettings(
        IReadOnlyList<GameAdapterSettingDefinition> values)
    {
        // At most 32 settings. An empty list passes and yields an empty dictionary.
        if (values is null || values.Count > 32)
        {
            throw new InvalidDataException("The adapter setting count is invalid.");
        }

        var byId = new Dictionary<string, GameAdapterSettingDefinition>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // IDs must be identifiers of at most 64 characters, unique by ordinal comparison, and
            // not the reserved "allow-public-firewall". TryAdd fails on the second use of an ID.
            if (value is null
                || !IsIdentifier(value.Id, 64)
                || string.Equals(value.Id, "allow-public-firewall", StringComparison.Ordinal)
                || !byId.TryAdd(value.Id, value))
            {
                throw new InvalidDataException("An adapter setting ID is invalid or duplicated.");
            }

            RequireDisplayText(value.DisplayName, 80, "setting display name");
            RequireDisplayText(value.HelpText, 256, "setting help text");
            if (!Enum.IsDefined(value.CharacterPolicy))
            {
                throw new InvalidDataException("A setting character policy is unsupported.");
            }

            // Single-directory ASCII settings must be required Text with a maximum length of 1 to
            // 64 and a literal or random-name default.
            if (value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii
                && (value.Kind != GameAdapterSettingKind.Text
                    || !value.Required
                    || value.DefaultKind is not (
                        GameAdapterDefaultValueKind.Literal or
                        GameAdapterDefaultValueKind.RandomName)
                    || value.MaximumLength is < 1 or > 64))
            {
                throw new InvalidDataException(
                    "Single-directory settings require bounded required Text with a literal or random-name default.");
            }

            // Choices are ignored for the MapList policy. For other policies, Text choices go to
            // ValidateTextChoices, and every other kind must satisfy the integer rules.
            if (value.CharacterPolicy != GameAdapterCharacterPolicy.MapList)
            {
                if (value.Choices is not null)
                {
                    if (value.Kind == GameAdapterSettingKind.Text)
                    {
                        ValidateTextChoices(value, value.Choices);
                    }
                    // Integer choices are labeled universal resource levels.
                    // They are ordinary literal integers, not a separate
                    // enum vocabulary or CPU-specific tuning grammar.
                    else if (value.Kind != GameAdapterSettingKind.Integer
                             || value.Minimum is null
                             || value.Maximum is null
                             || value.Choices.Count is < 2 or > 32
                             || (long)value.Maximum - value.Minimum + 1L != value.Choices.Count)
                    {
                        throw new InvalidDataException(
                            "Labeled setting choices must cover a bounded integer range.");
                    }
                    else
                    {
                        var used = new HashSet<int>();
                        foreach (var choice in value.Choices)
                        {
                            // Each value must parse and print back unchanged, so "+2" and "02" are
                            // rejected while "2" and "-3" pass. Each value must be in range and
                            // used once; with the count check, this covers the range exactly.
                            if (choice is null
                                || !int.TryParse(
                                    choice.Value,
                                    NumberStyles.AllowLeadingSign,
                                    CultureInfo.InvariantCulture,
                                    out var choiceValue)
                                || choice.Value != choiceValue.ToString(CultureInfo.InvariantCulture)
                                || choiceValue < value.Minimum
                                || choiceValue > value.Maximum
                                || !used.Add(choiceValue))
                            {
                                throw new InvalidDataException(
                                    "A setting choice value is invalid or duplicated.");
                            }

                            RequireDisplayText(choice.Label, 64, "setting choice label");
                        }
                    }
                }
            }

            // At most 8 constraints, and the list must be non-null; the reference loop below
            // relies on that.
            if (value.Constraints is null || value.Constraints.Count > 8)
            {
                throw new InvalidDataException(
                    "A setting has too many constraints.");
            }

            switch (value.Kind)
            {
                case GameAdapterSettingKind.Integer:
                    // Integer settings need a range with Minimum ≤ Maximum, a MaximumLength of 0,
                    // and a literal default that parses within the range, e.g. "5" for 1..10.
                    if (value.Minimum is null
                        || value.Maximum is null
                        || value.Minimum > value.Maximum
                        || value.MaximumLength != 0
                        || value.DefaultKind != GameAdapterDefaultValueKind.Literal
                        || value.DefaultValue is null
                        || !int.TryParse(
                            value.DefaultValue,
                            NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture,
                            out var defaultInteger)
                        || defaultInteger < value.Minimum
                        || defaultInteger > value.Maximum)
                    {
                        throw new InvalidDataException("An integer setting declaration is invalid.");
                    }
                    break;

                case GameAdapterSettingKind.Boolean:
                    // Boolean settings take no range or length, and their literal default must be
                    // exactly "true" or "false" in lowercase.
                    if (value.Minimum is not null
                        || value.Maximum is not null
                        || value.MaximumLength != 0
                        || value.DefaultKind != GameAdapterDefaultValueKind.Literal
                        || value.DefaultValue is not ("true" or "false"))
                    {
                        throw new InvalidDataException("A Boolean setting declaration is invalid.");
                    }
                    break;

                case GameAdapterSettingKind.Text:
                case GameAdapterSettingKind.Password:
                    // MapList text may use the larger entry-count limit as its maximum length; all
                    // other text uses the JSON character limit.
                    var mapListTextLimit =
                        value.CharacterPolicy == GameAdapterCharacterPolicy.MapList
                        ? MaximumHttpsZipArchiveEntries
                        : MaximumInitialJsonCharacters;
                    // A random-name default is allowed only for Text with no literal value, and
                    // only if a sample name for the policy fits the length and character rules. A
                    // random password is allowed only for Password. A literal default must be
                    // valid text and may be empty only when the setting is optional.
                    if (value.Minimum is not null
                        || value.Maximum is not null
                        || value.MaximumLength is < 1
                        || value.MaximumLength > mapListTextLimit
                        || !Enum.IsDefined(value.DefaultKind)
                        || (value.DefaultKind == GameAdapterDefaultValueKind.RandomName
                            && (value.Kind != GameAdapterSettingKind.Text
                                || value.DefaultValue is not null
                                || !IsValidSettingText(
                                    DefaultGameName.Sample(value.CharacterPolicy),
                                    value.MaximumLength,
                                    value.CharacterPolicy)))
                        || (value.DefaultKind == GameAdapterDefaultValueKind.RandomPassword
                            && (value.Kind != GameAdapterSettingKind.Password
                                || value.DefaultValue is not null))
                        || (value.DefaultKind == GameAdapterDefaultValueKind.Literal
                            && (value.DefaultValue is null
                                || (value.Required && value.DefaultValue.Length == 0)
                                || !IsValidSettingText(
                                    value.DefaultValue,
                                    value.MaximumLength,
                                    value.CharacterPolicy))))
                    {
                        throw new InvalidDataException("A text/password setting declaration is invalid.");
                    }
                    break;

                // An undefined kind ends validation with an exception instead of being skipped.
                default:
                    throw new InvalidDataException("A setting kind is unsupported.");
            }
        }

        // References are checked only after every ID has been collected, so a constraint may name
        // a setting declared later in the list.
        foreach (var setting in values)
        {
            var constraintReferences = new HashSet<(GameAdapterSettingConstraintKind Kind, string OtherSettingId)>();
            foreach (var constraint in setting.Constraints)
            {
                // Each constraint must name another existing setting, not itself, and a given
                // kind-and-target pair may appear only once per setting.
                if (constraint is null
                    || !byId.ContainsKey(constraint.OtherSettingId)
                    || string.Equals(setting.Id, constraint.OtherSettingId, StringComparison.Ordinal)
                    || !constraintReferences.Add((constraint.Kind, constraint.OtherSettingId)))
                {
                    throw new InvalidDataException(
                        "A setting constraint reference is invalid or duplicated.");
                }
            }
        }

        // The returned dictionary is keyed by ordinal ID and holds the same definition objects as
        // the input list.
        return byId;
    }
}
