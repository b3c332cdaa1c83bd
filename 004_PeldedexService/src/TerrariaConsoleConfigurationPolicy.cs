/*
 * Checks a fixed base console configuration against its signed owned values and returns two
 * encodings of it: one unchanged, and one that also sets autocreate to 1. Prepare accepts only a
 * non-null base and 1 to 32 owned values. The owned keys must be distinct ignoring case, and none
 * may be autocreate. Each owned literal must equal the base document's literal for that key
 * exactly. Every refusal raises the same InvalidDataException from Invalid.
 */
using Peldedex.Core.Packages;
using Peldedex.Service.GameAdapters;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal static class TerrariaConsoleConfigurationPolicy
{
    internal static (byte[] Initialization, byte[] Ready) Prepare(
        byte[] baseBytes,
        IReadOnlyList<GameAdapterFlatOwnedValue> owned)
    {
        if (baseBytes is null || owned is null || owned.Count is < 1 or > 32)
            throw Invalid();
        var document = GameAdapterFlatKeyValueDocument.Parse(baseBytes, "base-console");
        if (document.ContainsKey("autocreate"))
            throw Invalid();

        var effective = document.Clone();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in owned)
        {
            // Duplicates and autocreate are detected ignoring case, but the literal comparison is
            // ordinal. For example, an owned "True" against a base "true" is refused.
            if (value.Key is null || value.Literal is null ||
                !seen.Add(value.Key) ||
                value.Key.Equals("autocreate", StringComparison.OrdinalIgnoreCase) ||
                document.GetExactLiteral(value.Key) != value.Literal)
                throw Invalid();
            effective.SetTypedLiteral(value.Key, value.Literal, value.Kind, replaceExisting: true);
        }

        byte[]? initialization = null;
        byte[]? ready = null;
        try
        {
            // If encoding fails partway, any buffer already produced is zeroed before the
            // exception propagates, so a half-built pair never leaves the method.
            initialization = document.Encode();
            var readyDocument = document.Clone();
            readyDocument.SetTypedLiteral(
                "autocreate",
                "1",
                GameAdapterDocumentValueKind.Integer,
                replaceExisting: false);
            ready = readyDocument.Encode();
            return (initialization, ready);
        }
        catch
        {
            if (initialization is not null)
                CryptographicOperations.ZeroMemory(initialization);
            if (ready is not null)
                CryptographicOperations.ZeroMemory(ready);
            throw;
        }
    }

    private static InvalidDataException Invalid()
    {
        return new InvalidDataException(
            "The fixed Terraria base configuration does not match its signed mappings.");
    }
}
