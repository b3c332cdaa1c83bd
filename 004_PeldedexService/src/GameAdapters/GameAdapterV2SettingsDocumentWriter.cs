/*
 * Builds edited copies of a game's native settings files from a resolved adapter profile and
 * commits them together. MaterializeCoreAsync resolves the profile, lets BuildPendingAsync pick a
 * kind-specific Build method for each declared document, drops outputs equal to the current bytes,
 * and stages the rest as temporary files beside their targets. It then resolves again, requires
 * the same plan, re-reads every target and moves the staged files into place, restoring the
 * originals of already-moved files if a later move fails. Builders edit only the lines or nodes
 * their mappings name and refuse malformed or oversized input with InvalidDataException.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Xml;
using Peldedex.Core.Backup;
using Peldedex.Core.Packages;
using Peldedex.Core.Mods;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// The only instance fields are set in the constructor; each materialization keeps its working
/// state in its own PendingDocument list.
/// </summary>
internal sealed class GameAdapterV2SettingsDocumentWriter
{
    // A bounded, fail-closed writer for native settings documents: a malformed
    // document is refused rather than replaced by defaults, and lines it does
    // not manage are kept as they are.
    internal const int MaximumBraceBlockLines = 8192;
    /// <summary>
    /// Line-count bound for command-line documents; their per-line length reuses
    /// MaximumIniLineLength, as do brace-block and YAML lines.
    /// </summary>
    internal const int MaximumCommandLines = 4096;
    /// <summary>
    /// One mebibyte (1,048,576 bytes); applied to the bytes read from disk, to every encoded output
    /// and, as a character count, to XML input.
    /// </summary>
    internal const int MaximumDocumentBytes = 1024 * 1024;
    /// <summary>
    /// Shared by the JsonDocument parse, the JsonNode parse, ValidateJsonElement and the output
    /// serializer, so input and output are held to the same depth.
    /// </summary>
    internal const int MaximumJsonDepth = 32;
    /// <summary>
    /// Counts every object property and every array element across the whole tree, not per
    /// container.
    /// </summary>
    internal const int MaximumJsonMembers = 16_384;
    internal const int MaximumJsonPropertyNameLength = 256;
    internal const int MaximumIniLines = 16_384;
    internal const int MaximumIniLineLength = 4_096;
    internal const int MaximumIniNameLength = 128;
    /// <summary>
    /// An existing-object selection refuses an array with more than this many items, or with none.
    /// </summary>
    private const int MaximumSelectedArrayObjects = 256;
    private const int MaximumSelectedIdentityLength = 128;
    internal const int MaximumYamlLines = 8192;
    /// <summary>
    /// Emits no byte order mark and throws on invalid input, so malformed UTF-8 fails instead of
    /// turning into replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Indented output with LF line breaks; BuildJsonCore appends one final newline after the
    /// serialized root.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJsonOptions = new()
    {
        WriteIndented = true,
        NewLine = "\n",
        MaxDepth = MaximumJsonDepth
    };
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Called once before building and again just before commit; EnsureSameResolvedPlan requires
    /// both results to describe the same plan.
    /// </summary>
    private readonly Func<ServerProfile, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> _resolve;
    /// <summary>
    /// When set, replaces the game-specific materializer that MaterializeCoreAsync would otherwise
    /// create from the paths.
    /// </summary>
    private readonly StarRuptureNativeSettingsMaterializer? _starRuptureMaterializerForTest;

    // Brace-block documents (Source's game.cfg) are human-authored value lines.
    // Touch one line per mapped value and keep everything else verbatim — a file
    // Peldedex accidentally rewrote wholesale would erase the operator's own work.
    private byte[] BuildBraceBlocks(
        GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists,
        byte[] original, CompiledGameAdapterPackageV2 package)
    {
        // Destinations carry their own block and key, and a document-level container is refused.
        if (definition.Container is not null)
        {
            throw new InvalidDataException("A brace-block settings document cannot declare a container.");
        }
        // A missing file starts as empty text, which yields zero lines; each mapping below then
        // appends its block.
        var text = exists
            ? DecodeUtf8(original, definition.Id)
            : string.Empty;
        // A decoded byte order mark appears as U+FEFF; it is stripped for editing and prepended
        // again to the output.
        var hadBom = text.Length != 0 && text[0] == '\uFEFF';
        if (hadBom) text = text[1..];
        // LF is kept only for a file that has LF breaks and no CRLF at all; an empty, single-line
        // or mixed file is written with CRLF. Example: "a\nb" keeps "\n", while "a\r\nb\n" becomes
        // CRLF throughout.
        var separator = text.Contains('\n', StringComparison.Ordinal)
                        && !text.Contains("\r\n", StringComparison.Ordinal)
            ? "\n"
            : "\r\n";
        // Example: "A\r\nB\r\n" normalizes to "A\nB\n" and splits into ["A", "B", ""]; the next
        // line drops the empty entry left by the final break.
        var lines = text.Length == 0
            ? []
            : text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // A '\r' still present after CRLF normalization is a lone carriage return, which this line
        // model cannot reproduce, so the file is refused.
        if (lines.Count > MaximumBraceBlockLines
            || lines.Any(line => line.Contains('\r') || line.Length > MaximumIniLineLength))
        {
            throw new InvalidDataException(
                $"Brace-block settings document '{definition.Id}' is not a bounded line file.");
        }
        // FindTopLevelBraceBlock and SetBraceBlockValue count depth on the assumption that every
        // bracket line is closed by its own kind; this check makes that hold before any edit.
        RequireBalancedBraceBlocks(lines, definition.Id);
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A new file is always written; for an existing file only a line actually changed by
        // SetBraceBlockValue triggers re-encoding.
        var changed = !exists;
        foreach (var mapping in definition.Mappings)
        {
            // Two destinations differing only in case count as one target and are refused as a
            // duplicate.
            if (!GameAdapterBraceBlocksSyntax.TryParse(mapping.Destination, out var block, out var key)
                || !touched.Add(mapping.Destination))
            {
                throw new InvalidDataException(
                    $"Brace-block settings document '{definition.Id}' has an invalid or duplicate destination.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            // Booleans are rendered capitalized as True/False here, unlike the lowercase form
            // MappingValue.ToIniText produces for INI and flat documents.
            var literal = value.Kind switch
            {
                GameAdapterDocumentValueKind.String => value.StringValue ?? string.Empty,
                GameAdapterDocumentValueKind.Integer =>
                    value.IntegerValue.ToString(CultureInfo.InvariantCulture),
                GameAdapterDocumentValueKind.Boolean => value.BooleanValue ? "True" : "False",
                _ => throw new InvalidDataException("A brace-block settings value kind is unsupported.")
            };
            // The rendered text must be accepted by the brace-block value syntax before it is
            // placed on a line.
            if (!GameAdapterBraceBlocksSyntax.IsValue(literal))
            {
                throw new InvalidDataException(
                    $"Brace-block settings document '{definition.Id}' cannot hold that value.");
            }
            changed |= SetBraceBlockValue(lines, block, key, literal, definition.Id);
        }
        // Returning the original bytes makes the output compare equal to them, so
        // MaterializeCoreAsync drops the document instead of staging it.
        if (!changed) return original;
        // Every line, the last included, ends with the chosen separator.
        var output = string.Join(separator, lines) + separator;
        return EncodeBounded(hadBom ? "\uFEFF" + output : output, definition.Id);
    }

    // Find the block by its own name: the nearest non-blank line above a
    // top-level `{`, with nested blocks and `[ ]` lists balanced. The key line
    // is replaced keeping its indentation; a key inside a nested block is never
    // touched, and a key set twice in the block is refused.
    internal static bool SetBraceBlockValue(
        List<string> lines, string block, string key, string value, string documentId)
    {
        // An empty value writes the bare key with no trailing space.
        var output = value.Length == 0 ? key : key + " " + value;
        // FindTopLevelBraceBlock throws if the block name appears twice at top level, so at most
        // one block is edited.
        var (start, end) = FindTopLevelBraceBlock(lines, block, documentId);
        if (start < 0)
        {
            // The block is missing from the operator's file: append a complete
            // block under the same name FindTopLevelBraceBlock keys on.
            lines.AddRange([block, "{", "\t" + output, "}"]);
            return true;
        }
        // Depth is relative to the block's own braces: only lines at depth zero here are direct
        // members of the block.
        var depth = 0;
        var match = -1;
        for (var index = start + 1; index < end; index++)
        {
            var trimmed = lines[index].Trim();
            // Only a line that is exactly one bracket after trimming changes depth; a bracket
            // sharing a line with other text is ordinary content.
            if (trimmed == "{" || trimmed == "[")
            {
                depth++;
                continue;
            }
            if (trimmed == "}" || trimmed == "]")
            {
                depth--;
                continue;
            }
            // Lines inside nested blocks or lists, blank lines and // comments cannot be the key
            // line.
            if (depth != 0 || trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }
            // Example: for key "maxplayers", the trimmed line "MaxPlayers 16" matches because only
            // its first token is compared, ignoring case.
            if (string.Equals(BraceBlockKeyOf(trimmed), key, StringComparison.OrdinalIgnoreCase))
            {
                if (match >= 0)
                {
                    throw new InvalidDataException(
                        $"Brace-block settings document '{documentId}' sets '{block}/{key}' more than once.");
                }
                match = index;
            }
        }
        if (match < 0)
        {
            // Block present but key absent: insert the line just before the
            // block's own closing brace.
            lines.Insert(end, "\t" + output);
            return true;
        }
        // Keeps the original leading whitespace and replaces everything after it. Example:
        // "\tMaxPlayers 8" set to 16 becomes "\tmaxplayers 16", with the key spelled as the
        // mapping spells it.
        var existing = lines[match];
        var updated = existing[..^existing.TrimStart().Length] + output;
        // An identical line reports false so the caller can return an untouched file as its
        // original bytes.
        if (string.Equals(existing, updated, StringComparison.Ordinal))
        {
            return false;
        }
        lines[match] = updated;
        return true;
    }

    // Bounds of the top-level block whose own name sits on the nearest
    // non-blank line above its brace. (-1, -1) when the document has no such block.
    private static (int Start, int End) FindTopLevelBraceBlock(
        List<string> lines, string block, string documentId)
    {
        // Relies on RequireBalancedBraceBlocks having run, so depth never goes negative and every
        // opened block has an end.
        var depth = 0;
        var start = -1;
        var end = -1;
        for (var index = 0; index < lines.Count; index++)
        {
            var trimmed = lines[index].Trim();
            if (trimmed == "{" || trimmed == "[")
            {
                // Only a top-level "{" can open the named block; a top-level "[" list counts for
                // depth but is never matched by name.
                if (depth == 0 && trimmed == "{"
                    && string.Equals(PreviousBraceBlockName(lines, index), block,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A second top-level block with the same name makes the target ambiguous and
                    // is refused.
                    if (start >= 0)
                    {
                        throw new InvalidDataException(
                            $"Brace-block settings document '{documentId}' has the block '{block}' more than once.");
                    }
                    start = index;
                }
                depth++;
                continue;
            }
            if (trimmed == "}" || trimmed == "]")
            {
                depth--;
                // The first close that returns depth to zero after start is the matched block's
                // own closing line; later blocks leave end unchanged.
                if (depth == 0 && start >= 0 && end < 0)
                {
                    end = index;
                }
            }
        }
        return (start, end);
    }

    private static string? PreviousBraceBlockName(List<string> lines, int braceIndex)
    {
        // Walks upward past blank and // comment lines; the first other line, trimmed, is the
        // candidate name even if it is itself a bracket line. Returns null at the top of the file,
        // which matches no block.
        for (var index = braceIndex - 1; index >= 0; index--)
        {
            var line = lines[index].Trim();
            if (line.Length != 0 && !line.StartsWith("//", StringComparison.Ordinal))
            {
                return line;
            }
        }
        return null;
    }

    private static string BraceBlockKeyOf(string trimmed)
    {
        // The key is the text before the first space or tab; a line with neither is all key.
        // Example: "hostname My Server" gives "hostname".
        var separator = trimmed.IndexOfAny([' ', '\t']);
        return separator < 0 ? trimmed : trimmed[..separator];
    }

    private static void RequireBalancedBraceBlocks(List<string> lines, string documentId)
    {
        // Tracks which bracket kind opened each level, so "{" closed by "]" is refused just like a
        // missing or extra close.
        Stack<char> open = new();
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed == "{" || trimmed == "[")
            {
                open.Push(trimmed[0]);
            }
            else if (trimmed == "}" || trimmed == "]")
            {
                if (open.Count == 0
                    || open.Pop() != (trimmed == "}" ? '{' : '['))
                {
                    throw new InvalidDataException(
                        $"Brace-block settings document '{documentId}' has unbalanced braces.");
                }
            }
        }
        // Anything still open at end of file is refused too.
        if (open.Count != 0)
        {
            throw new InvalidDataException(
                $"Brace-block settings document '{documentId}' has unbalanced braces.");
        }
    }

    private byte[] BuildCommandLines(
        GameAdapterSettingsDocumentDefinition definition, ServerProfile profile, bool exists,
        byte[] original, CompiledGameAdapterPackageV2 package)
    {
        if (definition.Container is not null)
        {
            throw new InvalidDataException("A command-line settings document cannot declare a container.");
        }

        // Reads lines the same way as the brace-block writer: strip and remember a BOM, keep LF
        // only for an LF-only file, drop the empty entry after a final break.
        var text = exists ? DecodeUtf8(original, definition.Id) : string.Empty;
        var hadBom = text.Length != 0 && text[0] == '\uFEFF';
        if (hadBom) text = text[1..];
        var separator = text.Contains('\n', StringComparison.Ordinal)
                        && !text.Contains("\r\n", StringComparison.Ordinal)
            ? "\n"
            : "\r\n";
        var lines = text.Length == 0
            ? []
            : text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // Refuses files longer than MaximumCommandLines or holding a lone carriage return or an
        // over-long line.
        if (lines.Count > MaximumCommandLines
            || lines.Any(line => line.Contains('\r') || line.Length > MaximumIniLineLength))
        {
            throw new InvalidDataException(
                $"Command-line settings document '{definition.Id}' is not a bounded line file.");
        }

        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in definition.Mappings)
        {
            // Each destination must be a well-formed command and appear once per document,
            // ignoring case.
            if (!GameAdapterCommandLinesSyntax.IsCommand(mapping.Destination) || !touched.Add(mapping.Destination))
            {
                throw new InvalidDataException(
                    $"Command-line settings document '{definition.Id}' has an invalid or duplicate command.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            // Integers render canonically.
            var literal = value.Kind switch
            {
                GameAdapterDocumentValueKind.String => value.StringValue ?? string.Empty,
                GameAdapterDocumentValueKind.Integer =>
                    value.IntegerValue.ToString(CultureInfo.InvariantCulture),
                _ => throw new InvalidDataException("A command-line settings value kind is unsupported.")
            };
            // The value must pass the command-line value syntax before it is joined to the
            // command.
            if (!GameAdapterCommandLinesSyntax.IsValue(literal))
            {
                throw new InvalidDataException(
                    $"Command-line settings document '{definition.Id}' cannot hold a line break in a value.");
            }
            // Example: command "+maxplayers" with value 16 gives "+maxplayers 16"; an empty value
            // leaves the command alone on its line.
            var line = literal.Length == 0 ? mapping.Destination : mapping.Destination + " " + literal;
            // CommandOf is applied to every line of the file, so a command is found anywhere,
            // ignoring case; a second occurrence is refused rather than guessing which one counts.
            var matches = Enumerable.Range(0, lines.Count)
                .Where(index => string.Equals(
                    CommandOf(lines[index]), mapping.Destination, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (matches.Length > 1)
            {
                throw new InvalidDataException(
                    $"Command-line settings document '{definition.Id}' has the command '{mapping.Destination}' more than once.");
            }
            // The whole matched line is replaced, so its leading indentation and any trailing text
            // are not kept.
            if (matches.Length == 1)
            {
                lines[matches[0]] = line;
            }
            else
            {
                // A missing command is appended.
                lines.Add(line);
            }
        }

        // There is no change tracking here; an output equal to the original bytes is dropped by
        // the byte comparison in MaterializeCoreAsync.
        var output = string.Join(separator, lines) + separator;
        return EncodeBounded(hadBom ? "\uFEFF" + output : output, definition.Id);
    }

    // A command is its first whitespace-delimited token; a line that does not
    // begin with one (blank, comment) is none.
    internal static string? CommandOf(string line)
    {
        // Only spaces and tabs are trimmed. Example: "  +port 27015" gives "+port"; "// note" and
        // an empty line give null.
        var trimmed = line.TrimStart([' ', '\t']);
        if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }
        var separator = trimmed.IndexOfAny([' ', '\t']);
        return separator < 0 ? trimmed : trimmed[..separator];
    }

    /// <summary>
    /// Binds the resolver's ResolveAsync as the resolve delegate; a null resolver is rejected
    /// before the method group is taken.
    /// </summary>
    internal GameAdapterV2SettingsDocumentWriter(
        PeldedexPaths paths,
        GameAdapterRuntimeProfileResolver runtimeProfileResolver)
        : this(paths, (runtimeProfileResolver ?? throw new ArgumentNullException(nameof(runtimeProfileResolver))).ResolveAsync)
    {
    }

    internal GameAdapterV2SettingsDocumentWriter(
        PeldedexPaths paths,
        Func<ServerProfile, CancellationToken, Task<ResolvedGameAdapterRuntimeProfile>> resolve,
        StarRuptureNativeSettingsMaterializer? starRuptureMaterializerForTest = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        // Null in ordinary use; MaterializeCoreAsync then creates its own materializer when the
        // package selects that game.
        _starRuptureMaterializerForTest = starRuptureMaterializerForTest;
    }

    internal Task MaterializeAsync(ServerProfile untrustedProfile, CancellationToken cancellationToken)
    {
        // Ordinary entry point: with no admission, every hold check uses the external-mutation
        // guard and a console-owned declaration is refused.
        return MaterializeCoreAsync(untrustedProfile, null, cancellationToken);
    }

    // Read-only first-run preflight: true when every document the game must
    // already have created can be built, false when one is missing, unreadable
    // or incomplete. Console-owned declarations cannot use this preflight.
    internal async Task<bool> NativeFirstRunDocumentsAreCompleteAsync(
        ResolvedGameAdapterRuntimeProfile selected, CancellationToken cancellationToken)
    {
        // RequirePackageV2 throws if the profile has no compiled schema-v2 package; that exception
        // is not turned into false.
        var package = RequirePackageV2(selected);
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            throw new NotSupportedException(
                "Console-owned native settings cannot use the ordinary first-run preflight.");
        }
        RequireRegisteredDocumentProviders(package);
        // Only ExistingOnly documents are checked, because those are the ones BuildPendingAsync
        // refuses when the game has not created them.
        foreach (var definition in package.Manifest.SettingsDocuments
                     .Where(document => document.WriteMode == GameAdapterSettingsWriteMode.ExistingOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Builds the output in memory and discards it: nothing is staged, moved or
                // hold-checked on this path.
                await BuildPendingAsync(definition, selected.Profile!, package, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Only malformed, unreadable or inaccessible documents map to false; any other
                // exception, such as cancellation or the InvalidOperationException for an unknown
                // public address, propagates.
                return false;
            }
        }
        return true;
    }

    // Console-owned preparation: runs under the owner's admitted initial hold,
    // which every hold check in MaterializeCoreAsync verifies instead of the
    // ordinary external-mutation guard.
    internal Task MaterializeForConsoleOwnerPreparationAsync(
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial,
        ServerProfile untrustedProfile,
        CancellationToken cancellationToken)
    {
        // The admission must be present; passing it switches every hold check in
        // MaterializeCoreAsync to RequireSettingsPreparation.
        ArgumentNullException.ThrowIfNull(exactInitial);
        return MaterializeCoreAsync(untrustedProfile, exactInitial, cancellationToken);
    }

    private async Task MaterializeCoreAsync(
        ServerProfile untrustedProfile,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission? exactInitial,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(untrustedProfile);
        // First resolution; its profile supplies every value built below, and its package identity
        // is compared with the confirming resolution before commit.
        var initial = await _resolve(untrustedProfile, cancellationToken).ConfigureAwait(false);
        var package = RequirePackageV2(initial);
        RequireRegisteredDocumentProviders(package);
        // Checked before any file is read, then again before each staged write and twice more
        // around the final checks.
        RequireDirectPreparationHold(initial);
        // Without an admission, a console-owned declaration is refused: only
        // the authenticated owner prepares its native settings.
        if (exactInitial is null && ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(initial))
        {
            throw new NotSupportedException(
                "Console-native settings are prepared only by the authenticated owner at startup.");
        }

        // The game-specific materializer runs only for packages it recognizes and contributes its
        // own pending documents.
        var starRupture = StarRuptureNativeSettingsMaterializer.IsSelected(package)
            ? _starRuptureMaterializerForTest ?? new StarRuptureNativeSettingsMaterializer(_paths)
            : null;
        // Nothing to write at all: no documents declared and no game-specific materializer.
        if (package.Manifest.SettingsDocuments.Count == 0 && starRupture is null)
        {
            return;
        }

        // Only when a declared document is actually mapped from the public
        // address: starting an unrelated adapter must not require this PC to
        // reach an external service first.
        if (package.Manifest.SettingsDocuments.Any(
                document => document.Mappings.Any(
                    mapping => mapping.SourceKind == GameAdapterDocumentValueSourceKind.PublicIpv4)))
        {
            // Runs before any document is built, ahead of the ResolveMappingValue calls that read
            // the address.
            await KnownPublicIpv4.EnsureAsync(_paths, DateTimeOffset.UtcNow, cancellationToken)
                .ConfigureAwait(false);
        }

        // Documents from the game-specific materializer come first, and the commit moves files in
        // this list order.
        var pending = new List<PendingDocument>(package.Manifest.SettingsDocuments.Count);
        if (starRupture is not null)
        {
            // ReadOriginalAsync is passed in, so those documents are read under the same size
            // bound and reparse-point check.
            var native = await starRupture.BuildAsync(
                    initial.Profile!, package, ReadOriginalAsync, cancellationToken)
                .ConfigureAwait(false);
            pending.AddRange(native.Select(document => new PendingDocument(
                document.Path, document.OriginalExists, document.Original, document.Output)));
        }
        foreach (var definition in package.Manifest.SettingsDocuments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Documents are built in declaration order; the first failure aborts the whole
            // materialization before anything is written.
            var document = await BuildPendingAsync(definition, initial.Profile!, package, cancellationToken)
                .ConfigureAwait(false);
            // Runs after building, so the original bytes have already passed the document kind's
            // parser.
            ValidateSaveRootRebinding(
                definition, document, initial.Profile!, package, cancellationToken);
            pending.Add(document);
        }
        // Byte-equal outputs are dropped; if nothing remains, no temporary file is created and no
        // second resolution happens.
        pending.RemoveAll(document => document.OutputBytes.AsSpan()
            .SequenceEqual(document.OriginalBytes));
        if (pending.Count == 0)
        {
            return;
        }

        try
        {
            // Each staged write is preceded by a hold check, so a hold lost midway stops further
            // staging and the finally block removes what was staged.
            foreach (var document in pending)
            {
                RequireDirectPreparationHold(initial);
                await StageAsync(document, cancellationToken).ConfigureAwait(false);
            }
            // The second resolution must produce the same profile and package identity, or the
            // staged files are discarded.
            var confirmed = await _resolve(untrustedProfile, cancellationToken).ConfigureAwait(false);
            EnsureSameResolvedPlan(initial, confirmed);
            RequireDirectPreparationHold(confirmed);
            // Every target is re-read and compared with the bytes its output was built from; an
            // edit in the meantime aborts with IOException.
            foreach (var document in pending)
            {
                await EnsureTargetUnchangedAsync(document, cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The game-specific materializer's EnsureStopped runs just before the last hold check
            // and the commit.
            starRupture?.EnsureStopped(confirmed);
            RequireDirectPreparationHold(confirmed);
            CommitAllOrRollback(pending);
        }
        finally
        {
            // Commit clears TemporaryPath on each moved document, so this removes only files that
            // were staged but never moved.
            foreach (var document in pending)
            {
                DeleteTemporaryBestEffort(document.TemporaryPath);
            }
        }

        // Chooses the hold check for this call: the external-mutation guard without an admission,
        // the admission's settings-preparation check with one. Cancellation is observed first.
        void RequireDirectPreparationHold(ResolvedGameAdapterRuntimeProfile selected)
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

    private async Task<PendingDocument> BuildPendingAsync(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        // A mapping from a game setting that is a conditional port's value is
        // dropped when the profile did not select that port's condition.
        definition = definition with
        {
            Mappings = [.. definition.Mappings.Where(mapping =>
                mapping.SourceKind != GameAdapterDocumentValueSourceKind.Setting
                || !package.Manifest.Ports.Any(port =>
                    port.ValueSettingId == mapping.SourceValue
                    && port.When is { } when
                    && (!profile.GameSettings.TryGetValue(when.SettingId, out var selected)
                        || selected != when.EqualsValue)))]
        };
        // Example: a relative path containing "{profile-id}" gets the profile GUID in hyphenated D
        // format before being resolved under the root.
        var path = _paths.ResolveRootRelative(
            definition.RelativePath.Replace("{profile-id}", profile.Id.ToString("D", CultureInfo.InvariantCulture), StringComparison.Ordinal));
        // Checked before the file is read; ReadOriginalAsync repeats the check for an existing
        // file.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        var (exists, original) = await ReadOriginalAsync(path, cancellationToken).ConfigureAwait(false);
        // An ExistingOnly document the game has not created yet is refused instead of being
        // created from defaults.
        if (!exists && definition.WriteMode == GameAdapterSettingsWriteMode.ExistingOnly)
        {
            throw new InvalidDataException(
                $"Native settings document '{definition.Id}' has not been created by the game.");
        }
        // Each builder receives the original bytes and returns the bytes to write, which may equal
        // the original.
        var output = definition.Kind switch
        {
            GameAdapterSettingsDocumentKind.Json => BuildJson(definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.Ini => BuildIni(definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.FlatKeyValue => BuildFlatKeyValue(
                definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.CommandLines => BuildCommandLines(
                definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.SeedFile => BuildSeedFile(definition, exists, original),
            GameAdapterSettingsDocumentKind.Xml => BuildXml(
                definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.Yaml => BuildYaml(
                definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.BraceBlocks => BuildBraceBlocks(
                definition, profile, exists, original, package),
            GameAdapterSettingsDocumentKind.LineList => BuildLineList(
                definition, profile, exists, original, package),
            _ => throw new InvalidDataException("The settings-document kind is unsupported.")
        };
        if (output.Length > MaximumDocumentBytes)
        {
            // Enforced on the returned bytes, whichever writer produced them.
            throw new InvalidDataException(
                $"Settings document '{definition.Id}' exceeds its safe output size bound.");
        }
        return new PendingDocument(path, exists, original, output);
    }

    private byte[] BuildJsonCore(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        var hasExistingObject = definition.Mappings.Any(mapping => mapping.ExistingObject is not null);
        // An `existingObject` selection edits a record the game already created;
        // an absent document has nothing to select. Fail closed here rather than
        // trust the manifest author.
        if (hasExistingObject && !exists)
        {
            throw InvalidExistingObjectSelection(definition.Id);
        }
        // An existing file is parsed as is; a new one starts from the definition's InitialJson,
        // parsed under the same bounds, or from an empty object.
        var root = exists
            ? ParseJsonObject(original, definition.Id)
            : definition.InitialJson is null
                ? new JsonObject()
                : ParseJsonObject(StrictUtf8.GetBytes(definition.InitialJson), definition.Id);
        // Only ExistingOnly documents refuse to create missing properties and intermediate
        // objects.
        var createMissing = definition.WriteMode != GameAdapterSettingsWriteMode.ExistingOnly;
        // The container of a selected existing object is never synthesized.
        var container = definition.Container is null
            ? root
            : ResolveJsonPointer(
                root, DecodeJsonPointer(definition.Container), createMissing && !hasExistingObject, definition.Id);
        // The container pointer may resolve to a scalar; writes can only go into an object or an
        // array.
        if (container is not JsonObject and not JsonArray)
        {
            throw new InvalidDataException(
                $"Settings document '{definition.Id}' has a non-container JSON target.");
        }
        // Writes are planned first by ResolveJsonWrites, which resolves every value and selection,
        // then applied in mapping order.
        foreach (var write in ResolveJsonWrites(definition, profile, package, container, createMissing))
        {
            SetJsonPointer(
                write.Container,
                write.Destination,
                write.Value,
                write.CreateMissing,
                definition.Id);
        }
        // Serialized with LF line breaks and indentation, plus one trailing newline; the result is
        // capped at MaximumDocumentBytes.
        var bytes = EncodeBounded(
            root.ToJsonString(OutputJsonOptions) + "\n",
            definition.Id);
        // Re-parsing the output holds what will be written to the same depth, member and
        // duplicate-name bounds as what was read.
        ParseJsonObject(bytes, definition.Id);
        return bytes;
    }

    private static JsonObject ParseJsonObject(byte[] bytes, string documentId)
    {
        string text;
        try
        {
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' is not strict UTF-8.", exception);
        }
        // A leading BOM is dropped before parsing; the output written by BuildJsonCore never
        // carries one.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        try
        {
            // Trailing commas and comments are refused, so only strict JSON passes.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaximumJsonDepth
            });
            var members = 0;
            // The bounds pass runs on the read-only JsonDocument before the mutable JsonNode tree
            // is built from the same text.
            ValidateJsonElement(document.RootElement, 0, ref members, documentId);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    $"Settings document '{documentId}' must contain a JSON object.");
            }
            // Parsed a second time into JsonNode form for editing; PropertyNameCaseInsensitive
            // false keeps property lookups ordinal.
            return JsonNode.Parse(
                    text,
                    new JsonNodeOptions { PropertyNameCaseInsensitive = false },
                    new JsonDocumentOptions { MaxDepth = MaximumJsonDepth })
                as JsonObject
                ?? throw new InvalidDataException(
                    $"Settings document '{documentId}' must contain a JSON object.");
        }
        catch (JsonException exception)
        {
            // A not-JSON document surfaces as InvalidDataException, like every
            // other malformed document this writer refuses.
            throw new InvalidDataException(
                $"Settings document '{documentId}' is not valid bounded JSON.", exception);
        }
    }

    private static void ValidateJsonElement(
        JsonElement element, int depth, ref int memberCount, string documentId)
    {
        // The root is depth 0, so nesting up to MaximumJsonDepth levels is accepted. Scalars end
        // the recursion.
        if (depth > MaximumJsonDepth)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' exceeds its JSON depth bound.");
        }
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Duplicate names are detected here with an ordinal comparison, so "a" and "A" may
            // coexist but "a" twice is refused.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                // The shared counter is incremented for each property before recursing, so the
                // bound covers the document as a whole.
                if (property.Name.Length > MaximumJsonPropertyNameLength
                    || !names.Add(property.Name)
                    || ++memberCount > MaximumJsonMembers)
                {
                    throw new InvalidDataException(
                        $"Settings document '{documentId}' has duplicate or unbounded JSON properties.");
                }
                ValidateJsonElement(property.Value, depth + 1, ref memberCount, documentId);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in element.EnumerateArray())
            {
                if (++memberCount > MaximumJsonMembers)
                {
                    throw new InvalidDataException(
                        $"Settings document '{documentId}' has too many JSON values.");
                }
                ValidateJsonElement(value, depth + 1, ref memberCount, documentId);
            }
        }
    }

    private static JsonNode ResolveJsonPointer(
        JsonNode root,
        IReadOnlyList<string> tokens,
        bool createMissing,
        string documentId)
    {
        // Walks each decoded token in turn; an empty token list returns the starting node itself.
        JsonNode current = root;
        foreach (var token in tokens)
        {
            current = GetOrCreateJsonChild(current, token, createMissing, documentId);
        }
        return current;
    }

    private static void SetJsonPointer(
        JsonNode container,
        IReadOnlyList<string> tokens,
        MappingValue value,
        bool createMissing,
        string documentId)
    {
        // An empty pointer has no final token to set and is refused.
        if (tokens.Count == 0)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' has an empty JSON destination.");
        }
        JsonNode current = container;
        // Intermediate tokens are resolved or, when allowed, created as objects; only the final
        // token is written.
        for (var index = 0; index < tokens.Count - 1; index++)
        {
            current = GetOrCreateJsonChild(current, tokens[index], createMissing, documentId);
        }
        var token = tokens[^1];
        if (current is JsonObject jsonObject)
        {
            // An existing property keeps its JSON type: the mapped kind must match what the
            // document already holds, and a JSON null never matches.
            if (jsonObject.TryGetPropertyValue(token, out var existing))
            {
                EnsureJsonValueType(existing, value.Kind, documentId);
            }
            else if (!createMissing)
            {
                throw IncompleteNativeDocument(documentId);
            }
            jsonObject[token] = value.ToJsonNode();
            return;
        }
        // An array element can only be replaced in place; the index must already exist, so arrays
        // never grow.
        if (current is JsonArray jsonArray && TryParseArrayIndex(token, jsonArray.Count, out var arrayIndex))
        {
            EnsureJsonValueType(jsonArray[arrayIndex], value.Kind, documentId);
            jsonArray[arrayIndex] = value.ToJsonNode();
            return;
        }
        throw new InvalidDataException(
            $"Settings document '{documentId}' has an invalid JSON destination path.");
    }

    private static JsonNode GetOrCreateJsonChild(
        JsonNode parent,
        string token,
        bool createMissing,
        string documentId)
    {
        if (parent is JsonObject obj)
        {
            // A property present with a JSON null cannot be walked through and is refused.
            if (obj.TryGetPropertyValue(token, out var value))
            {
                return value ?? throw new InvalidDataException(
                    $"Settings document '{documentId}' has a null JSON path component.");
            }
            if (!createMissing)
            {
                throw IncompleteNativeDocument(documentId);
            }
            // Only objects are created for missing path steps. Example: "/server/port" on {} with
            // creation allowed adds "server": {} and then sets "port" inside it.
            var child = new JsonObject();
            obj[token] = child;
            return child;
        }
        if (parent is JsonArray array && TryParseArrayIndex(token, array.Count, out var index))
        {
            return array[index] ?? throw new InvalidDataException(
                $"Settings document '{documentId}' has a null JSON path component.");
        }
        throw new InvalidDataException(
            $"Settings document '{documentId}' has a non-container JSON path component.");
    }

    private static void EnsureJsonValueType(
        JsonNode? node, GameAdapterDocumentValueKind kind, string documentId)
    {
        // Only a scalar that converts to the mapped kind passes; for Integer the current number
        // must also fit in an int.
        var valid = node is JsonValue value && kind switch
        {
            GameAdapterDocumentValueKind.String => value.TryGetValue<string>(out _),
            GameAdapterDocumentValueKind.Integer => value.TryGetValue<int>(out _),
            GameAdapterDocumentValueKind.Boolean => value.TryGetValue<bool>(out _),
            _ => false
        };
        if (!valid)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' has a mapped JSON value with the wrong type.");
        }
    }

    private static bool TryParseArrayIndex(string value, int count, out int index)
    {
        index = -1;
        // Canonical decimal only: no sign, spaces or leading zeros, and within the current length.
        // Example: with count 3, "0" and "2" pass; "01", "-1" and "3" fail.
        return value.Length != 0
               && (value.Length == 1 || value[0] != '0')
               && int.TryParse(
                   value,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out index)
               && index >= 0
               && index < count;
    }

    private static string[] DecodeJsonPointer(string pointer)
    {
        // The part before the first '/' is skipped, so "" gives no tokens and "/a~1b/c" gives
        // ["a/b", "c"]. Replacing ~1 before ~0 follows the JSON Pointer rule, so "~01" decodes to
        // "~1", not "/".
        return pointer.Split('/')
            .Skip(1)
            .Select(token => token.Replace("~1", "/", StringComparison.Ordinal)
                .Replace("~0", "~", StringComparison.Ordinal))
            .ToArray();
    }

    private byte[] BuildIni(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        var text = exists ? DecodeUtf8(original, definition.Id) : string.Empty;
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        // Lone CR, CRLF and LF are all treated as line breaks; the output below uses LF only and
        // does not restore a BOM.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n').ToList();
        // Splitting empty text yields one empty line; clearing it lets a new file start with zero
        // lines.
        if (!exists) lines.Clear();
        // Validated before editing to refuse malformed input, and again after editing so generated
        // lines meet the same bounds.
        ValidateIniLines(lines, definition.Id);

        // The definition must name a container; mappings are then grouped by the section
        // IniSectionOf returns for each.
        if (definition.Container is null)
        {
            throw new InvalidDataException($"INI settings document '{definition.Id}' has no section.");
        }
        // Sections are grouped ignoring case, matching how ApplyIniSection finds section headers.
        foreach (var sectionGroup in definition.Mappings
            .GroupBy(mapping => GameAdapterPackageV2Codec.IniSectionOf(definition, mapping), StringComparer.OrdinalIgnoreCase))
        {
            ApplyIniSection(
                lines, sectionGroup.Key, sectionGroup.ToArray(), definition, profile, package);
        }

        ValidateIniLines(lines, definition.Id);
        // Example: an existing file ending in "\n" splits with a final empty line, so the join
        // already ends with "\n" and nothing is added.
        var rendered = string.Join('\n', lines);
        if (!rendered.EndsWith('\n')) rendered += "\n";
        return EncodeBounded(rendered, definition.Id);
    }

    private void ApplyIniSection(
        List<string> lines,
        string container,
        IReadOnlyList<GameAdapterSettingsMapping> mappings,
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        // Finds every header with this name, ignoring case; more than one makes the target section
        // ambiguous.
        var sections = Enumerable.Range(0, lines.Count)
            .Select(index => (Name: TryGetIniSection(lines[index]), Index: index))
            .Where(item => string.Equals(item.Name, container, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Index)
            .ToArray();
        if (sections.Length > 1)
        {
            throw new InvalidDataException(
                $"INI settings document '{definition.Id}' has duplicate target sections.");
        }
        // A native-requiring section is incomplete if its owner has not yet
        // created it; appending one would ask the native reader to turn the
        // malformed document into live defaults. Existing keys outside the
        // profile remain untouched for a true create-if-missing managed file.
        var requireNative = definition.WriteMode == GameAdapterSettingsWriteMode.ExistingOnly;
        int sectionStart;
        if (sections.Length == 0)
        {
            if (requireNative)
            {
                throw IncompleteNativeDocument(definition.Id);
            }
            // Never split the last user line with a generated header.
            if (lines.Count != 0 && lines[^1].Length != 0) lines.Add(string.Empty);
            // The new header goes after all existing lines, so the new section runs to end of
            // file.
            sectionStart = lines.Count;
            lines.Add($"[{container}]");
        }
        else
        {
            sectionStart = sections[0];
        }
        // The section runs to the next header or to end of file; blank and comment lines before
        // the next header belong to it.
        var sectionEnd = lines.Count;
        for (var index = sectionStart + 1; index < lines.Count; index++)
        {
            if (TryGetIniSection(lines[index]) is not null)
            {
                sectionEnd = index;
                break;
            }
        }

        // Validate the key identities before rendering anything. Otherwise a
        // later write can raise while earlier appended keys remain in memory —
        // an observable, non-atomic partial state without touching the disk.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in mappings)
        {
            if (mapping.StructField is null && !seenKeys.Add(mapping.Destination))
            {
                throw new InvalidDataException(
                    $"INI settings document '{definition.Id}' has ambiguous target keys.");
            }
        }

        // New keys are gathered here and inserted only at the end; in-place replacements keep the
        // line count, so sectionStart and sectionEnd stay valid for every mapping.
        var additions = new List<string>();
        // Struct-field mappings are grouped by key, so each key is parsed and rendered once
        // however many of its fields are mapped.
        foreach (var structGroup in mappings
            .Where(mapping => mapping.StructField is not null)
            .GroupBy(mapping => mapping.Destination, StringComparer.OrdinalIgnoreCase))
        {
            // A key used both as a whole value and as a struct would be written twice, so it is
            // refused.
            if (seenKeys.Contains(structGroup.Key))
            {
                throw new InvalidDataException(
                    $"INI settings document '{definition.Id}' has ambiguous target keys.");
            }
            SetIniStructFields(
                lines, sectionStart, sectionEnd, structGroup.Key, structGroup.ToArray(),
                additions, requireNative, definition.Id, profile, package);
        }
        foreach (var mapping in mappings.Where(mapping => mapping.StructField is null))
        {
            // Only lines between the header and sectionEnd are searched, so an equal key in
            // another section is never touched.
            var matches = Enumerable.Range(sectionStart + 1, sectionEnd - sectionStart - 1)
                .Select(index => (Name: TryGetIniKey(lines[index]), Index: index))
                .Where(item => string.Equals(item.Name, mapping.Destination, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Index)
                .ToArray();
            if (matches.Length > 1)
            {
                throw new InvalidDataException(
                    $"INI settings document '{definition.Id}' has a duplicate target key.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            if (matches.Length == 0)
            {
                if (requireNative)
                {
                    throw IncompleteNativeDocument(definition.Id);
                }
                // Example: a missing key Port with Integer 7777 is collected as "Port=7777" and
                // later placed before the next section header.
                additions.Add($"{mapping.Destination}={value.ToIniText()}");
            }
            else
            {
                if (requireNative)
                {
                    // Under ExistingOnly the current value must parse as the mapped kind before it
                    // is overwritten.
                    EnsureNativeIniValueType(lines[matches[0]], value.Kind, definition.Id);
                }
                // The whole line is rewritten as Destination=value, so spacing around '=' and the
                // key's original spelling are replaced.
                lines[matches[0]] = $"{mapping.Destination}={value.ToIniText()}";
            }
        }
        // New keys go at the end of their section.
        lines.InsertRange(sectionEnd, additions);
    }

    // Edit a key whose value is one Unreal struct, field by field. The
    // mappings for one key share a single parsed struct: each write updates
    // its own fields and preserves the rest verbatim. A key that exists but
    // does not parse as one struct is refused loudly — Peldedex never repairs
    // a file from a shape it does not recognize.
    private void SetIniStructFields(
        List<string> lines,
        int sectionStart,
        int sectionEnd,
        string key,
        IReadOnlyList<GameAdapterSettingsMapping> mappings,
        List<string> additions,
        bool requireExisting,
        string documentId,
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        // Searches the same section range as ApplyIniSection; a second line with this key is
        // refused.
        var matches = Enumerable.Range(sectionStart + 1, sectionEnd - sectionStart - 1)
            .Where(index => string.Equals(
                TryGetIniKey(lines[index]), key, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId}' has a duplicate target key.");
        }
        if (matches.Length == 0 && requireExisting)
        {
            throw IncompleteNativeDocument(documentId);
        }
        UnrealStructText structure;
        if (matches.Length == 0)
        {
            structure = UnrealStructText.Empty();
        }
        else
        {
            var line = lines[matches[0]];
            // Everything after the first '=' is the struct text; TryGetIniKey has already shown
            // the line has one.
            var valueText = line[(line.IndexOf('=') + 1)..];
            try
            {
                // An empty value starts a fresh struct, unless the document
                // must already hold the game's own.
                structure = valueText.Trim().Length == 0 && !requireExisting
                    ? UnrealStructText.Empty()
                    : UnrealStructText.Parse(valueText);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException(
                    $"INI settings document '{documentId}' has a '{key}' value that is not one Unreal struct; Peldedex did not change it.",
                    exception);
            }
        }
        // Every mapping for this key edits the one parsed structure before it is rendered, so
        // fields not mapped keep their text.
        foreach (var mapping in mappings)
        {
            var value = ResolveMappingValue(mapping, profile, package);
            // Strings are quoted for struct text; booleans use True/False and integers invariant
            // digits.
            var literal = value.Kind switch
            {
                GameAdapterDocumentValueKind.String =>
                    UnrealStructText.Quote(value.StringValue),
                GameAdapterDocumentValueKind.Integer =>
                    value.IntegerValue.ToString(CultureInfo.InvariantCulture),
                GameAdapterDocumentValueKind.Boolean => value.BooleanValue ? "True" : "False",
                _ => throw new InvalidDataException("A struct-field value kind is unsupported.")
            };
            // A false result from Set is refused under ExistingOnly; otherwise it is ignored and
            // the struct is still rendered.
            if (!structure.Set(mapping.StructField!, literal) && requireExisting)
            {
                throw IncompleteNativeDocument(documentId);
            }
        }
        // The rendered line either replaces the matched one or joins the section's additions.
        var rendered = key + "=" + structure.Render();
        if (matches.Length == 0)
        {
            additions.Add(rendered);
        }
        else
        {
            lines[matches[0]] = rendered;
        }
    }

    private static void ValidateIniLines(IReadOnlyList<string> lines, string documentId)
    {
        // Refuses a file with more than MaximumIniLines lines, an over-long line, or any control
        // character other than tab, NUL included.
        if (lines.Count > MaximumIniLines)
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId}' exceeds its line-count bound.");
        }
        foreach (var line in lines)
        {
            if (line.Length > MaximumIniLineLength || line.Any(character =>
                    character == '\0' || (char.IsControl(character) && character != '\t')))
            {
                throw new InvalidDataException(
                    $"INI settings document '{documentId}' has an invalid or unbounded line.");
            }
            // The results are discarded; both helpers are called for the exceptions they raise on
            // a malformed header or key.
            TryGetIniSection(line, documentId);
            TryGetIniKey(line, documentId);
        }
    }

    private static string? TryGetIniSection(string line, string? documentId = null)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('[')) return null;
        // Example: "[Server]" gives "Server"; "[]" and "[Server" are refused; a line not starting
        // with '[' after trimming gives null.
        if (!trimmed.EndsWith(']') || trimmed.Length <= 2)
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId ?? "unknown"}' has a malformed section.");
        }
        var name = trimmed[1..^1];
        // Whitespace just inside the brackets is refused, so "[ Server ]" is rejected rather than
        // matched as "Server".
        if (name.Length > MaximumIniNameLength || name != name.Trim())
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId ?? "unknown"}' has an invalid section name.");
        }
        return name;
    }

    private static string? TryGetIniKey(string line, string? documentId = null)
    {
        var trimmed = line.TrimStart();
        // Blank lines, '#' and ';' comments and section headers carry no key.
        if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';'
            || trimmed[0] == '[')
        {
            return null;
        }
        // A line without '=' is not a key line. The key is the trimmed text before the first '=',
        // so "Port = 7777" gives "Port" and "=7777" is refused as an empty key.
        var separator = line.IndexOf('=');
        if (separator < 0) return null;
        var key = line[..separator].Trim();
        if (key.Length > MaximumIniNameLength || key.Length == 0 || key.Any(char.IsControl))
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId ?? "unknown"}' has an invalid key.");
        }
        return key;
    }

    private static void EnsureNativeIniValueType(
        string line, GameAdapterDocumentValueKind kind, string documentId)
    {
        // Example: for Integer, "-5" passes while "5.0" and "" fail; for Boolean only true, false,
        // True and False pass; any string passes.
        var value = line[(line.IndexOf('=') + 1)..].Trim();
        var valid = kind switch
        {
            GameAdapterDocumentValueKind.String => true,
            GameAdapterDocumentValueKind.Integer =>
                int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
            GameAdapterDocumentValueKind.Boolean =>
                value is "true" or "false" or "True" or "False",
            _ => false
        };
        if (!valid)
        {
            throw new InvalidDataException(
                $"INI settings document '{documentId}' has a mapped value with the wrong type.");
        }
    }

    private MappingValue ResolveMappingValue(
        GameAdapterSettingsMapping mapping, ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        // Each source kind yields text, and MappingValue.Parse then enforces the mapping's
        // ValueKind on it. A missing public address raises InvalidOperationException, not
        // InvalidDataException.
        var source = mapping.SourceKind switch
        {
            GameAdapterDocumentValueSourceKind.Setting =>
                profile.GameSettings.TryGetValue(mapping.SourceValue, out var setting)
                    ? setting
                    : throw new InvalidDataException(
                        $"The rematerialized profile lacks setting '{mapping.SourceValue}'."),
            GameAdapterDocumentValueSourceKind.Literal => mapping.SourceValue,
            GameAdapterDocumentValueSourceKind.ModIdList =>
                // The profile's mod selection file, not a game setting.
                ModIdList.Format(ModIdList.Read(_paths, profile.Id)),
            GameAdapterDocumentValueSourceKind.RootRelativePath =>
                ResolveDocumentPath(mapping.SourceValue, profile.Id),
            GameAdapterDocumentValueSourceKind.Port =>
                ResolveDocumentPort(mapping.SourceValue, profile, package),
            GameAdapterDocumentValueSourceKind.PublicIpv4 =>
                KnownPublicIpv4.Resolve(_paths, DateTimeOffset.UtcNow) is { } ipv4
                    ? ipv4
                    : throw new InvalidOperationException(
                        "This game's settings must name this PC's public internet address, and Peldedex could not learn it from ipcheck.example or the Remote Portal. Check this PC's internet connection, then start the server again."),
            GameAdapterDocumentValueSourceKind.SettingIsNonEmpty =>
                profile.GameSettings.TryGetValue(mapping.SourceValue, out var raw)
                    ? raw.Length == 0 ? "false" : "true"
                    : throw new InvalidDataException(
                        $"The rematerialized profile lacks setting '{mapping.SourceValue}'."),
            GameAdapterDocumentValueSourceKind.BooleanSettingChoice =>
                profile.GameSettings.TryGetValue(mapping.SourceValue, out var choice)
                && bool.TryParse(choice, out var selected)
                    ? selected
                        ? mapping.TrueValue ?? throw new InvalidDataException(
                            "A Boolean-choice mapping lacks its true output value.")
                        : mapping.FalseValue ?? throw new InvalidDataException(
                            "A Boolean-choice mapping lacks its false output value.")
                    : throw new InvalidDataException(
                        $"The rematerialized profile lacks Boolean setting '{mapping.SourceValue}'."),
            _ => throw new InvalidDataException("The settings mapping source is unsupported.")
        };
        // Example: SettingIsNonEmpty on "" yields "false", which a Boolean kind accepts; a setting
        // "8 " under Integer is refused because it is not canonical.
        return MappingValue.Parse(mapping.ValueKind, source);
    }

    private string ResolveDocumentPath(string template, System.Guid profileId)
    {
        // A profile path must resolve under the root without reparse points,
        // or the apply fails.
        var relative = template.Replace(
            "{profile-id}", profileId.ToString("D", CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
        var resolved = _paths.ResolveRootRelative(relative);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, resolved);
        return resolved;
    }

    private static string ResolveDocumentPort(
        string id, ServerProfile profile, CompiledGameAdapterPackageV2 package)
    {
        // Only an unconditional port is accepted, its value must lie in the declared range, and
        // its whole span must fit under 65535. Example: 65535 with RequiredSpan 2 reaches 65536
        // and is refused; the long cast keeps the sum from overflowing.
        if (!package.PortsById.TryGetValue(id, out var port) || port.When is not null
            || !profile.Network.Ports.TryGetValue(id, out var value)
            || value < port.MinimumPort || value > port.MaximumPort
            || value + (long)port.RequiredSpan - 1L > 65_535)
        {
            throw new InvalidDataException(
                "The rematerialized profile lacks the exact unconditional document port.");
        }
        return value.ToString(CultureInfo.InvariantCulture);
    }

    // Credential documents have no registered provider in this release; a
    // package declaring one is refused rather than dispatched.
    internal static void RequireRegisteredDocumentProviders(CompiledGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (package.Manifest.SettingsDocuments.Any(
                document => document.Kind == GameAdapterSettingsDocumentKind.RoleCredentials))
        {
            throw new NotSupportedException(
                "Existing-role credential document publication is not registered in this Peldedex release.");
        }
    }

    private static CompiledGameAdapterPackageV2 RequirePackageV2(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        // Every entry point needs the compiled schema-v2 package; a profile without one is
        // refused.
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException(
                "The settings-document writer requires a reverified schema-v2 adapter profile.");
        return package;
    }

    // A mismatch means the rematerialized plan no longer equals the first
    // one — fail closed rather than commit under a changed adapter.
    private static void EnsureSameResolvedPlan(
        ResolvedGameAdapterRuntimeProfile initial, ResolvedGameAdapterRuntimeProfile confirmed)
    {
        var package = RequirePackageV2(initial);
        var confirmedPackage = RequirePackageV2(confirmed);
        // The confirmed profile must equal the initial one, and the package must carry the same
        // signing key id and both hashes.
        TrustedProfileEquality.Ensure(
            confirmed.Profile!, initial.Profile!, "schema-v2 settings-document");
        if (!string.Equals(package.SigningKeyId, confirmedPackage.SigningKeyId, StringComparison.Ordinal)
            || !string.Equals(package.UnsignedEnvelopeSha256, confirmedPackage.UnsignedEnvelopeSha256, StringComparison.Ordinal)
            || !string.Equals(package.ArchiveSha256, confirmedPackage.ArchiveSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The active schema-v2 adapter changed before its settings could be committed.");
        }
    }

    private async Task<(bool Exists, byte[] Bytes)> ReadOriginalAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file reads as (false, empty); callers decide whether that is allowed.
        if (!File.Exists(path))
        {
            return (false, []);
        }
        // Checked only after the existence test, so a missing file skips it.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        // A settings document this size is pathological; a bounded read keeps a native-data or
        // operator-authored file full of junk from exhausting the service's memory.
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                BufferSize = 16 * 1024
            });
        // The length check refuses a large file before any read; the running total below also
        // covers a file that grows while it is read.
        if (stream.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException(
                $"A settings document exceeds its safe input size bound.");
        }
        // Capacity is the reported length, at most MaximumDocumentBytes after the check above.
        using var buffer = new MemoryStream((int)stream.Length);
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaximumDocumentBytes)
            {
                throw new InvalidDataException(
                    $"A settings document exceeds its safe input size bound.");
            }
            buffer.Write(chunk, 0, read);
        }
        return (true, buffer.ToArray());
    }

    private async Task StageAsync(PendingDocument document, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(document.Path)
                        ?? throw new InvalidDataException("A settings document has no parent directory.");
        // The parent directory is checked both before and after CreateDirectory, which may create
        // it or find one already there.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, directory);
        Directory.CreateDirectory(directory);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, directory);
        // Example: target game.ini gets ".game.ini.<32 hex digits>.peldedex.tmp" in the same
        // directory, so the final move stays within that directory; recording it first lets
        // cleanup find it even if the write fails.
        document.TemporaryPath = Path.Combine(
            directory,
            "." + Path.GetFileName(document.Path) + "." + Guid.NewGuid().ToString("N") + ".peldedex.tmp");
        FirewallCommand.EnsureNoReparsePointTraversal(
            _paths.RootDirectory, document.TemporaryPath);
        // CreateNew refuses an existing file of that name; write-through and the explicit flush
        // push the bytes out before the commit step.
        await using var stream = new FileStream(
            document.TemporaryPath,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
                BufferSize = 16 * 1024
            });
        await stream.WriteAsync(document.OutputBytes.AsMemory(0, document.OutputBytes.Length), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task EnsureTargetUnchangedAsync(
        PendingDocument document, CancellationToken cancellationToken)
    {
        var observed = await ReadOriginalAsync(document.Path, cancellationToken).ConfigureAwait(false);
        // Existence and every byte must match what the output was built from; a difference aborts
        // with IOException.
        if (observed.Exists != document.OriginalExists
            || !observed.Bytes.AsSpan().SequenceEqual(document.OriginalBytes))
        {
            throw new IOException(
                "A settings document changed while Peldedex was preparing its bounded update.");
        }
    }

    private void CommitAllOrRollback(IReadOnlyList<PendingDocument> pending)
    {
        var committed = new List<PendingDocument>(pending.Count);
        try
        {
            foreach (var document in pending)
            {
                // Both paths are re-checked immediately before each move.
                FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, document.Path);
                FirewallCommand.EnsureNoReparsePointTraversal(
                    _paths.RootDirectory, document.TemporaryPath!);
                File.Move(document.TemporaryPath!, document.Path, overwrite: true);
                // File.Move consumed the staged file; the cleanup in the caller
                // must not try to delete it again.
                document.TemporaryPath = null;
                // Only documents whose move returned are recorded, so rollback never touches a
                // target that was not replaced.
                committed.Add(document);
            }
        }
        catch (Exception commitException)
        {
            Exception? rollbackException = null;
            // Committed documents are restored newest first; every restore is attempted and the
            // first failure is kept.
            foreach (var document in committed.AsEnumerable().Reverse())
            {
                try
                {
                    RestoreOriginal(document);
                }
                catch (Exception restoreException)
                {
                    rollbackException ??= restoreException;
                }
            }
            // If any restore failed, the commit error and the first restore error are thrown
            // together; otherwise an IOException reports that originals were restored.
            if (rollbackException is not null)
            {
                throw new AggregateException(
                    "A settings-document transaction and its rollback both failed.",
                    commitException, rollbackException);
            }
            throw new IOException(
                "A settings-document transaction could not be committed; original files were restored.",
                commitException);
        }
    }

    private void RestoreOriginal(PendingDocument document)
    {
        // A document that did not exist before the commit is removed again.
        if (!document.OriginalExists)
        {
            File.Delete(document.Path);
            return;
        }
        // Never delete the target before the original is back: stage the
        // original in the same directory first, then replace the target.
        var directory = Path.GetDirectoryName(document.Path)!;
        var rollback = Path.Combine(
            directory,
            "." + Path.GetFileName(document.Path) + "." + Guid.NewGuid().ToString("N")
            + ".peldedex.rollback.tmp");
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, rollback);
            // The original bytes are written through and flushed to disk before the rollback file
            // replaces the target.
            using (var stream = new FileStream(
                rollback,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(document.OriginalBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(rollback, document.Path, overwrite: true);
        }
        finally
        {
            // After a successful move this finds nothing to delete; after a failure it removes the
            // rollback file.
            DeleteTemporaryBestEffort(rollback);
        }
    }

    private static string DecodeUtf8(byte[] bytes, string documentId)
    {
        try
        {
            // Throws on invalid bytes; callers strip any BOM, which survives decoding as U+FEFF.
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' is not strict UTF-8.", exception);
        }
    }

    private static byte[] EncodeBounded(string value, string documentId)
    {
        byte[] bytes;
        try
        {
            // Fails on text the strict encoder cannot encode, such as an unpaired surrogate, and
            // on output over MaximumDocumentBytes.
            bytes = StrictUtf8.GetBytes(value);
        }
        catch (EncoderFallbackException exception)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' cannot be encoded as strict UTF-8.", exception);
        }
        if (bytes.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException(
                $"Settings document '{documentId}' exceeds its safe output size bound.");
        }
        return bytes;
    }

    private static InvalidDataException IncompleteNativeDocument(string documentId)
    {
        return new InvalidDataException(
            $"Native settings document '{documentId}' is incomplete; Peldedex left it unchanged.");
    }

    private static void DeleteTemporaryBestEffort(string? path)
    {
        // Null means nothing was staged or the file was already moved. IO and access errors are
        // swallowed so cleanup in a finally block does not replace an exception already in flight.
        if (path is null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    // With an existing-object selection, any failure to build the document is
    // reported as the one ambiguous-selection error.
    private byte[] BuildJson(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        // Without an existing-object selection, errors from BuildJsonCore propagate unchanged.
        if (!definition.Mappings.Any(mapping => mapping.ExistingObject is not null))
        {
            return BuildJsonCore(definition, profile, exists, original, package);
        }
        try
        {
            return BuildJsonCore(definition, profile, exists, original, package);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or JsonException or
                      ArgumentException or InvalidOperationException)
        {
            // The original exception is not attached; every listed failure becomes the same
            // selection error.
            throw InvalidExistingObjectSelection(definition.Id);
        }
    }

    private IReadOnlyList<JsonSettingsWrite> ResolveJsonWrites(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        JsonNode container,
        bool createMissing)
    {
        // One mapping contributes exactly one write.
        var writes = new List<JsonSettingsWrite>(definition.Mappings.Count);
        // A value for a selected object is written only when that object
        // already declares the exact property with the same type, and each
        // property of one object is written at most once.
        var claimedTargets = new Dictionary<JsonObject, HashSet<string>>(
            ReferenceEqualityComparer.Instance);
        foreach (var mapping in definition.Mappings)
        {
            // Each destination is decoded as a JSON pointer relative to the container, or to the
            // selected object.
            var destination = DecodeJsonPointer(mapping.Destination);
            var value = ResolveMappingValue(mapping, profile, package);
            if (mapping.ExistingObject is not { } existingObject)
            {
                writes.Add(new JsonSettingsWrite(
                    container, destination, value, createMissing));
                continue;
            }
            // A selected-object write must name one direct property, and never the identity
            // property that selected the object.
            if (destination.Length != 1 || destination[0] == existingObject.IdentityProperty)
            {
                throw InvalidExistingObjectSelection(definition.Id);
            }
            // Each mapping re-runs the selection, so the array's identities are validated once per
            // mapping.
            var selected = ResolveExistingJsonObject(container, existingObject, definition.Id);
            // The property must already exist with exactly the manifest's spelling and the mapped
            // JSON type; nothing is created inside a selected object.
            EnsureJsonValueType(
                RequireExactSelectedProperty(selected, destination[0], definition.Id),
                value.Kind, definition.Id);
            // Targets are tracked per object by reference, so two mappings that pick the same
            // object cannot both set one property.
            if (!claimedTargets.TryGetValue(selected, out var targets))
            {
                claimedTargets.Add(
                    selected,
                    targets = new HashSet<string>(StringComparer.Ordinal));
            }
            if (!targets.Add(destination[0]))
            {
                throw InvalidExistingObjectSelection(definition.Id);
            }
            writes.Add(new JsonSettingsWrite(
                selected, destination, value, CreateMissing: false));
        }
        return writes;
    }

    // Identities are compared after Unicode compatibility normalization, so
    // two spellings of one name in the array are refused as duplicates; the
    // selected object's identity must match the selection ordinally.
    private static JsonObject ResolveExistingJsonObject(
        JsonNode container,
        GameAdapterExistingObjectSelection selection,
        string documentId)
    {
        // The array pointer resolves without creating anything and must hold between 1 and
        // MaximumSelectedArrayObjects items.
        if (ResolveJsonPointer(
                container,
                DecodeJsonPointer(selection.ArrayPointer),
                createMissing: false,
                documentId) is not JsonArray { Count: > 0 and <= MaximumSelectedArrayObjects } array)
        {
            throw InvalidExistingObjectSelection(documentId);
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonObject? selected = null;
        foreach (var item in array)
        {
            // Every item, not only the selected one, must be an object with one exact string
            // identity of 1 to MaximumSelectedIdentityLength characters and no control characters.
            if (item is not JsonObject jsonObject
                || RequireExactSelectedProperty(
                        jsonObject, selection.IdentityProperty, documentId)
                    is not JsonValue identityValue
                || !identityValue.TryGetValue<string>(out var identity)
                || identity is null
                || identity.Length is 0 or > MaximumSelectedIdentityLength
                || identity.Any(char.IsControl))
            {
                throw InvalidExistingObjectSelection(documentId);
            }
            // Example: "Alpha" and "alpha " normalize to names equal ignoring case, so the array
            // is refused as holding duplicates.
            var normalized = NormalizeSelectionIdentity(identity);
            if (normalized.Length == 0 || !seen.Add(normalized))
            {
                throw InvalidExistingObjectSelection(documentId);
            }
            // The selection itself is ordinal against the raw identity: "alpha" does not select
            // "Alpha".
            if (string.Equals(identity, selection.IdentityValue, StringComparison.Ordinal))
            {
                selected = jsonObject;
            }
        }
        // The loop finishes all items before returning, so duplicates after the match are still
        // caught.
        return selected ?? throw InvalidExistingObjectSelection(documentId);
    }

    // Requires exactly one property whose normalized name matches, and that
    // property's name must equal the manifest's property ordinally.
    private static JsonNode? RequireExactSelectedProperty(
        JsonObject jsonObject, string property, string documentId)
    {
        var normalizedProperty = NormalizeSelectionIdentity(property);
        var matchingNames = 0;
        JsonNode? selectedValue = null;
        foreach (var candidate in jsonObject)
        {
            // Each key is normalized and compared ignoring case with the wanted name; only such
            // look-alike keys count.
            if (!string.Equals(NormalizeSelectionIdentity(candidate.Key), normalizedProperty,
                               StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The first look-alike must be the exact ordinal name, and a second look-alike is
            // refused. Example: {"Name":1,"name":2} asked for "Name" is refused.
            if (++matchingNames != 1
                || !string.Equals(candidate.Key, property, StringComparison.Ordinal))
            {
                throw InvalidExistingObjectSelection(documentId);
            }
            selectedValue = candidate.Value;
        }
        if (matchingNames != 1)
        {
            throw InvalidExistingObjectSelection(documentId);
        }
        // Returns the property's value, which may be a JSON null; the callers' type checks then
        // refuse it.
        return selectedValue;
    }

    private static string NormalizeSelectionIdentity(string value)
    {
        // NFKC folds compatibility forms, such as full-width letters, into their plain forms
        // before surrounding whitespace is trimmed.
        return value.Normalize(NormalizationForm.FormKC).Trim();
    }

    private static InvalidDataException InvalidExistingObjectSelection(string documentId)
    {
        return new InvalidDataException(
            $"Settings document '{documentId}' requires an unambiguous existing JSON object and typed property.");
    }

    private byte[] BuildFlatKeyValue(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        if (definition.Container is not null)
        {
            throw new InvalidDataException(
                "A flat settings document cannot declare a container.");
        }

        // A missing file is parsed from empty bytes, so the same document object handles creation.
        var document = GameAdapterFlatKeyValueDocument.Parse(
            exists ? original : [],
            definition.Id);

        // ExistingOnly is passed to SetTypedLiteral as its last argument for every mapping.
        var replace = definition.WriteMode ==
                      GameAdapterSettingsWriteMode.ExistingOnly;

        var touched = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var mapping in definition.Mappings)
        {
            // Keys are compared ignoring case; a duplicate is refused before its value is set.
            if (!touched.Add(mapping.Destination))
            {
                throw new InvalidDataException(
                    "Duplicate flat mapped keys.");
            }

            var value = ResolveMappingValue(
                mapping,
                profile,
                package);

            // Values go in as INI-style text with their kind, so booleans arrive as lowercase true
            // or false.
            document.SetTypedLiteral(
                mapping.Destination,
                value.ToIniText(),
                value.Kind,
                replace);
        }

        return document.Encode();
    }

    // The values a flat key/value document declares, resolved exactly as the
    // writer above would write them, without reading the document back.
    internal IReadOnlyList<GameAdapterFlatOwnedValue> ResolveFlatDeclaredValues(
        ResolvedGameAdapterRuntimeProfile resolved,
        string documentId)
    {
        CompiledGameAdapterPackageV2 package = RequirePackageV2(resolved);
        // Only a flat key/value document without a container qualifies; any other id or kind is
        // refused.
        if (!package.SettingsDocumentsById.TryGetValue(
                documentId, out GameAdapterSettingsDocumentDefinition? definition)
            || definition.Kind != GameAdapterSettingsDocumentKind.FlatKeyValue
            || definition.Container is not null)
        {
            throw new InvalidDataException(
                "Exact flat declaration unavailable.");
        }

        // Values come from the same ResolveMappingValue and ToIniText calls BuildFlatKeyValue
        // uses, in mapping order.
        return [.. definition.Mappings.Select(mapping =>
        {
            var value = ResolveMappingValue(
                mapping, resolved.Profile!, package);
            return new GameAdapterFlatOwnedValue(
                mapping.Destination,
                value.ToIniText(),
                value.Kind);
        })];
    }

    // Line-list files: the mapped list's members, one per line, CRLF-terminated.
    // A file whose current bytes already equal the rendering is left
    // byte-for-byte untouched.
    private byte[] BuildLineList(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        // Fixed-line documents share this kind; every other definition maps
        // exactly one list source to `Lines`.
        if (GameAdapterPackageV2Codec.IsFixedLineList(definition))
        {
            return BuildFixedLines(definition, profile, exists, original, package);
        }
        // Exactly one mapping, to the destination "Lines", with no container.
        if (definition.Container is not null
            || definition.Mappings is not [var list]
            || list.Destination != "Lines")
        {
            throw new InvalidDataException(
                $"Line-list settings document '{definition.Id}' is not a single map list.");
        }
        var value = ResolveMappingValue(list, profile, package);
        if (value.Kind != GameAdapterDocumentValueKind.String
            || !GameAdapterMapList.IsValid(value.StringValue))
        {
            throw new InvalidDataException(
                $"Line-list settings document '{definition.Id}' needs a valid map list.");
        }
        // Example: a list with items A and B renders "A\r\nB\r\n". Encoding.UTF8.GetBytes adds no
        // BOM.
        var rendered = Encoding.UTF8.GetBytes(string.Join(
            "\r\n", GameAdapterMapList.Items(value.StringValue)) + "\r\n");
        return exists && rendered.SequenceEqual(original) ? original : rendered;
    }

    // One `Command value` line per mapping, in declaration order,
    // CRLF-terminated; an unchanged file keeps its original bytes.
    private byte[] BuildFixedLines(
        GameAdapterSettingsDocumentDefinition definition, ServerProfile profile,
        bool exists, byte[] original, CompiledGameAdapterPackageV2 package)
    {
        // At most 16 mappings, and no container.
        if (definition.Container is not null || definition.Mappings.Count > 16)
        {
            throw new InvalidDataException(
                $"Fixed line-list settings document '{definition.Id}' is invalid.");
        }
        var lines = new List<string>(definition.Mappings.Count);
        foreach (var mapping in definition.Mappings)
        {
            // Only literal or root-relative path sources, each targeting a valid command name.
            if (mapping.SourceKind is not (GameAdapterDocumentValueSourceKind.Literal
                                           or GameAdapterDocumentValueSourceKind.RootRelativePath)
                || !GameAdapterCommandLinesSyntax.IsCommand(mapping.Destination))
            {
                throw new InvalidDataException(
                    $"Fixed line-list settings document '{definition.Id}' has an invalid line.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            // The value must be a non-empty string that the command-line value syntax accepts.
            if (value.Kind != GameAdapterDocumentValueKind.String
                || value.StringValue is not { Length: > 0 } line
                 || !GameAdapterCommandLinesSyntax.IsValue(line))
            {
                throw new InvalidDataException(
                    $"Fixed line-list settings document '{definition.Id}' has an invalid value.");
            }
            lines.Add(mapping.Destination + " " + line);
        }
        var rendered = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
        return exists && rendered.SequenceEqual(original) ? original : rendered;
    }

    // Keep the player's existing saves safe: when an existing native document
    // points a managed save root somewhere else than the profile's managed
    // destination, and that directory holds save files that differ from the
    // managed root's, the operator must import the stopped save first.
    private void ValidateSaveRootRebinding(
        GameAdapterSettingsDocumentDefinition definition,
        PendingDocument document,
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        if (!document.OriginalExists)
        {
            // No native file: there is no existing save location to protect.
            return;
        }

        // Only mappings that write a path equal to one of the package's declared save roots are
        // checked.
        foreach (var mapping in definition.Mappings.Where(mapping =>
                     mapping.SourceKind == GameAdapterDocumentValueSourceKind.RootRelativePath
                     && package.Manifest.SaveData.Roots.Any(
                         root => root.RelativePath == mapping.SourceValue)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null means the native document does not set this value, so there is nothing to
            // protect.
            var native = ReadNativeSaveDirectory(
                definition, mapping, document.OriginalBytes);
            if (native is null)
            {
                continue;
            }
            // A blank native path cannot be resolved to a directory and is refused.
            if (string.IsNullOrWhiteSpace(native))
            {
                throw ImportExistingSaveFirst();
            }
            // Both the managed root and the working directory expand {profile-id} and resolve
            // under the root.
            var profileRoot = _paths.ResolveRootRelative(
                mapping.SourceValue.Replace(
                    "{profile-id}",
                    profile.Id.ToString("D"),
                    StringComparison.Ordinal));
            var workingDirectory = _paths.ResolveRootRelative(
                package.Manifest.Launch.WorkingDirectoryRelativePath.Replace(
                    "{profile-id}",
                    profile.Id.ToString("D"),
                    StringComparison.Ordinal));
            string resolved;
            try
            {
                if (Path.IsPathRooted(native) && !Path.IsPathFullyQualified(native))
                {
                    // A drive- or root-relative path such as C:save has no
                    // stable base; never resolve it against the working directory.
                    throw new ArgumentException();
                }
                // A relative native path is resolved against the launch working directory.
                // Example: "Saves" resolves to the working directory's Saves subfolder; a fully
                // qualified path stays as written.
                resolved = Path.GetFullPath(native, workingDirectory);
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException)
            {
                throw ImportExistingSaveFirst();
            }
            // Trailing separators are ignored, and case only on Windows; a native path already
            // equal to the managed root needs no further check.
            if (Path.TrimEndingDirectorySeparator(resolved).Equals(
                    Path.TrimEndingDirectorySeparator(profileRoot),
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                // Reads the native directory's manifest through the backup store; an empty one
                // means nothing there to lose.
                var changed = PortableDirectorySaveBackupStore.ReadDirectoryManifest(
                    _paths, package, profile.Id, resolved, cancellationToken);
                if (changed.Count == 0)
                {
                    // Nothing saved there, so nothing can be lost.
                    continue;
                }
                var current = PortableDirectorySaveBackupStore.ReadDirectoryManifest(
                    _paths, package, profile.Id, profileRoot, cancellationToken);
                // The native directory is accepted only when its manifest equals the managed
                // root's element by element, in the order the store returns them.
                if (!changed.SequenceEqual(current))
                {
                    throw ImportExistingSaveFirst();
                }
            }
            catch (Exception exception)
                when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Any read failure on either directory is reported as the same import-first error.
                throw ImportExistingSaveFirst();
            }
        }
    }

    // The save directory the native document currently names for a mapping,
    // or null when the document does not set it. A JSON value that is not a
    // string, or a document kind that cannot be read, is refused.
    private static string? ReadNativeSaveDirectory(
        GameAdapterSettingsDocumentDefinition definition,
        GameAdapterSettingsMapping mapping,
        byte[] original)
    {
        if (definition.Kind == GameAdapterSettingsDocumentKind.Json)
        {
            // Uses the same parser and bounds as the writer; a missing container makes
            // ResolveJsonPointer throw rather than return null.
            var document = ParseJsonObject(original, definition.Id);
            JsonNode node = document;
            if (definition.Container is not null)
            {
                node = ResolveJsonPointer(
                    document,
                    DecodeJsonPointer(definition.Container),
                    createMissing: false,
                    definition.Id);
            }
            // With an existing-object selection the destination is read inside the selected
            // object.
            if (mapping.ExistingObject is { } existing)
            {
                node = ResolveExistingJsonObject(node, existing, definition.Id);
            }
            // Any step that cannot be followed, whether absent or out of range, means the document
            // does not set the value.
            foreach (var token in DecodeJsonPointer(mapping.Destination))
            {
                if (node is JsonObject jsonObject
                    && jsonObject.TryGetPropertyValue(token, out var next))
                {
                    node = next!;
                }
                else if (node is JsonArray array
                         && int.TryParse(
                             token,
                             NumberStyles.None,
                             CultureInfo.InvariantCulture,
                             out var index)
                         && index >= 0
                         && index < array.Count)
                {
                    node = array[index]!;
                }
                else
                {
                    return null;
                }
            }
            // A present value must be a JSON string; a number, boolean, object or null is refused.
            if (node is JsonValue leaf && leaf.TryGetValue<string>(out var value))
            {
                return value;
            }
            throw ImportExistingSaveFirst();
        }
        if (definition.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
        {
            // An absent key returns null; a present key returns its literal as GetExactLiteral
            // gives it.
            var document = GameAdapterFlatKeyValueDocument.Parse(original, definition.Id);
            if (!document.ContainsKey(mapping.Destination))
            {
                return null;
            }
            return document.GetExactLiteral(mapping.Destination);
        }
        if (definition.Kind == GameAdapterSettingsDocumentKind.Ini)
        {
            // Scans section by section; a key outside the mapping's section is ignored, and the
            // first match's trimmed text after '=' is returned.
            var scanLines = StrictUtf8.GetString(original)
                .TrimStart('\uFEFF')
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n');
            var inSection = false;
            foreach (var line in scanLines)
            {
                var section = TryGetIniSection(line);
                if (section is not null)
                {
                    inSection = section.Equals(
                        GameAdapterPackageV2Codec.IniSectionOf(definition, mapping),
                        StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection
                         && string.Equals(TryGetIniKey(line), mapping.Destination, StringComparison.OrdinalIgnoreCase))
                {
                    return line[(line.IndexOf('=') + 1)..].Trim();
                }
            }
            return null;
        }
        if (definition.Kind == GameAdapterSettingsDocumentKind.Yaml)
        {
            // Quotes and escapes are undone by ReadYamlString.
            return ReadYamlString(original, mapping.Destination, definition.Id);
        }
        // Other document kinds cannot be read back here, so a save root mapped in one is refused.
        throw ImportExistingSaveFirst();
    }

    private static InvalidDataException ImportExistingSaveFirst()
    {
        return new InvalidDataException(
            "An existing native save directory differs from the managed destination. "
            + "Import the complete stopped save directory first; native settings and existing saves were preserved.");
    }

    // A seed file is written only when absent, as one fixed line of printable
    // ASCII; an existing file is left exactly as it is.
    private static byte[] BuildSeedFile(
        GameAdapterSettingsDocumentDefinition definition,
        bool exists,
        byte[] original)
    {
        if (exists)
        {
            return original;
        }
        // Exactly one literal mapping to "Content" whose text passes IsSeedFileText; written as
        // ASCII with no line break added.
        if (definition.Mappings is not [{ SourceKind: GameAdapterDocumentValueSourceKind.Literal } seed]
            || seed.Destination != "Content"
            || !GameAdapterPackageV2Codec.IsSeedFileText(seed.SourceValue))
        {
            throw new InvalidDataException(
                $"Seed file '{definition.Id}' is not one fixed line of printable ASCII.");
        }
        return Encoding.ASCII.GetBytes(seed.SourceValue);
    }

    private byte[] BuildXml(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        if (definition.Container is not null)
        {
            throw new InvalidDataException(
                "An XML settings document cannot declare a container.");
        }
        // All destinations and values are validated before the document is loaded, so a bad
        // mapping fails without parsing the file.
        var writes = new List<(GameAdapterXmlPath Path, string Value)>();
        foreach (var mapping in definition.Mappings)
        {
            if (!GameAdapterXmlPathSyntax.TryParse(mapping.Destination, out var path))
            {
                throw new InvalidDataException(
                    $"XML settings document '{definition.Id}' has an invalid destination.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            var text = value.Kind switch
            {
                GameAdapterDocumentValueKind.String => value.StringValue ?? string.Empty,
                GameAdapterDocumentValueKind.Integer =>
                    value.IntegerValue.ToString(CultureInfo.InvariantCulture),
                GameAdapterDocumentValueKind.Boolean => value.BooleanValue ? "true" : "false",
                _ => throw new InvalidDataException("An XML settings value kind is unsupported.")
            };
            // IsXmlText refuses line breaks and other control characters except tab, and anything
            // over 4096 characters.
            if (!IsXmlText(text))
            {
                throw new InvalidDataException(
                    $"XML settings document '{definition.Id}' cannot hold a control character in a value.");
            }
            writes.Add((path, text));
        }

        // Checks for the three UTF-8 BOM bytes so the rewritten file can keep or omit them as the
        // original did.
        var hasByteOrderMark = exists && original.Length >= 3 && original[0] == 0xEF
            && original[1] == 0xBB && original[2] == 0xBF;
        // Whitespace nodes are kept so untouched parts of the file are written back with their
        // layout; external resolution is off.
        var datapath = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        if (exists)
        {
            // DTDs are prohibited and entity expansion is capped at zero characters; the document
            // is limited to MaximumDocumentBytes characters.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreProcessingInstructions = false,
                MaxCharactersInDocument = MaximumDocumentBytes,
                MaxCharactersFromEntities = 0
            };
            try
            {
                using var stream = new MemoryStream(original, writable: false);
                using var reader = XmlReader.Create(stream, readerSettings);
                datapath.Load(reader);
            }
            catch (XmlException exception)
            {
                throw new InvalidDataException(
                    $"XML settings document '{definition.Id}' is not well-formed XML.", exception);
            }
        }
        var root = datapath.DocumentElement;
        // The first mapping's first path step names the root element that every mapping shares.
        var rootName = writes[0].Path.Steps[0].Name;
        var changed = false;
        if (root is null)
        {
            // An existing file with no root element is refused rather than rebuilt.
            if (exists)
            {
                throw new InvalidDataException(
                    $"XML settings document '{definition.Id}' has no root element.");
            }
            // A new document declares UTF-8 and uses CRLF line breaks.
            datapath.AppendChild(datapath.CreateXmlDeclaration("1.0", "UTF-8", null));
            datapath.AppendChild(datapath.CreateWhitespace("\r\n"));
            root = datapath.CreateElement(rootName);
            root.AppendChild(datapath.CreateWhitespace("\r\n"));
            datapath.AppendChild(root);
            datapath.AppendChild(datapath.CreateWhitespace("\r\n"));
            changed = true;
        }
        else if (!string.Equals(root.Name, rootName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"XML settings document '{definition.Id}' has the root element '{root.Name}', not '{rootName}'.");
        }

        // Each path is walked from the root; steps after the first select or create child
        // elements.
        foreach (var (path, text) in writes)
        {
            XmlElement current = root;
            foreach (var step in path.Steps.Skip(1))
            {
                // A step matches children by exact name and, when it has one, by the key
                // attribute's value.
                var matches = current.ChildNodes.OfType<XmlElement>()
                    .Where(child => string.Equals(child.Name, step.Name, StringComparison.Ordinal)
                        && (step.KeyAttribute is null
                            || child.GetAttribute(step.KeyAttribute) == step.KeyValue))
                    .ToArray();
                if (matches.Length > 1)
                {
                    throw new InvalidDataException(
                        $"XML settings document '{definition.Id}' has more than one " +
                        $"'{step.Name}' element where Peldedex writes one.");
                }
                if (matches.Length == 1)
                {
                    current = matches[0];
                    continue;
                }
                // A missing step is created, with its key attribute set, and appended through
                // AppendXmlChild to follow the sibling layout.
                var created = datapath.CreateElement(step.Name);
                if (step.KeyAttribute is not null)
                {
                    created.SetAttribute(step.KeyAttribute, step.KeyValue);
                }
                AppendXmlChild(current, created);
                current = created;
                changed = true;
            }
            // An attribute is set only if it is missing or differs, so an unchanged value leaves
            // changed false.
            if (path.Attribute is not null)
            {
                if (!current.HasAttribute(path.Attribute)
                    || current.GetAttribute(path.Attribute) != text)
                {
                    current.SetAttribute(path.Attribute, text);
                    changed = true;
                }
                continue;
            }
            // Text is written only into an element without child elements; replacing InnerText
            // would drop them.
            if (current.ChildNodes.OfType<XmlElement>().Any())
            {
                throw new InvalidDataException(
                    $"XML settings document '{definition.Id}' would replace child elements of " +
                    $"'{current.Name}' with text.");
            }
            // Setting InnerText replaces any existing text content of the element.
            if (current.InnerText != text)
            {
                current.InnerText = text;
                changed = true;
            }
        }
        // No difference: the original bytes are returned and the document is dropped later.
        if (!changed)
        {
            return original;
        }
        using var output = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            // Keep the original's byte order mark, or its absence.
            Encoding = new UTF8Encoding(hasByteOrderMark),
            OmitXmlDeclaration = datapath.FirstChild is not XmlDeclaration,
            // Preserved whitespace nodes are written exactly as they are.
            NewLineHandling = NewLineHandling.None,
            Indent = false
        };
        using (var writer = XmlWriter.Create(output, settings))
        {
            datapath.Save(writer);
        }
        // An existing file without any CRLF keeps the writer's output as is.
        if (exists && original.AsSpan().IndexOf("\r\n"u8) < 0)
        {
            return output.ToArray();
        }
        // A new document, or one already using CRLF, is normalized to CRLF
        // line breaks throughout; an LF-only document keeps the output above.
        var outputText = new UTF8Encoding(false)
            .GetString(output.ToArray())
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", "\r\n", StringComparison.Ordinal);
        // Decoding keeps a BOM as U+FEFF, so it is stripped from the text and the three bytes are
        // prepended again when the original had them. Example: "a\r\nb\nc" became "a\r\nb\r\nc"
        // through the two replacements above.
        var preamble = hasByteOrderMark ? new byte[] { 0xEF, 0xBB, 0xBF } : [];
        var body = new UTF8Encoding(false).GetBytes(outputText.TrimStart('\uFEFF'));
        var bytes = new byte[preamble.Length + body.Length];
        var offset = 0;
        // The preamble and body are copied into one array of their combined length.
        preamble.AsSpan().CopyTo(bytes.AsSpan(offset, preamble.Length));
        offset += preamble.Length;
        body.AsSpan().CopyTo(bytes.AsSpan(offset, body.Length));
        offset += body.Length;
        return bytes;
    }

    private static void AppendXmlChild(XmlElement parent, XmlElement child)
    {
        // Layout is copied from existing siblings rather than generated, so a new element matches
        // its neighbors' indentation.
        var lastElement = parent.ChildNodes.OfType<XmlElement>().LastOrDefault();
        if (lastElement is null)
        {
            if (parent.LastChild is XmlWhitespace closeIndent && closeIndent.Value is { } text
                && text.Contains('\n'))
            {
                // A first child below a previously childless parent: keep the
                // parent's closing-tag whitespace (`<Entry>` CRLF `\t</Entry>`)
                // and indent the new child one level deeper.
                parent.InsertBefore(
                    parent.OwnerDocument!.CreateWhitespace(text + "\t"),
                    closeIndent);
                parent.InsertBefore(child, closeIndent);
                return;
            }
            // Without a closing-line whitespace node the child is appended with no added
            // whitespace.
            parent.AppendChild(child);
            return;
        }

        // Example: in "<a>\r\n  <b/>\r\n</a>" the whitespace before <b/> is "\r\n  ", so <c/> goes
        // after <b/> preceded by "\r\n  ", leaving the original "\r\n" before </a>.
        var previous = lastElement.PreviousSibling;
        var lineBreak = previous is XmlWhitespace or XmlSignificantWhitespace
            ? previous.Value ?? ""
            : "";
        // When the preceding whitespace holds no line break, CRLF with no indent is used.
        var indent = lineBreak.Contains('\n') ? lineBreak : "\r\n";
        XmlNode anchor = lastElement;
        // Element inserted after the last child, preceded by the same
        // whitespace that precedes that child.
        anchor = parent.InsertAfter(
            parent.OwnerDocument!.CreateWhitespace(indent), anchor);
        parent.InsertAfter(child, anchor);
    }

    internal static bool IsXmlText(string value)
    {
        // Characters below space other than tab are refused, CR and LF included, so a value always
        // stays on one line.
        return value.Length <= 4096
               && value.All(character => character >= ' ' || character == '\t');
    }

    private byte[] BuildYaml(
        GameAdapterSettingsDocumentDefinition definition,
        ServerProfile profile,
        bool exists,
        byte[] original,
        CompiledGameAdapterPackageV2 package)
    {
        if (definition.Container is not null)
        {
            throw new InvalidDataException(
                "A YAML settings document cannot declare a container.");
        }
        // A missing file reads as no lines; ReadYamlLines also refuses tab indentation and
        // multiple documents.
        var (lines, hadBom, separator) = ReadYamlLines(
            exists ? DecodeUtf8(original, definition.Id) : string.Empty, definition.Id);
        // Destinations are compared ordinally, matching the ordinal key search in YamlKeyLines.
        var touched = new HashSet<string>(StringComparer.Ordinal);
        var changed = !exists;
        foreach (var mapping in definition.Mappings)
        {
            if (!GameAdapterYamlPathSyntax.TryParse(
                    mapping.Destination, out var parent, out var key)
                || !touched.Add(mapping.Destination))
            {
                throw new InvalidDataException(
                    $"YAML settings document '{definition.Id}' has an invalid or duplicate destination.");
            }
            var value = ResolveMappingValue(mapping, profile, package);
            // Strings are quoted only when RenderYamlString needs to; booleans are lowercase true
            // or false.
            var literal = value.Kind switch
            {
                GameAdapterDocumentValueKind.String =>
                    RenderYamlString(value.StringValue ?? string.Empty, definition.Id),
                GameAdapterDocumentValueKind.Integer =>
                    value.IntegerValue.ToString(CultureInfo.InvariantCulture),
                GameAdapterDocumentValueKind.Boolean => value.BooleanValue ? "true" : "false",
                _ => throw new InvalidDataException("A YAML settings value kind is unsupported.")
            };
            // SetYamlValue reports whether it changed a line, so an existing file whose values
            // already match returns its original bytes.
            changed |= SetYamlValue(lines, parent, key, literal, definition.Id);
        }
        if (!changed)
        {
            return original;
        }
        // An empty line list renders as empty text; otherwise every line ends with the file's
        // separator.
        var body = lines.Count == 0 ? string.Empty : string.Join(separator, lines) + separator;
        return EncodeBounded(hadBom ? "\uFEFF" + body : body, definition.Id);
    }

    private static (List<string> Lines, bool HadBom, string Separator) ReadYamlLines(
        string text, string documentId)
    {
        // Same line model as the brace-block and command-line writers: BOM remembered, LF kept
        // only for LF-only files, final empty entry dropped.
        var hadBom = text.Length != 0 && text[0] == '\uFEFF';
        if (hadBom) text = text[1..];
        var separator = text.Contains('\n', StringComparison.Ordinal)
                        && !text.Contains("\r\n", StringComparison.Ordinal)
            ? "\n"
            : "\r\n";
        var lines = text.Length == 0
            ? []
            : text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count > MaximumYamlLines
            || lines.Any(line => line.Contains('\r') || line.Length > MaximumIniLineLength))
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' is not a bounded line file.");
        }
        // More than one document is refused up front: a column-0 `---` start
        // marker that follows content, or any column-0 `...` end marker.
        // Otherwise this writer would edit only the first document — fail closed.
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // Blank and comment-only lines are exempt from the tab and marker checks.
            if (IsYamlBlank(line)) continue;
            // The first character after the leading spaces must not be a tab.
            if (line[IndentOf(line)] == '\t')
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' is indented with tabs.");
            }
            // Example: "---" as the first content line is accepted; "---" after a key, or "..." at
            // column 0 anywhere, is refused.
            if (line.StartsWith("...", StringComparison.Ordinal)
                || (line.StartsWith("---", StringComparison.Ordinal)
                    && lines.Take(index).Any(before => !IsYamlBlank(before))))
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' holds more than one document.");
            }
        }
        return (lines, hadBom, separator);
    }

    // Scope to the one key (at most one level deep): a flat prefix scan would
    // also catch a same-named key sitting inside an unrelated sibling block.
    private static (int KeyLine, int RangeStart, int RangeEnd, int Indent, bool ParentMissing)
        FindYamlKey(List<string> lines, string? parent, string key, string documentId)
    {
        int start, end, indent;
        if (parent is null)
        {
            // A top-level key is searched across the whole file at indent 0.
            start = 0;
            end = lines.Count;
            indent = 0;
        }
        else
        {
            // The parent is looked up as a top-level key.
            var parents = YamlKeyLines(lines, 0, lines.Count, 0, parent);
            if (parents.Length > 1)
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' has the key '{parent}' more than once.");
            }
            if (parents.Length == 0)
            {
                // Missing parent: the caller appends a new parent block with the key at indent 4.
                return (-1, lines.Count, lines.Count, 4, true);
            }
            // A parent with an inline value, such as "server: x", cannot hold nested keys.
            if (SplitYamlValue(lines[parents[0]], parent.Length).Value.Length != 0)
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' has '{parent}' as a value, not a block of keys.");
            }
            // The block is every following line that is blank, comment-only or indented; it ends
            // at the first other line at column 0.
            start = parents[0] + 1;
            end = start;
            while (end < lines.Count && (IsYamlBlank(lines[end]) || IndentOf(lines[end]) > 0))
            {
                end++;
            }
            var first = Enumerable.Range(start, end - start)
                .FirstOrDefault(index => !IsYamlBlank(lines[index]), -1);
            // The first non-blank child sets the indent for keys in the block; an empty block uses
            // 4.
            indent = first < 0 ? 4 : IndentOf(lines[first]);
            // A block whose first child starts with '-' is a sequence, not a mapping, and is
            // refused.
            if (first >= 0 && lines[first].AsSpan(indent).StartsWith("-"))
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' has '{parent}' as a list, not a block of keys.");
            }
        }
        var keys = YamlKeyLines(lines, start, end, indent, key);
        if (keys.Length > 1)
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' has the key '{key}' more than once.");
        }
        if (keys.Length == 0)
        {
            return (-1, start, end, indent, false);
        }
        var keyLine = keys[0];
        // The value is read just past the colon at this indent.
        var value = SplitYamlValue(lines[keyLine], indent + key.Length).Value;
        var child = Enumerable.Range(keyLine + 1, Math.Max(0, end - keyLine - 1))
            .FirstOrDefault(index => !IsYamlBlank(lines[index]), -1);
        // A key with an empty value followed by deeper lines or list items is a nested block, and
        // a value starting with a block scalar, anchor, alias, tag or flow indicator is not a
        // plain scalar; either is refused.
        if ((value.Length == 0 && child >= 0
             && (IndentOf(lines[child]) > indent
                 || lines[child].AsSpan(indent).StartsWith("- ")
                 || (lines[child].Length == indent + 1 && lines[child][indent] == '-')))
            || (value.Length != 0 && "|>&*!{[".IndexOf(value[0]) >= 0))
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' has a block, list or reference value for '{key}'.");
        }
        return (keyLine, start, end, indent, false);
    }

    private static bool SetYamlValue(
        List<string> lines, string? parent, string key, string value, string documentId)
    {
        // Renders "key: value" at the given indent, or "key:" alone for an empty value.
        string Line(int indent) => new string(' ', indent) + key + ":"
                                          + (value.Length == 0 ? string.Empty : " " + value);
        var (line, start, end, indent, parentMissing) = FindYamlKey(lines, parent, key, documentId);
        // The new parent block goes at the end of the file.
        if (parentMissing)
        {
            lines.Add(parent + ":");
            lines.Add(Line(4));
            return true;
        }
        if (line >= 0)
        {
            var split = SplitYamlValue(lines[line], indent + key.Length);
            // The raw token, quotes included, is compared with the rendered literal; an equal
            // token leaves the line and file untouched.
            if (split.Value == value)
            {
                return false;
            }
            // A trailing comment is kept, after its original whitespace or,
            // when it had none, after one space.
            lines[line] = Line(indent) + (split.Comment == null
                ? string.Empty
                : (split.Separator.Length == 0 ? " " : split.Separator) + split.Comment);
            return true;
        }
        // Missing key: insert it after the last line of its block; the lookup
        // above proved none already exists, so this can never duplicate one.
        var insertAt = Enumerable.Range(start, end - start).LastOrDefault(
            index => !IsYamlBlank(lines[index]) && IndentOf(lines[index]) >= indent,
            start - 1);
        // The key goes after the last non-blank line in the range at or deeper than the key
        // indent, or straight after the parent line when the block has none. Example: a block with
        // "  a: 1" and "  b: 2" gains "  c: 3" after b.
        lines.Insert(insertAt + 1, Line(indent));
        return true;
    }

    internal static string? ReadYamlString(byte[] original, string destination, string documentId)
    {
        if (!GameAdapterYamlPathSyntax.TryParse(destination, out var parent, out var key))
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' has an invalid destination.");
        }
        var (lines, _, _) = ReadYamlLines(DecodeUtf8(original, documentId), documentId);
        // Null when the key is absent.
        var (keyLine, _, _, indent, _) = FindYamlKey(lines, parent, key, documentId);
        if (keyLine < 0)
        {
            return null;
        }
        var token = SplitYamlValue(lines[keyLine], indent + key.Length).Value;
        // Single quotes: a doubled quote decodes to one. Example: 'it''s' gives it's.
        if (token.Length >= 2 && token[0] == '\'' && token[^1] == '\'')
        {
            return token[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }
        // An empty or plain value is returned as is; SplitYamlValue has already removed any
        // trailing comment.
        if (token.Length == 0 || token[0] != '"')
        {
            return token;
        }
        if (token.Length < 2 || token[^1] != '"')
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' has an unterminated quoted value for '{key}'.");
        }
        var text = new System.Text.StringBuilder(token.Length);
        // Only backslash-quote and backslash-backslash escapes are understood. Example:
        // "C:\\Saves" gives C:\Saves; any other escape is refused.
        for (var index = 1; index < token.Length - 1; index++)
        {
            if (token[index] != '\\')
            {
                text.Append(token[index]);
                continue;
            }
            if (++index >= token.Length - 1 || token[index] is not ('"' or '\\'))
            {
                throw new InvalidDataException(
                    $"YAML settings document '{documentId}' has an unsupported escape for '{key}'.");
            }
            text.Append(token[index]);
        }
        return text.ToString();
    }

    private static int[] YamlKeyLines(
        List<string> lines, int start, int end, int indent, string key)
    {
        return Enumerable.Range(start, end - start)
            .Where(index =>
            {
                var line = lines[index];
                // A key line sits at exactly this indent, spells the key ordinally, and has ':'
                // followed by end of line, space or tab. Example: for key "port", "port: 1"
                // matches; "portal: 1" and "port:1" do not.
                return IndentOf(line) == indent && line.Length > indent + key.Length
                                                && string.CompareOrdinal(line, indent, key, 0, key.Length) == 0
                                                && line[indent + key.Length] == ':'
                                                && (line.Length == indent + key.Length + 1
                                                    || line[indent + key.Length + 1] is '\t' or ' ');
            })
            .ToArray();
    }

    // Splits the rest of a key's line after its `:` into the whitespace before
    // a comment, the value and the comment. A `#` starts a comment only after
    // a space or tab; a quoted value is skipped whole, so a `#` inside quotes
    // is never treated as a comment. Rest is null when there is no comment.
    private static (string Separator, string Value, string? Comment) SplitYamlValue(
        string line, int keyEnd)
    {
        // Example: for the line port: "a # b"  # c, the quoted value is skipped whole, giving
        // separator two spaces, value "a # b" with its quotes, and comment "# c".
        var rest = line[(keyEnd + 1)..];
        var index = 0;
        while (index < rest.Length && rest[index] is ' ' or '\t')
        {
            index++;
        }
        // A '#' right after the leading whitespace is a comment with an empty value.
        if (index < rest.Length && rest[index] == '#')
        {
            return (rest[..index], string.Empty, rest[index..]);
        }
        var valueStart = index;
        if (index < rest.Length && rest[index] is '"' or '\'')
        {
            var quote = rest[index++];
            while (index < rest.Length)
            {
                // Inside double quotes a backslash skips the next character, so an escaped quote
                // does not end the value.
                if (quote == '"' && rest[index] == '\\')
                {
                    index += 2;
                    continue;
                }
                if (rest[index] == quote)
                {
                    // Inside single quotes a doubled quote is literal and does not end the value.
                    if (quote == '\'' && index + 1 < rest.Length && rest[index + 1] == '\'')
                    {
                        index += 2;
                        continue;
                    }
                    index++;
                    break;
                }
                index++;
            }
        }
        while (index < rest.Length)
        {
            if (rest[index] is not '#' || index == 0)
            {
                index++;
                continue;
            }
            if (rest[index - 1] is '\t' or ' ')
            {
                break;
            }
            index++;
        }
        // Trailing whitespace is trimmed from the value and kept as the separator before the
        // comment.
        var value = rest[valueStart..index].TrimEnd([' ', '\t']);
        return index >= rest.Length
            ? (string.Empty, value, null)
            : (rest[(valueStart + value.Length)..index], value, rest[index..]);
    }

    // A value is written plain when GameAdapterYamlPathSyntax accepts it as a
    // plain string; otherwise it is emitted as a double-quoted scalar with `\`
    // and `"` escaped.
    private static string RenderYamlString(string value, string documentId)
    {
        // IsValue is checked first; a value it refuses is never written, quoted or not.
        if (!GameAdapterYamlPathSyntax.IsValue(value))
        {
            throw new InvalidDataException(
                $"YAML settings document '{documentId}' cannot hold a control character " +
                $"or an over-long value.");
        }
        if (value.Length == 0 || GameAdapterYamlPathSyntax.IsPlainString(value))
        {
            return value;
        }
        var quoted = new System.Text.StringBuilder(value.Length + 2).Append('"');
        foreach (var character in value)
        {
            quoted.Append(character switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                _ => character.ToString()
            });
        }
        return quoted.Append('"').ToString();
    }

    private static bool IsYamlBlank(string line)
    {
        // Blank and comment-only lines; leading spaces and tabs are ignored.
        var trimmed = line.TrimStart([' ', '\t']);
        return trimmed.Length == 0 || trimmed[0] == '#';
    }

    private static int IndentOf(string line)
    {
        // Counts leading spaces only; a tab stops the count, which ReadYamlLines uses to detect
        // tab indentation.
        var index = 0;
        while (index < line.Length && line[index] == ' ')
        {
            index++;
        }
        return index;
    }

    /// <summary>
    /// One document's planned change: target path, whether and what existed before, bytes to write,
    /// and the temporary path StageAsync sets and the commit clears after the move.
    /// </summary>
    private sealed class PendingDocument
    {
        public PendingDocument(string path, bool originalExists, byte[] originalBytes, byte[] outputBytes)
        {
            Path = path;
            OriginalExists = originalExists;
            OriginalBytes = originalBytes;
            OutputBytes = outputBytes;
        }

        internal string Path { get; }

        internal bool OriginalExists { get; }

        internal byte[] OriginalBytes { get; }

        internal byte[] OutputBytes { get; }

        internal string? TemporaryPath { get; set; }
    }

    /// <summary>
    /// One resolved value in the form its Kind requires; fields not used by the Kind stay at their
    /// defaults.
    /// </summary>
    private readonly record struct MappingValue(
        GameAdapterDocumentValueKind Kind, string? StringValue, int IntegerValue, bool BooleanValue)
    {
        internal static MappingValue Parse(GameAdapterDocumentValueKind kind, string source)
        {
            switch (kind)
            {
                case GameAdapterDocumentValueKind.String:
                    return new MappingValue(kind, source, 0, false);
                case GameAdapterDocumentValueKind.Integer:
                    // The round-trip check makes the text canonical: "007", "+7" and "-0" fail
                    // because the parsed int prints as "7", "7" and "0".
                    if (int.TryParse(source, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)
                        && string.Equals(integer.ToString(CultureInfo.InvariantCulture), source, StringComparison.Ordinal))
                    {
                        return new MappingValue(kind, null, integer, false);
                    }
                    throw new InvalidDataException("A settings-document integer value is not canonical.");
                case GameAdapterDocumentValueKind.Boolean:
                    // Only lowercase true and false are accepted, although BooleanSettingChoice
                    // parses its setting with bool.TryParse, which ignores case.
                    if (source is "true" or "false")
                    {
                        return new MappingValue(kind, null, 0, source == "true");
                    }
                    throw new InvalidDataException("A settings-document Boolean value is not canonical.");
                default:
                    throw new InvalidDataException("A settings-document value kind is unsupported.");
            }
        }

        internal JsonNode? ToJsonNode()
        {
            return Kind switch
            {
                GameAdapterDocumentValueKind.String => JsonValue.Create(StringValue),
                GameAdapterDocumentValueKind.Integer => JsonValue.Create(IntegerValue),
                GameAdapterDocumentValueKind.Boolean => JsonValue.Create(BooleanValue),
                _ => throw new InvalidDataException("A settings-document value kind is unsupported.")
            };
        }

        /// <summary>
        /// Booleans are lowercase here; brace-block, struct and XML writers render booleans
        /// themselves.
        /// </summary>
        internal string ToIniText()
        {
            return Kind switch
            {
                GameAdapterDocumentValueKind.String => StringValue!,
                GameAdapterDocumentValueKind.Integer => IntegerValue.ToString(CultureInfo.InvariantCulture),
                GameAdapterDocumentValueKind.Boolean => BooleanValue ? "true" : "false",
                _ => throw new InvalidDataException("A settings-document value kind is unsupported.")
            };
        }
    }

    /// <summary>
    /// One planned JSON write: the node to start from, the decoded pointer tokens, the value and
    /// whether missing steps may be created.
    /// </summary>
    private sealed record JsonSettingsWrite(
        JsonNode Container, IReadOnlyList<string> Destination, MappingValue Value, bool CreateMissing);
}
