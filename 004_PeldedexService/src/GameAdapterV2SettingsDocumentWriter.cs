/*
 * Turns a resolved schema-v2 game adapter profile into concrete settings files, filling JSON, INI
 * or flat key-value documents from profile settings, fixed values, ports and save-root paths.
 * MaterializeCoreAsync resolves the profile, builds every declared document in memory through
 * BuildPendingAsync and the per-kind builders, and drops documents whose bytes would not change.
 * It then stages each remaining output as a temporary file beside its target, resolves the profile
 * a second time, and checks that the adapter plan and every target's bytes are unchanged. Only
 * after those checks does it move all staged files into place, restoring already moved targets if
 * any move fails. Reads and writes are bounded by size, depth, line and encoding limits and pass
 * through reparse-point checks, and an admission check is repeated before each staging and again
 * before the commit.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

/// <summary>
/// Materializes only explicitly declared settings documents of currently verified schema-v2 adapters.
/// </summary>
internal sealed class GameAdapterV2SettingsDocumentWriter
{
    /// <summary>
    /// One mebibyte (1,048,576 bytes); the same bound applies to bytes read from disk in
    /// ReadOriginalAsync and to every built output.
    /// </summary>
    internal const int MaximumDocumentBytes = 1024 * 1024;
    /// <summary>
    /// Used by the parser options, by the recursive check in ValidateJsonElement and by the output
    /// serializer, so input and output share one nesting limit.
    /// </summary>
    internal const int MaximumJsonDepth = 32;
    /// <summary>
    /// Counts object properties and array elements together across the whole document, not per
    /// container.
    /// </summary>
    internal const int MaximumJsonMembers = 16_384;
    internal const int MaximumJsonPropertyNameLength = 256;
    /// <summary>
    /// The INI bounds are checked on the lines before editing and again after editing, so inserted
    /// or replaced lines must also fit.
    /// </summary>
    internal const int MaximumIniLines = 16_384;
    internal const int MaximumIniLineLength = 4_096;
    internal const int MaximumIniNameLength = 128;
    /// <summary>
    /// No byte order mark is emitted when encoding, and invalid bytes throw instead of becoming
    /// U+FFFD; callers turn those fallback exceptions into InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Indented output with "\n" line endings gives the same bytes on every platform, which lets
    /// the unchanged-output comparison in MaterializeCoreAsync drop documents that need no write.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJsonOptions = new() { WriteIndented = true, NewLine = "\n", MaxDepth = MaximumJsonDepth };
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Called twice per materialization: once to build the plan and once after staging to confirm
    /// that the plan still holds before commit.
    /// </summary>
    private readonly Func<ServerProfile, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> _resolve;
    /// <summary>
    /// When set, used instead of a newly created StarRupture materializer whenever the package
    /// selects that materializer.
    /// </summary>
    private readonly StarRuptureNativeSettingsMaterializer? _starRuptureMaterializerForTest;
    /// <summary>
    /// Limits for existing-object selection: the selected array may hold at most this many objects,
    /// and each identity string at most 128 characters.
    /// </summary>
    private const int MaximumSelectedArrayObjects = 256;
    private const int MaximumSelectedIdentityLength = 128;

    /// <summary>
    /// The resolver is null-checked before its ResolveAsync method group is taken, so a null
    /// resolver throws ArgumentNullException rather than NullReferenceException.
    /// </summary>
    internal GameAdapterV2SettingsDocumentWriter(PeldedexPaths paths, GameAdapterRuntimeProfileResolver runtimeProfileResolver) : this(paths, (runtimeProfileResolver ?? throw new ArgumentNullException(nameof(runtimeProfileResolver))).ResolveAsync)
    {
    }

    internal GameAdapterV2SettingsDocumentWriter(PeldedexPaths paths, Func<ServerProfile, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> resolve, StarRuptureNativeSettingsMaterializer? starRuptureMaterializerForTest = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _starRuptureMaterializerForTest = starRuptureMaterializerForTest;
    }

    /// <summary>
    /// Ordinary path with no console-owner admission; MaterializeCoreAsync rejects profiles that
    /// declare console ownership on this path.
    /// </summary>
    internal Task MaterializeAsync(ServerProfile untrustedProfile, CancellationToken cancellationToken)
    {
        return MaterializeCoreAsync(untrustedProfile, null, cancellationToken);
    }

    /// <summary>
    /// Builds each UpdateExisting document without staging or writing anything, and returns false
    /// at the first one that is missing, unreadable, malformed or lacks a required key or section.
    /// CreateOrUpdate documents are not checked, and errors of any other type propagate.
    /// </summary>
    internal async Task<bool> NativeFirstRunDocumentsAreCompleteAsync(ResolvedGameAdapterRuntimeProfile selected, CancellationToken cancellationToken)
    {
        CompiledGameAdapterPackageV2 package = RequirePackageV2(selected);
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            throw new NotSupportedException("Console-owned native settings cannot use the ordinary first-run preflight.");
        }

        RequireRegisteredDocumentProviders(package);
        foreach (GameAdapterSettingsDocumentDefinition document in package.Manifest.SettingsDocuments.Where(static document => document.WriteMode == GameAdapterSettingsWriteMode.UpdateExisting))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Only whether the build succeeds matters here; the built bytes are discarded.
                await BuildPendingAsync(document, selected.Profile, package, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Entry point for console-owner preparation; the supplied admission replaces the ordinary hold
    /// guard in every EnsureAdmitted call.
    /// </summary>
    internal Task MaterializeForConsoleOwnerPreparationAsync(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial, ServerProfile untrustedProfile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exactInitial);
        return MaterializeCoreAsync(untrustedProfile, exactInitial, cancellationToken);
    }

    private async Task MaterializeCoreAsync(ServerProfile untrustedProfile, ConsoleOwnerGameOwnerLifetime.InitialAdmission? exactInitial, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(untrustedProfile);
        // First resolution; every document is planned from this profile, and it is compared with a
        // second resolution before commit.
        ResolvedGameAdapterRuntimeProfile initial = await _resolve(untrustedProfile, cancellationToken).ConfigureAwait(false);
        CompiledGameAdapterPackageV2 package = RequirePackageV2(initial);
        RequireRegisteredDocumentProviders(package);
        // EnsureAdmitted also checks for cancellation before it checks admission.
        EnsureAdmitted(initial);
        // Without an initial admission, a profile that declares console ownership is refused, so
        // only the console-owner path can prepare those documents.
        if (exactInitial is null && ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(initial))
        {
            throw new NotSupportedException("Console-native settings are prepared only by the authenticated owner at startup.");
        }

        StarRuptureNativeSettingsMaterializer? nativeStarRupture = StarRuptureNativeSettingsMaterializer.IsSelected(package)
            ? _starRuptureMaterializerForTest ?? new StarRuptureNativeSettingsMaterializer(_paths)
            : null;
        // Nothing is declared and no native materializer applies, so nothing is resolved twice,
        // staged or moved.
        if (package.Manifest.SettingsDocuments.Count == 0 && nativeStarRupture is null)
        {
            return;
        }

        var pending = new List<PendingDocument>(package.Manifest.SettingsDocuments.Count);
        if (nativeStarRupture is not null)
        {
            // StarRupture documents are read through ReadOriginalAsync, so the same size bound and
            // reparse checks apply to them.
            IReadOnlyList<StarRuptureSettingsDocument> documents = await nativeStarRupture.BuildAsync(
                    initial.Profile,
                    package,
                    ReadOriginalAsync,
                    cancellationToken)
                .ConfigureAwait(false);
            // These documents are queued first and skip ValidateSaveRootRebinding, which runs only
            // for manifest-declared documents.
            pending.AddRange(documents.Select(static document => new PendingDocument(
                document.Path,
                document.OriginalExists,
                document.Original,
                document.Output)));
        }

        foreach (GameAdapterSettingsDocumentDefinition definition in package.Manifest.SettingsDocuments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each document is built from the original bytes read now; EnsureTargetUnchangedAsync
            // later compares the file with these bytes.
            PendingDocument document = await BuildPendingAsync(definition, initial.Profile, package, cancellationToken).ConfigureAwait(false);
            // Runs before anything is staged, so a conflicting native save directory stops the
            // whole materialization with no files touched.
            ValidateSaveRootRebinding(definition, document, initial.Profile, package, cancellationToken);
            pending.Add(document);
        }
        // Outputs that are byte-identical to the current file are dropped, so a file whose values
        // and canonical formatting already match is neither staged nor replaced.
        pending.RemoveAll(document => document.OutputBytes.AsSpan().SequenceEqual(document.OriginalBytes));
        if (pending.Count == 0)
        {
            return;
        }
        // The finally block deletes any temporary file that was staged but not moved; committed
        // documents have TemporaryPath cleared, so their targets are not deleted.
        try
        {
            foreach (PendingDocument document in pending)
            {
                // Admission is rechecked before every staging step, not only once.
                EnsureAdmitted(initial);
                await StageAsync(document, cancellationToken).ConfigureAwait(false);
            }

            // The second resolution comes after staging, so a change to the profile or adapter
            // package while files were written is caught before commit.
            ResolvedGameAdapterRuntimeProfile confirmed = await _resolve(untrustedProfile, cancellationToken).ConfigureAwait(false);
            EnsureSameResolvedPlan(initial, confirmed);
            EnsureAdmitted(confirmed);
            foreach (PendingDocument document in pending)
            {
                // Every target is reread and compared in full; a change by another writer aborts
                // before any move.
                await EnsureTargetUnchangedAsync(document, cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Called after the last cancellation check and just before commit.
            nativeStarRupture?.EnsureStopped();
            // Admission against the confirmed profile is checked one last time right before the
            // moves.
            EnsureAdmitted(confirmed);
            CommitAllOrRollback(pending);
        }
        finally
        {
            foreach (PendingDocument document in pending)
            {
                DeleteTemporaryBestEffort(document.TemporaryPath);
            }
        }

        // Local function that captures exactInitial and cancellationToken; with no initial
        // admission it uses the external-mutation hold guard, otherwise it asks the console-owner
        // admission to approve settings preparation.
        void EnsureAdmitted(ResolvedGameAdapterRuntimeProfile selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (exactInitial is null)
            {
                new ConsoleOwnerGameProfileHoldGuard(_paths).RequireExternalMutation(selected, cancellationToken);
                return;
            }
            exactInitial.RequireSettingsPreparation(_paths, selected, cancellationToken);
        }
    }

    /// <summary>
    /// Reads one target and builds its new bytes in memory; returns a PendingDocument with no
    /// temporary path yet.
    /// </summary>
    private async Task<PendingDocument> BuildPendingAsync(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, CompiledGameAdapterPackageV2 package, CancellationToken cancellationToken)
    {
        // Drops mappings that read a profile setting which is the value of a conditional port
        // whose condition is unmet. For example, with a port whose ValueSettingId is "QueryPort"
        // and whose When is SettingId "EnableQuery", EqualsValue "true", a profile with
        // EnableQuery "false" or with no EnableQuery loses its "QueryPort" mapping. The with
        // expression builds a new record, so the package's own definition is left as it is.
        definition = definition with
        {
            Mappings = definition.Mappings.Where(mapping => mapping.SourceKind != GameAdapterDocumentValueSourceKind.ServerProfileSetting ||
                !package.Manifest.Ports.Any(port => port.ValueSettingId == mapping.SourceValue &&
                    port.When is { } condition && (!profile.GameSettings.TryGetValue(condition.SettingId, out string? actual) || actual != condition.EqualsValue))).ToArray()
        };
        // "{profile-id}" becomes the profile GUID in hyphenated "D" form before the path is
        // resolved under the root directory.
        string absolutePath = _paths.ResolveRootRelative(definition.RelativePath.Replace("{profile-id}", profile.Id.ToString("D", CultureInfo.InvariantCulture), StringComparison.Ordinal));
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, absolutePath);
        (bool exists, byte[] original) = await ReadOriginalAsync(absolutePath, cancellationToken).ConfigureAwait(false);
        // UpdateExisting documents must already exist; this InvalidDataException is one of the
        // failures that NativeFirstRunDocumentsAreCompleteAsync turns into false.
        if (!exists && definition.WriteMode == GameAdapterSettingsWriteMode.UpdateExisting)
        {
            throw new InvalidDataException($"Native settings document '{definition.Id}' has not been created by the game.");
        }
        byte[] output = definition.Kind switch
        {
            GameAdapterSettingsDocumentKind.Json => BuildJson(definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.Ini => BuildIni(definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.FlatKeyValue => BuildFlatKeyValue(definition, profile, exists, original, package),
            _ => throw new InvalidDataException("The settings-document kind is unsupported.")
        };
        // Checked here for every kind, including the flat output that
        // GameAdapterFlatKeyValueDocument encodes itself.
        if (output.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException($"Settings document '{definition.Id}' exceeds its safe output size bound.");
        }
        return new PendingDocument(absolutePath, exists, original, output);
    }

    private byte[] BuildJsonCore(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists, byte[] original, CompiledGameAdapterPackageV2 package)
    {
        // An existing-object selection needs an existing array to search, so a missing file fails
        // at once.
        bool selectsExistingObjects = definition.Mappings.Any(static mapping => mapping.ExistingObject is not null);
        if (selectsExistingObjects && !exists)
        {
            throw InvalidExistingObjectSelection(definition.Id);
        }
        // A new file starts from an empty object; an existing one must parse as a bounded JSON
        // object.
        JsonObject root = exists ? ParseJsonObject(original, definition.Id) : [];
        bool updateExisting = definition.WriteMode == GameAdapterSettingsWriteMode.UpdateExisting;
        // The container path is created only when the document may be created and no mapping
        // selects an existing object; otherwise every container segment must already exist. An
        // absent Container means the root object.
        JsonNode containerNode = definition.Container is null ? root : ResolveJsonPointer(root, DecodeJsonPointer(definition.Container), createMissing: !updateExisting && !selectsExistingObjects, definition.Id);
        // Writes need an object or array to descend into; a scalar container is rejected.
        if (containerNode is not JsonObject and not JsonArray)
        {
            throw new InvalidDataException($"Settings document '{definition.Id}' has a non-container JSON target.");
        }
        // All writes are resolved before any is applied, so type and selection errors from
        // ResolveJsonWrites stop the build before the tree is changed.
        foreach (JsonSettingsWrite write in ResolveJsonWrites(definition, profile, package, containerNode, createMissing: !updateExisting))
        {
            SetJsonPointer(write.Container, write.Destination, write.Value, write.CreateMissing, definition.Id);
        }
        // The trailing "\n" makes the file end with a newline, matching the INI output.
        byte[] bytes = EncodeBounded(root.ToJsonString(OutputJsonOptions) + "\n", definition.Id);
        // The output is parsed again so that it must still meet every input bound (depth, member
        // count, name length, no duplicates); the parsed result is discarded.
        ParseJsonObject(bytes, definition.Id);
        return bytes;
    }

    /// <summary>
    /// Parses twice: a read-only JsonDocument for the bound checks, then a mutable JsonNode tree
    /// for editing.
    /// </summary>
    private static JsonObject ParseJsonObject(byte[] bytes, string documentId)
    {
        string text;
        try { text = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException error) { throw new InvalidDataException($"Settings document '{documentId}' is not strict UTF-8.", error); }
        // Strict decoding keeps a leading byte order mark as U+FEFF, so it is removed before
        // parsing.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaximumJsonDepth
            });
            // One counter is passed by reference through the whole recursion, so the member bound
            // applies to the entire document.
            int memberCount = 0;
            ValidateJsonElement(document.RootElement, depth: 0, ref memberCount, documentId);
            // The root kind is checked after the bounds, so an oversized scalar or array root
            // fails on the bounds first.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException($"Settings document '{documentId}' must contain a JSON object.");
            }
            // Property matching stays case-sensitive, so "Port" and "port" remain separate
            // properties, consistent with the ordinal duplicate check.
            return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = false }, new JsonDocumentOptions { MaxDepth = MaximumJsonDepth }) as JsonObject
                ?? throw new InvalidDataException($"Settings document '{documentId}' must contain a JSON object.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"Settings document '{documentId}' is not valid bounded JSON.", error);
        }
    }

    /// <summary>
    /// Depth counts from 0 at the root: in {"a":{"b":1}} the inner object is at depth 1 and the
    /// value 1 at depth 2.
    /// </summary>
    private static void ValidateJsonElement(JsonElement element, int depth, ref int memberCount, string documentId)
    {
        if (depth > MaximumJsonDepth)
        {
            throw new InvalidDataException($"Settings document '{documentId}' exceeds its JSON depth bound.");
        }
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                // Short-circuit order means a long name fails before the duplicate and count
                // checks; only new unique names add to the count.
                if (property.Name.Length > MaximumJsonPropertyNameLength || !names.Add(property.Name) || ++memberCount > MaximumJsonMembers)
                {
                    throw new InvalidDataException($"Settings document '{documentId}' has duplicate or unbounded JSON properties.");
                }
                ValidateJsonElement(property.Value, depth + 1, ref memberCount, documentId);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement value in element.EnumerateArray())
            {
                if (++memberCount > MaximumJsonMembers)
                {
                    throw new InvalidDataException($"Settings document '{documentId}' has too many JSON values.");
                }
                ValidateJsonElement(value, depth + 1, ref memberCount, documentId);
            }
        }
    }

    /// <summary>
    /// Walks the tokens in order from the given node; an empty token list returns that node.
    /// </summary>
    private static JsonNode ResolveJsonPointer(JsonNode root, IReadOnlyList<string> tokens, bool createMissing, string documentId)
    {
        JsonNode current = root;
        foreach (string token in tokens)
        {
            current = GetOrCreateJsonChild(current, token, createMissing, documentId);
        }
        return current;
    }

    /// <summary>
    /// Intermediate segments follow GetOrCreateJsonChild, and only the last token is assigned; an
    /// empty destination is rejected because there is nothing to assign to.
    /// </summary>
    private static void SetJsonPointer(JsonNode container, IReadOnlyList<string> tokens, MappingValue value, bool createMissing, string documentId)
    {
        if (tokens.Count == 0)
        {
            throw new InvalidDataException($"Settings document '{documentId}' has an empty JSON destination.");
        }
        JsonNode parent = container;
        for (int index = 0; index < tokens.Count - 1; index++)
        {
            parent = GetOrCreateJsonChild(parent, tokens[index], createMissing, documentId);
        }
        string leaf = tokens[^1];
        if (parent is JsonObject parentObject)
        {
            // An existing leaf must already hold the mapped type even when creation is allowed, so
            // a string mapping never replaces a number, and an explicit JSON null also fails.
            if (parentObject.TryGetPropertyValue(leaf, out JsonNode? existing))
            {
                EnsureJsonValueType(existing, value.Kind, documentId);
            }
            else if (!createMissing)
            {
                // In update mode a missing leaf means the native document lacks the key, so
                // nothing is added.
                throw IncompleteNativeDocument(documentId);
            }
            parentObject[leaf] = value.ToJsonNode();
        }
        else if (parent is JsonArray parentArray && TryParseArrayIndex(leaf, parentArray.Count, out int index))
        {
            EnsureJsonValueType(parentArray[index], value.Kind, documentId);
            parentArray[index] = value.ToJsonNode();
        }
        else
        {
            throw new InvalidDataException($"Settings document '{documentId}' has an invalid JSON destination path.");
        }
    }

    /// <summary>
    /// Explicit null children are rejected rather than replaced. Created children are objects, so a
    /// numeric token under a missing path creates a property named, for example, "0", not an array.
    /// </summary>
    private static JsonNode GetOrCreateJsonChild(JsonNode parent, string token, bool createMissing, string documentId)
    {
        if (parent is JsonObject entries)
        {
            if (entries.TryGetPropertyValue(token, out JsonNode? value))
            {
                return value ?? throw new InvalidDataException($"Settings document '{documentId}' has a null JSON path component.");
            }
            if (!createMissing)
            {
                throw IncompleteNativeDocument(documentId);
            }
            var child = new JsonObject();
            entries[token] = child;
            return child;
        }
        // Array segments use TryParseArrayIndex, so out-of-range or non-canonical indices fall
        // through to the non-container error.
        if (parent is JsonArray array && TryParseArrayIndex(token, array.Count, out int index))
        {
            return array[index] ?? throw new InvalidDataException($"Settings document '{documentId}' has a null JSON path component.");
        }
        throw new InvalidDataException($"Settings document '{documentId}' has a non-container JSON path component.");
    }

    /// <summary>
    /// Only JsonValue nodes pass; objects, arrays and null fail. An integer mapping fails against a
    /// number such as 3.5 or one beyond the Int32 range.
    /// </summary>
    private static void EnsureJsonValueType(JsonNode? node, GameAdapterDocumentValueKind kind, string documentId)
    {
        bool valid = node is JsonValue value && kind switch
        {
            GameAdapterDocumentValueKind.String => value.TryGetValue<string>(out _),
            GameAdapterDocumentValueKind.Integer => value.TryGetValue<int>(out _),
            GameAdapterDocumentValueKind.Boolean => value.TryGetValue<bool>(out _),
            _ => false
        };
        if (!valid)
        {
            throw new InvalidDataException($"Settings document '{documentId}' has a mapped JSON value with the wrong type.");
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the leading-zero rule rejects "01" while
    /// allowing "0". With count 3, "2" passes and "3" fails.
    /// </summary>
    private static bool TryParseArrayIndex(string value, int count, out int index)
    {
        index = -1;
        return value.Length > 0 && (value.Length == 1 || value[0] != '0') && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index >= 0 && index < count;
    }

    /// <summary>
    /// Splits a JSON Pointer and unescapes each token, "~1" before "~0": "/a~1b/c~0d" gives ["a/b",
    /// "c~d"], "/a~01" gives ["a~1"], and "" gives no tokens.
    /// </summary>
    private static string[] DecodeJsonPointer(string pointer) => [.. pointer.Split('/').Skip(1).Select(token => token.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal))];

    private byte[] BuildIni(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists, byte[] original, CompiledGameAdapterPackageV2 package)
    {
        // A new document starts from empty text; existing bytes must be strict UTF-8.
        string text = exists ? DecodeUtf8(original, definition.Id) : "";
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        // CRLF and lone CR are both normalized to LF before splitting, so the output uses LF only.
        List<string> lines = [.. text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n')];
        if (!exists)
        {
            // Splitting empty text yields one empty line; it is cleared so a new file does not
            // begin with a blank line.
            lines.Clear();
        }
        // Validation before editing also rejects malformed section headers and keys anywhere in
        // the file, not only in the target section.
        ValidateIniLines(lines, definition.Id);
        string section = definition.Container ?? throw new InvalidDataException($"INI settings document '{definition.Id}' has no section.");
        // Indices of every header naming the target section, matched case-insensitively; more than
        // one is ambiguous and rejected.
        int[] sections = [.. lines.Select((line, index) => (Section: TryGetIniSection(line), Index: index)).Where(item => string.Equals(item.Section, section, StringComparison.OrdinalIgnoreCase)).Select(item => item.Index)];
        if (sections.Length > 1)
        {
            throw new InvalidDataException($"INI settings document '{definition.Id}' has duplicate target sections.");
        }
        bool updateExisting = definition.WriteMode == GameAdapterSettingsWriteMode.UpdateExisting;
        int sectionIndex;
        if (sections.Length == 0)
        {
            if (updateExisting)
            {
                throw IncompleteNativeDocument(definition.Id);
            }
            // A blank separator line is added before an appended section unless the file is empty
            // or already ends with a blank line. Existing text "a=1\n" splits to ["a=1", ""], so
            // the header goes at index 2 with no extra blank line.
            if (lines.Count > 0 && lines[^1].Length != 0)
            {
                lines.Add("");
            }
            sectionIndex = lines.Count;
            lines.Add("[" + section + "]");
        }
        else
        {
            sectionIndex = sections[0];
        }
        // The section body runs from the line after its header up to the next header, or to the
        // end of the file.
        int nextSection = lines.Count;
        for (int index = sectionIndex + 1; index < lines.Count; index++)
        {
            if (TryGetIniSection(lines[index]) is not null)
            {
                nextSection = index;
                break;
            }
        }
        // Destinations that differ only in case would hit the same key, so they are rejected
        // before any line is changed.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterSettingsMapping mapping in definition.Mappings)
        {
            if (!seenKeys.Add(mapping.Destination))
            {
                throw new InvalidDataException($"INI settings document '{definition.Id}' has ambiguous target keys.");
            }
        }
        var inserted = new List<string>();
        foreach (GameAdapterSettingsMapping mapping in definition.Mappings)
        {
            // Only keys inside the target section body count; the same key in another section is
            // ignored.
            int[] keys = [.. Enumerable.Range(sectionIndex + 1, nextSection - sectionIndex - 1).Select(index => (Key: TryGetIniKey(lines[index]), Index: index)).Where(item => string.Equals(item.Key, mapping.Destination, StringComparison.OrdinalIgnoreCase)).Select(item => item.Index)];
            if (keys.Length > 1)
            {
                throw new InvalidDataException($"INI settings document '{definition.Id}' has a duplicate target key.");
            }
            MappingValue value = ResolveMappingValue(mapping, profile, package);
            if (keys.Length == 0)
            {
                if (updateExisting)
                {
                    throw IncompleteNativeDocument(definition.Id);
                }
                // Missing keys are collected and inserted together at the end of the section body,
                // in mapping order.
                inserted.Add(mapping.Destination + "=" + value.ToIniText());
            }
            else
            {
                // Only update mode checks the existing value's type; in create mode an existing
                // value of any shape is overwritten.
                if (updateExisting)
                {
                    EnsureNativeIniValueType(lines[keys[0]], value.Kind, definition.Id);
                }
                // The whole line is rewritten as "key=value" using the mapping's spelling of the
                // key, so the original spacing and key casing on that line are not kept.
                lines[keys[0]] = mapping.Destination + "=" + value.ToIniText();
            }
        }
        // Inserting after all replacements keeps the indices found above valid; nextSection was
        // computed before the insert.
        lines.InsertRange(nextSection, inserted);
        // The second validation catches mapped values that bring in control characters, exceed the
        // line length or push the line count past its bound.
        ValidateIniLines(lines, definition.Id);
        // Lines are joined with LF and a final newline is added if missing: ["[S]", "a=1"] becomes
        // "[S]\na=1\n", while input that ended in a newline already ends with an empty element.
        string output = string.Join('\n', lines);
        if (!output.EndsWith('\n'))
        {
            output += "\n";
        }
        return EncodeBounded(output, definition.Id);
    }

    /// <summary>
    /// Tab is the only control character allowed; the section and key parsers are called only to
    /// throw on malformed lines, and their results are discarded.
    /// </summary>
    private static void ValidateIniLines(IReadOnlyList<string> lines, string documentId)
    {
        if (lines.Count > MaximumIniLines)
        {
            throw new InvalidDataException($"INI settings document '{documentId}' exceeds its line-count bound.");
        }
        foreach (string line in lines)
        {
            if (line.Length > MaximumIniLineLength || line.Any(static character => character == '\0' || (char.IsControl(character) && character != '\t')))
            {
                throw new InvalidDataException($"INI settings document '{documentId}' has an invalid or unbounded line.");
            }
            TryGetIniSection(line, documentId);
            TryGetIniKey(line, documentId);
        }
    }

    /// <summary>
    /// Returns null for lines that are not headers. "[]", "[ ]", "[x" and names with surrounding
    /// spaces inside the brackets all throw; the document id is used only in the error message.
    /// </summary>
    private static string? TryGetIniSection(string line, string? documentId = null)
    {
        string trimmed = line.Trim();
        if (!trimmed.StartsWith('['))
        {
            return null;
        }
        if (!trimmed.EndsWith(']') || trimmed.Length <= 2)
        {
            throw new InvalidDataException($"INI settings document '{documentId ?? "unknown"}' has a malformed section.");
        }
        string value = trimmed[1..^1];
        if (value.Length > MaximumIniNameLength || value != value.Trim())
        {
            throw new InvalidDataException($"INI settings document '{documentId ?? "unknown"}' has an invalid section name.");
        }
        return value;
    }

    /// <summary>
    /// Blank lines, comments starting with '#' or ';', headers and lines without '=' are not keys
    /// and raise no error. The key runs up to the first '=', so "a=b=c" has key "a".
    /// </summary>
    private static string? TryGetIniKey(string line, string? documentId = null)
    {
        string trimmedStart = line.TrimStart();
        if (trimmedStart.Length == 0 || trimmedStart[0] == '#' || trimmedStart[0] == ';' || trimmedStart[0] == '[')
        {
            return null;
        }
        int equals = line.IndexOf('=');
        if (equals < 0)
        {
            return null;
        }
        string key = line[..equals].Trim();
        if (key.Length > MaximumIniNameLength || key.Length == 0 || key.Any(char.IsControl))
        {
            throw new InvalidDataException($"INI settings document '{documentId ?? "unknown"}' has an invalid key.");
        }
        return key;
    }

    /// <summary>
    /// Reads the text after the first '='. Integers may carry a sign, and booleans must be exactly
    /// one of four spellings, so "TRUE" or "1" fails a Boolean mapping.
    /// </summary>
    private static void EnsureNativeIniValueType(string line, GameAdapterDocumentValueKind kind, string documentId)
    {
        string raw = line[(line.IndexOf('=') + 1)..].Trim();
        bool valid = kind switch
        {
            GameAdapterDocumentValueKind.String => true,
            GameAdapterDocumentValueKind.Integer => int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
            GameAdapterDocumentValueKind.Boolean => raw is "true" or "false" or "True" or "False",
            _ => false
        };
        if (!valid)
        {
            throw new InvalidDataException($"INI settings document '{documentId}' has a mapped value with the wrong type.");
        }
    }

    /// <summary>
    /// Turns the mapping's source into a string, then MappingValue.Parse enforces the canonical
    /// form for ValueKind. PresenceBoolean yields "true" for any non-empty setting. Boolean parses
    /// the setting with bool.TryParse and substitutes TrueValue or FalseValue: setting "True" with
    /// TrueValue "1" and ValueKind Integer gives the integer 1.
    /// </summary>
    private MappingValue ResolveMappingValue(GameAdapterSettingsMapping mapping, ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        string source = mapping.SourceKind switch
        {
            GameAdapterDocumentValueSourceKind.ServerProfileSetting => profile.GameSettings.TryGetValue(mapping.SourceValue, out string? value) ? value : throw new InvalidDataException($"The rematerialized profile lacks setting '{mapping.SourceValue}'."),
            GameAdapterDocumentValueSourceKind.FixedValue => mapping.SourceValue,
            GameAdapterDocumentValueSourceKind.PresenceBoolean => profile.GameSettings.TryGetValue(mapping.SourceValue, out string? presence) ? presence.Length > 0 ? "true" : "false" : throw new InvalidDataException($"The rematerialized profile lacks setting '{mapping.SourceValue}'."),
            GameAdapterDocumentValueSourceKind.Boolean => profile.GameSettings.TryGetValue(mapping.SourceValue, out string? flag) && bool.TryParse(flag, out bool parsed) ? parsed ? mapping.TrueValue ?? throw new InvalidDataException("A Boolean-choice mapping lacks its true output value.") : mapping.FalseValue ?? throw new InvalidDataException("A Boolean-choice mapping lacks its false output value.") : throw new InvalidDataException($"The rematerialized profile lacks Boolean setting '{mapping.SourceValue}'."),
            GameAdapterDocumentValueSourceKind.NativeSaveRootPath => ResolveDocumentPath(mapping.SourceValue, profile.Id),
            GameAdapterDocumentValueSourceKind.PortDefinitionValue => ResolveDocumentPort(mapping.SourceValue, profile, package),
            _ => throw new InvalidDataException("The settings mapping source is unsupported.")
        };
        return MappingValue.Parse(mapping.ValueKind, source);
    }

    /// <summary>
    /// The value written into the document is the absolute path under the root, after the same
    /// reparse check used for document paths.
    /// </summary>
    private string ResolveDocumentPath(string template, Guid profileId)
    {
        string path = _paths.ResolveRootRelative(template.Replace("{profile-id}", profileId.ToString("D", CultureInfo.InvariantCulture), StringComparison.Ordinal));
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        return path;
    }

    /// <summary>
    /// Only unconditional declared ports qualify, and the chosen port must lie in the declared
    /// range with its whole span at or below 65535. Port 65535 with RequiredSpan 2 ends at 65536
    /// and is rejected; the long cast keeps that sum from overflowing.
    /// </summary>
    private static string ResolveDocumentPort(string id, ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        if (!package.PortsById.TryGetValue(id, out GameAdapterPortDefinition? port) || port.When is not null || !profile.Network.Ports.TryGetValue(id, out int selected) || selected < port.MinimumPort || selected > port.MaximumPort || (long)selected + port.RequiredSpan - 1 > ushort.MaxValue)
        {
            throw new InvalidDataException("The rematerialized profile lacks the exact unconditional document port.");
        }
        return selected.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Called before any document is read or built, so a package declaring a credential-store
    /// document stops even when other documents are valid.
    /// </summary>
    internal static void RequireRegisteredDocumentProviders(CompiledGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (package.Manifest.SettingsDocuments.Any(static document => document.Kind == GameAdapterSettingsDocumentKind.NativeCredentialStore))
        {
            throw new NotSupportedException("Existing-role credential document publication is not registered in this Peldedex release.");
        }
    }

    /// <summary>
    /// Requires an adapter that is not built in, has a compiled v2 package and whose profile states
    /// schema version 2.
    /// </summary>
    private static CompiledGameAdapterPackageV2 RequirePackageV2(ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        return resolved.IsBuiltIn is false && resolved.CompiledPackageV2 is { } package && resolved.Profile.SchemaVersion == 2
            ? package
            : throw new InvalidDataException("The settings-document writer requires a reverified schema-v2 adapter profile.");
    }

    /// <summary>
    /// The profiles must pass TrustedProfileEquality, and the signing key id and both SHA-256
    /// digests must match ordinally; any difference aborts before commit.
    /// </summary>
    private static void EnsureSameResolvedPlan(ResolvedGameAdapterRuntimeProfile initial, ResolvedGameAdapterRuntimeProfile confirmed)
    {
        CompiledGameAdapterPackageV2 first = RequirePackageV2(initial);
        CompiledGameAdapterPackageV2 second = RequirePackageV2(confirmed);
        TrustedProfileEquality.Ensure(confirmed.Profile, initial.Profile, "schema-v2 settings-document");
        if (!string.Equals(first.SigningKeyId, second.SigningKeyId, StringComparison.Ordinal) ||
            !string.Equals(first.UnsignedEnvelopeSha256, second.UnsignedEnvelopeSha256, StringComparison.Ordinal) ||
            !string.Equals(first.ArchiveSha256, second.ArchiveSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The active schema-v2 adapter changed before its settings could be committed.");
        }
    }

    /// <summary>
    /// A missing file reads as (false, empty array). FileShare.Read stops writers while the file is
    /// open, and the size is checked both from the reported length and while reading, so a file
    /// that grows past the bound still fails.
    /// </summary>
    private async Task<(bool Exists, byte[] Bytes)> ReadOriginalAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return (false, []);
        }
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            BufferSize = 16 * 1024
        });
        if (stream.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException("A settings document exceeds its safe input size bound.");
        }
        // The cast cannot overflow because the length was just checked against the one-mebibyte
        // bound.
        using var memory = new MemoryStream((int)stream.Length);
        byte[] buffer = new byte[16 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (memory.Length + read > MaximumDocumentBytes)
            {
                throw new InvalidDataException("A settings document exceeds its safe input size bound.");
            }
            memory.Write(buffer, 0, read);
        }
        return (true, memory.ToArray());
    }

    /// <summary>
    /// The temporary file is created in the target's own directory so that the later File.Move
    /// replaces the target within one directory. The reparse check is repeated after
    /// CreateDirectory because that call may create the missing path.
    /// </summary>
    private async Task StageAsync(PendingDocument document, CancellationToken cancellationToken)
    {
        string parent = Path.GetDirectoryName(document.Path) ?? throw new InvalidDataException("A settings document has no parent directory.");
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, parent);
        Directory.CreateDirectory(parent);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, parent);
        // For a target named "settings.json" this gives ".settings.json.<32 hex
        // digits>.peldedex.tmp"; the random part and FileMode.CreateNew keep an existing file from
        // being reused.
        document.TemporaryPath = Path.Combine(parent, $".{Path.GetFileName(document.Path)}.{Guid.NewGuid():N}.peldedex.tmp");
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, document.TemporaryPath);
        await using var stream = new FileStream(document.TemporaryPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
            BufferSize = 16 * 1024
        });
        await stream.WriteAsync(document.OutputBytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The file must match in both existence and every byte what BuildPendingAsync read; any
    /// difference raises IOException before any move.
    /// </summary>
    private async Task EnsureTargetUnchangedAsync(PendingDocument document, CancellationToken cancellationToken)
    {
        (bool exists, byte[] bytes) = await ReadOriginalAsync(document.Path, cancellationToken).ConfigureAwait(false);
        if (exists != document.OriginalExists || !bytes.AsSpan().SequenceEqual(document.OriginalBytes))
        {
            throw new IOException("A settings document changed while Peldedex was preparing its bounded update.");
        }
    }

    /// <summary>
    /// Moves each staged file in order. After each move TemporaryPath is cleared so the caller's
    /// cleanup skips it. On failure the moved documents are restored in reverse order; the first
    /// restore error is kept, giving IOException when all restores succeed and AggregateException
    /// otherwise.
    /// </summary>
    private void CommitAllOrRollback(IReadOnlyList<PendingDocument> pending)
    {
        var committed = new List<PendingDocument>(pending.Count);
        try
        {
            foreach (PendingDocument document in pending)
            {
                FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, document.Path);
                FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, document.TemporaryPath!);
                File.Move(document.TemporaryPath!, document.Path, overwrite: true);
                document.TemporaryPath = null;
                committed.Add(document);
            }
        }
        catch (Exception error)
        {
            Exception? rollback = null;
            foreach (PendingDocument document in committed.AsEnumerable().Reverse())
            {
                try { RestoreOriginal(document); }
                catch (Exception restoreError) { rollback ??= restoreError; }
            }
            throw rollback is null
                ? new IOException("A settings-document transaction could not be committed; original files were restored.", error)
                : new AggregateException("A settings-document transaction and its rollback both failed.", error, rollback);
        }
    }

    /// <summary>
    /// A target that did not exist before is deleted. Otherwise the original bytes go to a new
    /// rollback file flushed to disk and then moved over the target; the finally block removes the
    /// rollback file if the move did not happen.
    /// </summary>
    private void RestoreOriginal(PendingDocument document)
    {
        if (!document.OriginalExists)
        {
            File.Delete(document.Path);
            return;
        }
        string rollback = Path.Combine(Path.GetDirectoryName(document.Path)!, $".{Path.GetFileName(document.Path)}.{Guid.NewGuid():N}.peldedex.rollback.tmp");
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, rollback);
            using (var stream = new FileStream(rollback, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(document.OriginalBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(rollback, document.Path, overwrite: true);
        }
        finally { DeleteTemporaryBestEffort(rollback); }
    }

    /// <summary>
    /// A class rather than a struct, so the TemporaryPath set in StageAsync is seen by the commit
    /// loop and by MaterializeCoreAsync's cleanup.
    /// </summary>
    private sealed class PendingDocument(string path, bool originalExists, byte[] originalBytes, byte[] outputBytes)
    {
        internal string Path { get; } = path;
        internal bool OriginalExists { get; } = originalExists;
        internal byte[] OriginalBytes { get; } = originalBytes;
        internal byte[] OutputBytes { get; } = outputBytes;
        internal string? TemporaryPath { get; set; }
    }

    /// <summary>
    /// A byte order mark is kept as U+FEFF; BuildIni strips it after decoding.
    /// </summary>
    private static string DecodeUtf8(byte[] bytes, string documentId)
    {
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException error) { throw new InvalidDataException($"Settings document '{documentId}' is not strict UTF-8.", error); }
    }

    /// <summary>
    /// Encoding fails only for text strict UTF-8 cannot represent, such as a lone surrogate, and
    /// the result is then held to the same size bound as input.
    /// </summary>
    private static byte[] EncodeBounded(string value, string documentId)
    {
        byte[] bytes;
        try { bytes = StrictUtf8.GetBytes(value); }
        catch (EncoderFallbackException error) { throw new InvalidDataException($"Settings document '{documentId}' cannot be encoded as strict UTF-8.", error); }
        if (bytes.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException($"Settings document '{documentId}' exceeds its safe output size bound.");
        }
        return bytes;
    }

    private static InvalidDataException IncompleteNativeDocument(string documentId) => new($"Native settings document '{documentId}' is incomplete; Peldedex left it unchanged.");

    /// <summary>
    /// Null means nothing was staged or the file was already moved. I/O and access errors are
    /// swallowed so cleanup cannot hide the exception already in flight.
    /// </summary>
    private static void DeleteTemporaryBestEffort(string? path)
    {
        if (path is null)
        {
            return;
        }
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// When any mapping selects an existing object, failures of the listed types during the build,
    /// including those from other mappings in the same document, collapse into one uniform
    /// selection error. Without selection the original messages are kept.
    /// </summary>
    private byte[] BuildJson(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists, byte[] original, CompiledGameAdapterPackageV2 package)
    {
        if (!definition.Mappings.Any(static mapping => mapping.ExistingObject is not null))
        {
            return BuildJsonCore(definition, profile, exists, original, package);
        }
        try
        {
            return BuildJsonCore(definition, profile, exists, original, package);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or ArgumentException or InvalidOperationException)
        {
            throw InvalidExistingObjectSelection(definition.Id);
        }
    }

    /// <summary>
    /// Mappings without selection write relative to the container. Selection mappings must name one
    /// property other than the identity property; that property must already exist with the mapped
    /// type, and each object and property pair may be targeted once. Their writes never create
    /// anything. Objects are keyed by reference, so two equal-looking objects stay distinct.
    /// </summary>
    private IReadOnlyList<JsonSettingsWrite> ResolveJsonWrites(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, CompiledGameAdapterPackageV2 package, JsonNode container, bool createMissing)
    {
        var writes = new List<JsonSettingsWrite>(definition.Mappings.Count);
        var selectedProperties = new Dictionary<JsonObject, HashSet<string>>(ReferenceEqualityComparer.Instance);
        foreach (GameAdapterSettingsMapping mapping in definition.Mappings)
        {
            string[] destination = DecodeJsonPointer(mapping.Destination);
            MappingValue value = ResolveMappingValue(mapping, profile, package);
            GameAdapterExistingObjectSelection? selection = mapping.ExistingObject;
            if (selection is null)
            {
                writes.Add(new JsonSettingsWrite(container, destination, value, createMissing));
                continue;
            }
            if (destination.Length != 1 || destination[0] == selection.IdentityProperty)
            {
                throw InvalidExistingObjectSelection(definition.Id);
            }
            JsonObject jsonObject = ResolveExistingJsonObject(container, selection, definition.Id);
            EnsureJsonValueType(RequireExactSelectedProperty(jsonObject, destination[0], definition.Id), value.Kind, definition.Id);
            if (!selectedProperties.TryGetValue(jsonObject, out HashSet<string>? properties))
            {
                selectedProperties.Add(jsonObject, properties = new HashSet<string>(StringComparer.Ordinal));
            }
            if (!properties.Add(destination[0]))
            {
                throw InvalidExistingObjectSelection(definition.Id);
            }
            writes.Add(new JsonSettingsWrite(jsonObject, destination, value, CreateMissing: false));
        }
        return writes;
    }

    /// <summary>
    /// The array must hold 1 to 256 elements, and every element is checked even after a match: each
    /// must be an object with a non-empty string identity of at most 128 characters and no control
    /// characters. Identities must stay unique after NFKC normalization, trimming and case folding,
    /// so "Alpha" and "alpha" together are rejected even when selecting "Alpha". The match itself
    /// is ordinal.
    /// </summary>
    private static JsonObject ResolveExistingJsonObject(JsonNode container, GameAdapterExistingObjectSelection selection, string documentId)
    {
        string? identity;
        if (ResolveJsonPointer(container, DecodeJsonPointer(selection.ArrayPointer), createMissing: false, documentId) is not JsonArray array ||
            array.Count is > MaximumSelectedArrayObjects or 0)
        {
            throw InvalidExistingObjectSelection(documentId);
        }
        var normalizedIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonObject? selected = null;
        foreach (JsonNode? value in array)
        {
            // identity is declared outside the loop because the out variable is used across this
            // compound condition.
            if (value is not JsonObject jsonObject || RequireExactSelectedProperty(jsonObject, selection.IdentityProperty, documentId) is not JsonValue identityValue ||
                !identityValue.TryGetValue(out identity) || identity is null || identity.Length is > MaximumSelectedIdentityLength or 0 ||
                identity.Any(char.IsControl))
            {
                throw InvalidExistingObjectSelection(documentId);
            }
            string normalized = NormalizeSelectionIdentity(identity);
            if (normalized.Length == 0 || !normalizedIdentities.Add(normalized))
            {
                throw InvalidExistingObjectSelection(documentId);
            }
            if (string.Equals(identity, selection.IdentityValue, StringComparison.Ordinal))
            {
                selected = jsonObject;
            }
        }
        return selected ?? throw InvalidExistingObjectSelection(documentId);
    }

    /// <summary>
    /// Exactly one key may match the property after normalization and case folding, and that key
    /// must equal the property ordinally. For "port", an object with only "Port" fails, and one
    /// with both "port" and "PORT" also fails.
    /// </summary>
    private static JsonNode RequireExactSelectedProperty(JsonObject jsonObject, string property, string documentId)
    {
        string normalized = NormalizeSelectionIdentity(property);
        int duplicateCount = 0;
        JsonNode? value = null;
        foreach (KeyValuePair<string, JsonNode?> entry in jsonObject)
        {
            if (string.Equals(NormalizeSelectionIdentity(entry.Key), normalized, StringComparison.OrdinalIgnoreCase))
            {
                if (++duplicateCount != 1 || !string.Equals(entry.Key, property, StringComparison.Ordinal))
                {
                    throw InvalidExistingObjectSelection(documentId);
                }
                value = entry.Value;
            }
        }
        return duplicateCount == 1 ? value! : throw InvalidExistingObjectSelection(documentId);
    }

    private static string NormalizeSelectionIdentity(string value) => value.Normalize(NormalizationForm.FormKC).Trim();

    private static InvalidDataException InvalidExistingObjectSelection(string documentId) => new(
        $"Settings document '{documentId}' requires an unambiguous existing JSON object and typed property.");

    /// <summary>
    /// Flat documents have no container. A missing file is parsed from empty bytes, and
    /// destinations that differ only in case are rejected before any value is set.
    /// </summary>
    private byte[] BuildFlatKeyValue(GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists, byte[] original, CompiledGameAdapterPackageV2 package)
    {
        if (definition.Container is not null)
        {
            throw new InvalidDataException("A flat settings document cannot declare a container.");
        }
        var document = GameAdapterFlatKeyValueDocument.Parse(exists ? original : [], definition.Id);
        bool updateExisting = definition.WriteMode == GameAdapterSettingsWriteMode.UpdateExisting;
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterSettingsMapping mapping in definition.Mappings)
        {
            if (!seenKeys.Add(mapping.Destination))
            {
                throw new InvalidDataException("Duplicate flat mapped keys.");
            }
            MappingValue value = ResolveMappingValue(mapping, profile, package);
            // The update-mode flag is passed on, so GameAdapterFlatKeyValueDocument applies the
            // existing-key and type rules for that mode.
            document.SetTypedLiteral(mapping.Destination, value.ToIniText(), value.Kind, updateExisting);
        }
        return document.Encode();
    }

    /// <summary>
    /// Resolves each mapping of one declared flat document to its text and kind, in mapping order,
    /// without reading or writing any file.
    /// </summary>
    internal IReadOnlyList<GameAdapterFlatOwnedValue> ResolveFlatDeclaredValues(ResolvedGameAdapterRuntimeProfile resolved, string documentId)
    {
        CompiledGameAdapterPackageV2 package = RequirePackageV2(resolved);
        if (!package.SettingsDocumentsById.TryGetValue(documentId, out GameAdapterSettingsDocumentDefinition? definition) ||
            definition.Kind != GameAdapterSettingsDocumentKind.FlatKeyValue || definition.Container is not null)
        {
            throw new InvalidDataException("Exact flat declaration unavailable.");
        }
        return Array.AsReadOnly(definition.Mappings.Select(mapping =>
        {
            MappingValue value = ResolveMappingValue(mapping, resolved.Profile, package);
            return new GameAdapterFlatOwnedValue(mapping.Destination, value.ToIniText(), value.Kind);
        }).ToArray());
    }

    /// <summary>
    /// Runs only for documents that already exist, and only for save-root path mappings whose
    /// source names a declared save root. It reads the path the native document holds now; an
    /// absent value is accepted, and a blank one is refused.
    /// </summary>
    private void ValidateSaveRootRebinding(GameAdapterSettingsDocumentDefinition definition, PendingDocument document, ServerProfile profile, CompiledGameAdapterPackageV2 package, CancellationToken cancellationToken)
    {
        if (!document.OriginalExists)
        {
            return;
        }
        foreach (GameAdapterSettingsMapping mapping in definition.Mappings.Where(mapping => mapping.SourceKind == GameAdapterDocumentValueSourceKind.NativeSaveRootPath &&
            package.Manifest.SaveData.Roots.Any(root => root.RelativePath == mapping.SourceValue)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? nativePath = ReadNativeSaveDirectory(definition, mapping, document.OriginalBytes);
            if (nativePath is null)
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(nativePath))
            {
                throw ImportExistingSaveFirst();
            }
            // The desired directory and the package working directory are expanded from their
            // templates in the same way as document paths.
            string desired = _paths.ResolveRootRelative(mapping.SourceValue.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
            string packageRoot = _paths.ResolveRootRelative(package.Manifest.Launch.WorkingDirectoryRelativePath.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
            string native;
            try
            {
                // Rooted but not fully qualified paths, such as "\saves" or "C:saves" on Windows,
                // would resolve against an unrelated drive or current directory, so they are
                // refused.
                if (Path.IsPathRooted(nativePath) && !Path.IsPathFullyQualified(nativePath))
                {
                    throw new ArgumentException();
                }
                // Relative native paths are resolved against the package working directory.
                native = Path.GetFullPath(nativePath, packageRoot);
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException)
            {
                throw ImportExistingSaveFirst();
            }
            // Trailing separators are ignored, and case is ignored only on Windows.
            if (Path.TrimEndingDirectorySeparator(native).Equals(Path.TrimEndingDirectorySeparator(desired), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                IReadOnlyList<PortableSaveFileFingerprint> nativeManifest = PortableDirectorySaveBackupStore.ReadDirectoryManifest(_paths, package, profile.Id, native, cancellationToken);
                // An empty or missing native directory has no saves that could be lost, so the
                // rebinding is allowed.
                if (nativeManifest.Count == 0)
                {
                    continue;
                }
                IReadOnlyList<PortableSaveFileFingerprint> desiredManifest = PortableDirectorySaveBackupStore.ReadDirectoryManifest(_paths, package, profile.Id, desired, cancellationToken);
                // A populated native directory is accepted only when its file fingerprints equal
                // the managed destination's, in order; otherwise the user must import it first.
                if (!nativeManifest.SequenceEqual(desiredManifest))
                {
                    throw ImportExistingSaveFirst();
                }
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                throw ImportExistingSaveFirst();
            }
        }
    }

    /// <summary>
    /// Returns null when the destination path or key is absent. For JSON it follows the container,
    /// then any selected object, then the pointer without creating anything, and a value that is
    /// present but not a string fails. Kinds other than JSON, flat and INI are refused.
    /// </summary>
    private static string? ReadNativeSaveDirectory(GameAdapterSettingsDocumentDefinition definition, GameAdapterSettingsMapping mapping, byte[] original)
    {
        if (definition.Kind == GameAdapterSettingsDocumentKind.Json)
        {
            JsonObject root = ParseJsonObject(original, definition.Id);
            JsonNode current = root;
            if (definition.Container is not null)
            {
                current = ResolveJsonPointer(root, DecodeJsonPointer(definition.Container), createMissing: false, definition.Id);
            }
            if (mapping.ExistingObject is not null)
            {
                current = ResolveExistingJsonObject(current, mapping.ExistingObject, definition.Id);
            }
            foreach (string token in DecodeJsonPointer(mapping.Destination))
            {
                if (current is JsonObject entries && entries.TryGetPropertyValue(token, out JsonNode? value))
                {
                    current = value!;
                }
                else if (current is JsonArray array && int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index >= 0 && index < array.Count)
                {
                    current = array[index]!;
                }
                else
                {
                    return null;
                }
            }
            return current is JsonValue typedValue && typedValue.TryGetValue(out string? typed) ? typed : throw ImportExistingSaveFirst();
        }
        if (definition.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
        {
            var document = GameAdapterFlatKeyValueDocument.Parse(original, definition.Id);
            return document.ContainsKey(mapping.Destination) ? document.GetExactLiteral(mapping.Destination) : null;
        }
        if (definition.Kind == GameAdapterSettingsDocumentKind.Ini)
        {
            bool insideContainer = false;
            // The byte order mark is trimmed and CRLF normalized before scanning; a header sets
            // whether the following lines belong to the target section.
            foreach (string line in StrictUtf8.GetString(original).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                string? section = TryGetIniSection(line);
                if (section is not null)
                {
                    insideContainer = section.Equals(definition.Container, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (insideContainer && string.Equals(TryGetIniKey(line), mapping.Destination, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching key inside the target section wins, and the value is the
                    // trimmed text after the first '='.
                    return line[(line.IndexOf('=') + 1)..].Trim();
                }
            }
            return null;
        }
        throw ImportExistingSaveFirst();
    }

    /// <summary>
    /// Every save-root conflict reports this one message, whether the cause was a path error, an
    /// I/O error or a manifest difference.
    /// </summary>
    private static InvalidDataException ImportExistingSaveFirst() => new(
        "An existing native save directory differs from the managed destination. Import the complete stopped save directory first; native settings and existing saves were preserved.");

    /// <summary>
    /// Container is the document container for plain mappings, or the selected object for
    /// existing-object mappings.
    /// </summary>
    private sealed record JsonSettingsWrite(JsonNode Container, IReadOnlyList<string> Destination, MappingValue Value, bool CreateMissing);

    /// <summary>
    /// Only the field matching Kind carries meaning; the others keep default values.
    /// </summary>
    private readonly record struct MappingValue(GameAdapterDocumentValueKind Kind, string? StringValue, int IntegerValue, bool BooleanValue)
    {
        /// <summary>
        /// Integers must round-trip exactly: "007", "+5" and "-0" all parse but format differently,
        /// so they are rejected. Booleans accept only lowercase "true" and "false". The guarded
        /// arms come first, so the unguarded Integer and Boolean arms catch only non-canonical
        /// text.
        /// </summary>
        internal static MappingValue Parse(GameAdapterDocumentValueKind kind, string source) => kind switch
        {
            GameAdapterDocumentValueKind.String => new MappingValue(kind, source, 0, false),
            GameAdapterDocumentValueKind.Integer when int.TryParse(source, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int integer) &&
                string.Equals(integer.ToString(CultureInfo.InvariantCulture), source, StringComparison.Ordinal) => new MappingValue(kind, null, integer, false),
            GameAdapterDocumentValueKind.Boolean when source is "true" or "false" => new MappingValue(kind, null, 0, source == "true"),
            GameAdapterDocumentValueKind.Integer => throw new InvalidDataException("A settings-document integer value is not canonical."),
            GameAdapterDocumentValueKind.Boolean => throw new InvalidDataException("A settings-document Boolean value is not canonical."),
            _ => throw new InvalidDataException("A settings-document value kind is unsupported.")
        };

        internal JsonNode ToJsonNode() => Kind switch
        {
            GameAdapterDocumentValueKind.String => JsonValue.Create(StringValue!)!,
            GameAdapterDocumentValueKind.Integer => JsonValue.Create(IntegerValue)!,
            GameAdapterDocumentValueKind.Boolean => JsonValue.Create(BooleanValue)!,
            _ => throw new InvalidDataException("A settings-document value kind is unsupported.")
        };

        /// <summary>
        /// Booleans are written in lowercase, and strings are written as they are, with no quoting
        /// or escaping.
        /// </summary>
        internal string ToIniText() => Kind switch
        {
            GameAdapterDocumentValueKind.String => StringValue!,
            GameAdapterDocumentValueKind.Integer => IntegerValue.ToString(CultureInfo.InvariantCulture),
            GameAdapterDocumentValueKind.Boolean => BooleanValue ? "true" : "false",
            _ => throw new InvalidDataException("A settings-document value kind is unsupported.")
        };
    }
}
