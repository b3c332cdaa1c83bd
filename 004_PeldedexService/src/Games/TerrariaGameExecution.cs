/*
 * Builds Terraria console configuration. It parses a base key-value document and requires each
 * signed owned value to appear there with the identical literal. It then returns two encodings:
 * the base document unchanged, and a copy with autocreate set to 1. A fixed save/exit console
 * command sequence is also supplied as bytes.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using System.Buffers;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.Games;

/// <summary>Checks the fixed base console configuration against its signed owned values and encodes the world-path and world-creation variants.</summary>
internal static class TerrariaConsoleConfigurationPolicy
{
    internal static (byte[] ExistingCandidate, byte[] FreshCandidate) Prepare(
        byte[] baseBytes, IReadOnlyList<GameAdapterFlatOwnedValue> owned)
    {
        // Between 1 and 32 owned values are required; zero or more than 32 throws.
        if (baseBytes is null || owned is null || owned.Count is < 1 or > 32) throw Invalid();
        var template = GameAdapterFlatKeyValueDocument.Parse(baseBytes, "base-console");
        // The base must not already contain autocreate, because only the creation variant adds it.
        if (template.ContainsKey("autocreate")) throw Invalid();
        var startup = template.Clone();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in owned)
        {
            // Keys must be unique ignoring case and must not be autocreate, and each literal must
            // equal the base's exact literal. Each value is also applied to a clone with
            // requireExisting true.
            if (value.Key is null || value.Literal is null || !keys.Add(value.Key)
                || value.Key.Equals("autocreate", StringComparison.OrdinalIgnoreCase)
                || template.GetExactLiteral(value.Key) != value.Literal) throw Invalid();
            startup.SetTypedLiteral(value.Key, value.Literal, value.Kind, requireExisting: true);
        }
        byte[]? worldPath = null, creation = null;
        try
        {
            worldPath = template.Encode();
            var fresh = template.Clone();
            fresh.SetTypedLiteral("autocreate", "1", GameAdapterDocumentValueKind.Integer, requireExisting: false);
            creation = fresh.Encode();
            return (worldPath, creation);
        }
        catch { if (worldPath is not null) Array.Clear(worldPath); if (creation is not null) Array.Clear(creation); throw; }
    }

    private static InvalidDataException Invalid()
        => new("The fixed Terraria base configuration does not match its signed mappings.");
}

/// <summary>Supplies the fixed save/exit console command pair.</summary>
internal static class TerrariaConsoleSaveExitProvider
{
    /// <summary>
    /// Each call returns a new UTF-16 little-endian array, each command ending in CRLF.
    /// </summary>
    internal static byte[] CopyFixedBytes() => Encoding.Unicode.GetBytes("save\r\nexit\r\n");
}
