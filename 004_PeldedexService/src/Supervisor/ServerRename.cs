using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Supervisor;

/// <summary>Applies a display-only rename to a catalog item.</summary>
internal static class ServerRename
{
    internal static ServerProfile Apply(
        ServerProfile profile,
        IReadOnlyList<ServerProfile> all,
        string label)
    {
        System.ArgumentNullException.ThrowIfNull(profile);
        System.ArgumentNullException.ThrowIfNull(all);

        // The label is joined to the package name rather than to the current display name. A blank
        // package name falls back to the display name.
        var baseName = string.IsNullOrWhiteSpace(profile.Package.DisplayName)
            ? profile.DisplayName
            : profile.Package.DisplayName.Trim();
        // A null label is treated as empty; FindProblem decides whether that is allowed.
        var cleanedLabel = label?.Trim() ?? string.Empty;
        var problem = ServerLabels.FindProblem(cleanedLabel, baseName);
        if (problem is not null)
        {
            throw new System.InvalidOperationException(problem);
        }

        var fullName = ServerLabels.FullName(baseName, cleanedLabel);
        // The profile itself is excluded, so keeping its current name is not a clash.
        if (ServerDisplayNames.IsTaken(fullName, all
                .Where(other => other.Id != profile.Id)
                .Select(other => other.DisplayName)))
        {
            throw new System.InvalidOperationException("Another server is already named " + fullName + ".");
        }

        // An unchanged name returns the same instance and leaves RouterNameBasis as it is.
        if (string.Equals(fullName, profile.DisplayName, System.StringComparison.Ordinal))
        {
            return profile;
        }

        // Keep the original basis on the very first rename; it is also the
        // stable basis used for router aliases after the user edits a label.
        return profile with
        {
            DisplayName = fullName,
            RouterNameBasis = profile.RouterNameBasis ?? profile.DisplayName
        };
    }
}
