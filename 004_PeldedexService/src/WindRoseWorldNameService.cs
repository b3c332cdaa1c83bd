/*
 * Binds WindRose world-description work to one exact signed adapter package and profile, and runs
 * the game's native updater as a time-limited child process. Create checks the compiled manifest's
 * layout, its single ServerDescription.json document and that document's mappings. It then hashes
 * a declaration over the profile, package pin and paths, and rechecks the resolved profile.
 * Callers can recheck a profile later with RequireProfile or RequireProfileId and get a writer
 * guard over the save root and document. The process runner waits for exit; on timeout,
 * cancellation or a failed wait it kills the whole tree and requires confirmed exit before
 * reporting.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Firewall;

namespace Peldedex.Service;
/// <summary>
/// Instances come only from Create, since the constructor is private, so every binding has passed
/// the manifest checks and one profile recheck; its properties are fixed afterward.
/// </summary>
internal sealed class WindRoseSignedDocumentBinding
{
    private WindRoseSignedDocumentBinding(
        ResolvedGameAdapterRuntimeProfile resolved,
        string saveRoot,
        string serverDocument)
    {
        Resolved = resolved;
        SaveRoot = saveRoot;
        ServerDocument = serverDocument;
        // Hashes the UTF-8 JSON of an anonymous object serialized with PeldedexJson.Options,
        // properties in declaration order; changing any value, property name or order gives a
        // different digest, written as 64 uppercase hex characters.
        DeclarationSha256 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            ProfileId = resolved.Profile.Id,
            PackageId = resolved.Profile.Package.PackageId,
            PackageVersion = resolved.Profile.Package.PackageVersion,
            Pin = resolved.Profile.AdapterPackageV2,
            InstallDirectoryRelativePath = resolved.CompiledPackageV2!.Manifest.Distribution.InstallDirectoryRelativePath,
            SaveRoot = saveRoot,
            ServerDocument = serverDocument,
        }, PeldedexJson.Options)));
    }

    internal ResolvedGameAdapterRuntimeProfile Resolved { get; }

    internal string SaveRoot { get; }

    internal string ServerDocument { get; }

    internal string DeclarationSha256 { get; }

    internal static WindRoseSignedDocumentBinding Create(ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        // The null-forgiving uses of CompiledPackageV2 in the constructor and RequireProfile rely
        // on this check having passed.
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Signed WindRose document operations require an exact compiled package.");
        var manifest = package.Manifest;
        var install = manifest.Distribution.InstallDirectoryRelativePath;
        // Every clause must hold, with ordinal string comparison: not built-in, this package id,
        // SteamCmd with the fixed app id, one RocksDb save root, a launcher without arguments, one
        // managed shipping executable, the launcher as sole auxiliary, and Ctrl+C-then-force-tree
        // stopping; for install "Game" the save root must be exactly "Game/R5/Saved".
        if (resolved.IsBuiltIn
            || manifest.PackageId != "windrose"
            || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd
            || manifest.Distribution.SteamAppId != 4129620
            || manifest.SaveData.Roots.Count != 1
            || manifest.SaveData.Roots[0].Provider != GameAdapterSaveProviderKind.WindRoseRocksDb
            || manifest.SaveData.Roots[0].RelativePath != install + "/R5/Saved"
            || manifest.Launch.ExecutableRelativePath != install + "/WindroseServer.exe"
            || manifest.Launch.WorkingDirectoryRelativePath != install
            || manifest.Launch.Arguments.Count != 0
            || manifest.Process.ManagedExecutableRelativePaths.Count != 1
            || manifest.Process.ManagedExecutableRelativePaths[0]
                != install + "/R5/Binaries/Win64/WindroseServer-Win64-Shipping.exe"
            || manifest.Process.AuxiliaryExecutableRelativePaths.Count != 1
            || manifest.Process.AuxiliaryExecutableRelativePaths[0]
                != manifest.Launch.ExecutableRelativePath
            || manifest.Process.StopKind != GameAdapterStopKind.CtrlCGracefulThenForceTree)
        {
            throw new InvalidDataException("The signed WindRose document layout is unsupported.");
        }

        // Exactly one settings document may target <install>/R5/ServerDescription.json; zero or
        // two matches fail, as do a different kind, container pointer or write mode.
        var documents = manifest.SettingsDocuments.Where(document =>
            document.RelativePath == install + "/R5/ServerDescription.json").ToArray();
        if (documents.Length != 1
            || documents[0].Kind != GameAdapterSettingsDocumentKind.Json
            || documents[0].Container != "/ServerDescription_Persistent"
            || documents[0].WriteMode != GameAdapterSettingsWriteMode.CreateOrPreserveUnknown)
        {
            throw new InvalidDataException("The signed WindRose native document contract is unsupported.");
        }
        (string Source, string Destination, GameAdapterDocumentValueSourceKind SourceKind,
            GameAdapterDocumentValueKind ValueKind)[] reviewedMappings =
        [
            ("server-name", "/ServerName",
                GameAdapterDocumentValueSourceKind.Setting, GameAdapterDocumentValueKind.String),
            ("password", "/Password",
                GameAdapterDocumentValueSourceKind.Setting, GameAdapterDocumentValueKind.String),
            ("password", "/IsPasswordProtected",
                GameAdapterDocumentValueSourceKind.SettingIsNonEmpty,
                GameAdapterDocumentValueKind.Boolean),
            ("max-players", "/MaxPlayerCount",
                GameAdapterDocumentValueSourceKind.Setting, GameAdapterDocumentValueKind.Integer),
            ("use-direct-connection", "/UseDirectConnection",
                GameAdapterDocumentValueSourceKind.Setting, GameAdapterDocumentValueKind.Boolean),
            ("direct-connection-port", "/DirectConnectionServerPort",
                GameAdapterDocumentValueSourceKind.Setting, GameAdapterDocumentValueKind.Integer),
        ];
        // Each reviewed tuple must match exactly one manifest mapping that also has no
        // ExistingObject, TrueValue or FalseValue; a missing tuple counts 0 and a duplicate counts
        // 2, and either throws. "password" appears twice because it feeds both the string and the
        // non-empty boolean.
        if (reviewedMappings.Any(item =>
            documents[0].Mappings.Count(mapping =>
                mapping.SourceValue == item.Source
                && mapping.Destination == item.Destination
                && mapping.SourceKind == item.SourceKind
                && mapping.ValueKind == item.ValueKind
                && mapping.ExistingObject is null
                && mapping.TrueValue is null
                && mapping.FalseValue is null) != 1))
        {
            throw new InvalidDataException("The signed WindRose native settings mappings are unsupported.");
        }
        // Reserved names are the reviewed destinations without their leading slash, e.g.
        // "/MaxPlayerCount" gives "MaxPlayerCount", plus three identity properties, compared
        // case-insensitively.
        var reserved = reviewedMappings
            .Select(item => item.Destination[1..])
            .Concat([
                "PersistentServerId",
                "WorldIslandId",
                "InviteCode",
            ])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A mapping equal to a reviewed tuple in source, destination, kinds and null
        // ExistingObject is skipped; any other mapping throws if its first pointer segment is a
        // reserved name.
        foreach (var mapping in documents[0].Mappings)
        {
            if (!reviewedMappings.Any(item =>
                    mapping.SourceValue == item.Source
                    && mapping.Destination == item.Destination
                    && mapping.SourceKind == item.SourceKind
                    && mapping.ValueKind == item.ValueKind
                    && mapping.ExistingObject is null))
            {
                // Takes the first JSON Pointer segment: "/Password/x" gives "Password", while a
                // destination without any slash gives null and is not checked.
                var direct = mapping.Destination.Split('/')
                    .Skip(1)
                    .FirstOrDefault();
                // Unescapes ~1 before ~0 as JSON Pointer requires, so "~01" becomes "~1", not "/";
                // "/Server~1Name" gives "Server/Name", and "/password" is rejected because the set
                // ignores case.
                var property = direct?.Replace("~1", "/", StringComparison.Ordinal)
                    .Replace("~0", "~", StringComparison.Ordinal);
                if (property is not null && reserved.Contains(property))
                {
                    throw new InvalidDataException("A signed mapping overlaps a reviewed WindRose native value or generated identity.");
                }
            }
        }

        // Save root and document paths stay root-relative here and are resolved only in
        // CreateWriterGuard.
        var created = new WindRoseSignedDocumentBinding(
            resolved,
            manifest.SaveData.Roots[0].RelativePath,
            documents[0].RelativePath);
        // Any binding that Create returns has therefore already passed RequireProfile against its
        // own resolved profile.
        created.RequireProfile(resolved.Profile);
        return created;
    }

    internal void RequireProfile(ServerProfile profile)
    {
        // Cheap identity comparisons of id, pin, package id and version fail first, before any
        // materialization is done.
        if (profile.Id != Resolved.Profile.Id
            || profile.AdapterPackageV2 != Resolved.Profile.AdapterPackageV2
            || profile.Package.PackageId != Resolved.Profile.Package.PackageId
            || profile.Package.PackageVersion != Resolved.Profile.Package.PackageVersion)
        {
            throw new InvalidDataException(
                "The WindRose operation profile differs from its exact signed binding.");
        }

        // Materializes the signed compiled package with this profile's settings, ports and
        // firewall flags, then hands the result and the profile to TrustedProfileEquality.Ensure.
        var materialized = GameAdapterProfileV2Materializer.Materialize(Resolved.CompiledPackageV2!, new GameAdapterProfileSetupV2
        {
            ProfileId = profile.Id,
            Settings = profile.GameSettings,
            Ports = profile.Network.Ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile,
        });
        TrustedProfileEquality.Ensure(profile, materialized, "signed WindRose operation");
    }

    internal void RequireProfileId(Guid profileId)
    {
        // Compares only the id; it does not repeat the package or materialization checks of
        // RequireProfile.
        if (profileId != Resolved.Profile.Id)
        {
            throw new InvalidDataException("The WindRose operation profile identity changed.");
        }
    }

    /// <summary>
    /// The returned action comes from SignedSaveWriterGuard.CreateExternal, given the save root and
    /// server document resolved against paths.
    /// </summary>
    internal Action CreateWriterGuard(
        PeldedexPaths paths,
        IUntrackedGameProcessQuery processQuery) => SignedSaveWriterGuard.CreateExternal(
            paths,
            Resolved,
            processQuery,
            [paths.ResolveRootRelative(SaveRoot), paths.ResolveRootRelative(ServerDocument)]);
}

/// <summary>
/// Thrown when termination of the native updater's process tree cannot be confirmed.
/// </summary>
internal sealed class WindRoseUpdaterTerminationUnconfirmedException : IOException
{
    public WindRoseUpdaterTerminationUnconfirmedException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Runs WindRose's official world-description updater as a process.
/// Timeout or cancellation kills its full process tree and confirms exit.
/// </summary>
internal sealed class SystemWindRoseUpdaterProcessRunner : IWindRoseUpdaterProcessRunner
{
        /// <summary>
        /// maximumRunTime bounds the wait for exit and maximumTerminationTime bounds the
        /// confirmation after a kill; the exit code is returned only after a normal exit.
        /// </summary>
        public async Task<int> RunAsync(
            ProcessStartInfo startInfo,
            TimeSpan maximumRunTime,
            TimeSpan maximumTerminationTime,
            CancellationToken cancellationToken)
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("WindRose's official world-description updater did not start.");

            // The linked source trips on either the caller's token or the run-time limit, so one
            // wait covers both.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(maximumRunTime);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                // Termination is confirmed before any exception leaves, so an unconfirmed exit
                // surfaces as WindRoseUpdaterTerminationUnconfirmedException in place of the
                // timeout or cancellation.
                await TerminateAndConfirmAsync(process, maximumTerminationTime).ConfigureAwait(false);
                // A still-clear caller token means only the run-time limit fired, reported as a
                // timeout; otherwise the caller's cancellation is rethrown with its own token.
                if (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("WindRose's official world-description updater did not finish within 60 seconds.");
                }
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure while waiting also kills and confirms, then wraps the original
                // exception.
                await TerminateAndConfirmAsync(process, maximumTerminationTime).ConfigureAwait(false);
                throw new InvalidOperationException("WindRose's official world-description updater could not be observed to completion.", exception);
            }

            return process.ExitCode;
        }

        private static async Task TerminateAndConfirmAsync(Process process, TimeSpan maximumTerminationTime)
        {
            Exception? terminationFailure = null;
            try
            {
                // Kill is skipped once the process has exited; the listed exceptions are recorded,
                // not thrown, because the confirmation wait below decides the outcome.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                or Win32Exception
                or NotSupportedException)
            {
                terminationFailure = exception;
            }

            try
            {
                // A fresh token bounds only the confirmation wait; an exit seen within it returns
                // normally even if Kill itself failed.
                using var confirmDeadline = new CancellationTokenSource(maximumTerminationTime);
                await process.WaitForExitAsync(confirmDeadline.Token).ConfigureAwait(false);
                if (process.HasExited)
                {
                    return;
                }
            }
            catch (Exception exception) when (
                exception is OperationCanceledException
                or InvalidOperationException
                or Win32Exception)
            {
                // When both Kill and the wait failed, an AggregateException keeps both as the
                // inner exception.
                terminationFailure = terminationFailure is null
                    ? exception
                    : new AggregateException(terminationFailure, exception);
            }

            // Reached without confirmed exit; the inner exception is null if the wait completed
            // yet HasExited was false and Kill raised nothing.
            throw new WindRoseUpdaterTerminationUnconfirmedException(
                "Peldedex requested termination of WindRose's world-description updater but could not confirm that the process tree exited. World-description recovery remains fail-closed.",
                terminationFailure);
        }
}
