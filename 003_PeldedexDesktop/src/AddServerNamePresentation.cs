/*
 * Builds the user-facing text for the game package catalog and the setup screen, and checks the
 * server-name field before a server is added. The labels branch on two counts: a MaximumInstances
 * of 1 or less means a single-server package, and a CurrentInstances of 0 or less means nothing is
 * set up yet. ReadName yields a name only for packages that allow several servers. So FindProblem
 * skips all validation for single-server packages or when the field is absent. Otherwise a format
 * problem from ServerDisplayNames is reported before the name-in-use check.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using System;
using System.Collections.Generic;

namespace Peldedex.Desktop
{
    // Presentation helpers for adding another server from an unchanged package.
    // The rules stay in Peldedex.Core; these helpers only describe existing rows.
    internal static class AddServerNamePresentation
    {
        internal const string FieldId = "peldedex:server-name";
        internal const string MultipleServersCapability = "Several servers on one PC";

        /// <summary>
        /// With MaximumInstances 3 and CurrentInstances 2 this returns "Up to 3 servers on this PC
        /// · 2 set up". With MaximumInstances 1 and CurrentInstances 1 it returns "One server per
        /// PC · already set up".
        /// </summary>
        internal static string InstanceLabel(GamePackageCatalogItem package)
        {
            if (package.MaximumInstances <= 1)
            {
                return package.CurrentInstances <= 0
                    ? "One server per PC"
                    : "One server per PC · already set up";
            }
            return package.CurrentInstances <= 0
                ? "Up to " + package.MaximumInstances + " servers on this PC"
                : "Up to " + package.MaximumInstances + " servers on this PC · " +
                  package.CurrentInstances + " set up";
        }

        internal static string ActionLabel(GamePackageCatalogItem package)
        {
            // CanAdd takes precedence over the counts, so a package that cannot be added reads
            // "Already added" whatever its instance numbers are.
            if (!package.CanAdd)
            {
                return "Already added";
            }
            return package.CurrentInstances <= 0 ? "Add → Setup" : "Add another → Setup";
        }

        internal static string TileTitle(ServerProfile profile, string gameTitle)
        {
            // A custom name is shown only for schema version 2 profiles whose name differs from
            // the package name by ordinal, case-sensitive comparison. A profile named exactly like
            // its package falls back to gameTitle.
            return profile.SchemaVersion == 2
                && !string.Equals(profile.DisplayName, profile.Package.DisplayName, StringComparison.Ordinal)
                    ? profile.DisplayName
                    : gameTitle;
        }

        internal static string SetupHeading(GamePackageCatalogItem package)
        {
            return package.CurrentInstances <= 0
                ? "Set up " + package.DisplayName
                : "Set up another " + package.DisplayName + " server";
        }

        internal static string TileSentence(GamePackageCatalogItem package)
        {
            // Single-server packages and the first server of a multi-server package both get the
            // shared-title sentence. Only a second or later server gets the separate-copy warning.
            if (package.MaximumInstances <= 1 || package.CurrentInstances <= 0)
            {
                return "The tile title remains " + package.DisplayName +
                    "; the fields below configure the server or world itself.";
            }
            return "Each " + package.DisplayName + " server has its own tile, world, " +
                "settings, ports, backups and its own copy of the game files. Adding this " +
                "server downloads the game again.";
        }

        internal static IReadOnlyList<GamePackageSetupField> SetupFields(
            GamePackageCatalogItem package)
        {
            return package.SetupFields;
        }

        internal static string? ReadName(
            GamePackageCatalogItem package,
            IReadOnlyDictionary<string, string> rawValues)
        {
            // Returns null both for single-server packages, even when the field has a value, and
            // when the field key is missing from rawValues.
            return package.MaximumInstances > 1 &&
                rawValues.TryGetValue(FieldId, out string? name) ? name : null;
        }

        internal static string? FindProblem(
            GamePackageCatalogItem package,
            IReadOnlyDictionary<string, string> rawValues,
            IReadOnlyList<string>? namesInUse)
        {
            string? name = ReadName(package, rawValues);
            if (name is null)
            {
                return null;
            }
            // The format check runs first, so a malformed name never reaches IsTaken and its
            // message is prefixed with "Server name: ".
            string? format = ServerDisplayNames.FindProblem(name);
            if (format is not null)
            {
                return "Server name: " + format;
            }
            // A null namesInUse skips the duplicate check, so only the format rules apply.
            return namesInUse is not null &&
                ServerDisplayNames.IsTaken(name, namesInUse)
                    ? "Another server is already called " + name + ". Choose a different name."
                    : null;
        }
    }
}
