using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>Converts only a declared, complete peer value into a usable join identifier.</summary>
internal static class JoinIdentifierProjection
{
    /// <summary>
    /// Projects a peer label and value only when the profile declaration requires
    /// both and the trimmed value is complete. Label inference is deliberately absent.
    /// </summary>
    internal static ServerJoinIdentifier? Project(
        ServerProfile profile,
        ServerTelemetryResult? telemetry,
        IReadOnlyCollection<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(secrets);
        if (profile.Package.ConnectionIdentifierKind is not { } kind
            || telemetry is null)
        {
            return null;
        }

        string label = GameAdapterConnectionIdentifiers.Label(kind);
        // The label must equal the declared kind's label exactly; no case folding and no inference
        // from the value.
        if (!string.Equals(
            telemetry.ConnectionIdentifierLabel,
            label,
            StringComparison.Ordinal))
        {
            return null;
        }

        string? value = telemetry.ConnectionIdentifier?.Trim();
        // Empty secrets are skipped because every string contains ""; a value containing any other
        // secret is withheld.
        return !GameAdapterConnectionIdentifiers.IsValid(kind, value) ||
            secrets.Any(secret => secret.Length > 0
                && value!.Contains(secret, StringComparison.Ordinal))
            ? null
            : new ServerJoinIdentifier(kind, label, value!);
    }
}
