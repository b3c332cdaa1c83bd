/*
 * Gates Conan Exiles world transfers. Applies recognizes schema-2 profiles of the conan-exiles
 * package. ResolveAsync turns the signed adapter's single save root into an absolute path, but
 * only when the manifest declares every required capability. EnsureStopped refuses while any Conan
 * server process on the host is still running. The manifest must declare RequiresStoppedServer,
 * and EnsureStopped is the runtime check for that condition.
 */
using System.IO;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal static class ConanSaveSupport
{
    internal static bool Applies(ServerProfile profile) =>
        profile.SchemaVersion == 2 && profile.Package.PackageId == "conan-exiles";

    internal static async Task<string> ResolveAsync(
        PeldedexPaths paths, GameAdapterRuntimeProfileResolver resolver, ServerProfile profile,
        CancellationToken token)
    {
        if (!Applies(profile))
        {
            throw new InvalidDataException("Conan saves require a signed Conan adapter profile.");
        }
        // A null resolver fails with InvalidOperationException before anything is awaited.
        var resolved = await (resolver ?? throw new InvalidOperationException(
                "The signed adapter resolver is unavailable.")).ResolveAsync(profile, token)
            .ConfigureAwait(false);
        var save = resolved.CompiledPackageV2.Manifest.SaveData;
        // All four flags must hold and exactly one root must be declared with the VersionedFile
        // provider. Any other manifest is rejected as a whole rather than partly supported.
        if (!save.SupportsBackup || !save.SupportsRestore || !save.SupportsImport
            || !save.RequiresStoppedServer || save.Roots.Count != 1
            || save.Roots[0].Provider != GameAdapterSaveProviderKind.VersionedFile)
        {
            throw new NotSupportedException(
                "Update the signed Conan package to enable its reviewed world transfer capabilities.");
        }
        // The {profile-id} token is replaced ordinally with the profile GUID in hyphenated D form,
        // such as 0f8fad5b-d9cb-469f-a165-70867728950e, before the path is resolved against the
        // root.
        return paths.ResolveRootRelative(save.Roots[0].RelativePath.Replace(
            "{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
    }

    internal static void EnsureStopped()
    {
        foreach (var name in new[] { "ConanSandboxServer", "ConanSandboxServer-Win64-Shipping" })
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            try
            {
                // A process whose name still matches but which has already exited does not block
                // the transfer.
                if (processes.Any(process => !process.HasExited))
                {
                    throw new InvalidOperationException(
                        "Stop every Conan Exiles server process on this host before transferring world data.");
                }
            }
            finally
            {
                // The Process objects are disposed in finally, so their handles are released even
                // when the check throws.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }
}
