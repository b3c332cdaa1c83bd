/*
 * Runs the external world-description updater executable from the game install directory against a
 * given world description path, and throws if it exits with a non-zero code. The install directory
 * comes from the bound signed document's manifest, or from a fixed root-relative default when no
 * binding is set. Before launching, both paths are checked against the root, the executable must
 * exist, and no running process may share its full path. Bind copies the paths and runner into a
 * new instance carrying the binding.
 */
using System.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;

namespace Peldedex.Service;

internal sealed class SystemWindRoseWorldDescriptionUpdater : IWindRoseWorldDescriptionUpdater
{
    private readonly PeldedexPaths _paths;
    private readonly IWindRoseUpdaterProcessRunner _processRunner;
    private readonly WindRoseSignedDocumentBinding _signedBinding;

    /// <summary>
    /// Returns a new instance and leaves this one unchanged, so an unbound updater keeps using the
    /// default install directory.
    /// </summary>
    internal SystemWindRoseWorldDescriptionUpdater Bind(
        WindRoseSignedDocumentBinding binding)
        => new SystemWindRoseWorldDescriptionUpdater(_paths, _processRunner, binding);

    private SystemWindRoseWorldDescriptionUpdater(PeldedexPaths paths,
        IWindRoseUpdaterProcessRunner processRunner,
        WindRoseSignedDocumentBinding binding)
        : this(paths, processRunner)
    {
        _signedBinding = binding;
    }

    public SystemWindRoseWorldDescriptionUpdater(PeldedexPaths paths)
        : this(paths, new SystemWindRoseUpdaterProcessRunner())
    {
    }

    internal SystemWindRoseWorldDescriptionUpdater(
        PeldedexPaths paths,
        IWindRoseUpdaterProcessRunner processRunner)
    {
        _paths = paths;
        _processRunner = processRunner;
    }

    public async Task ApplyAsync(string worldDescriptionPath,
        CancellationToken cancellationToken)
    {
        // If _signedBinding is null or the manifest path is null, the ?? falls back to the default
        // SteamCMD location under the root.
        var installDir = _paths.ResolveRootRelative(
            _signedBinding?.Resolved.CompiledPackageV2.Manifest.Distribution
                .InstallDirectoryRelativePath
            ?? "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server");
        var executable = Path.Combine(installDir, "R5WorldDescriptionUpdater.exe");
        // Both paths are checked before the existence check and before any process is started.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, executable);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory,
            worldDescriptionPath);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(
                "WindRose's official world-description updater is not installed. Validate "
                + "the WindRose package, then retry.", executable);
        }

        var psi = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = installDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes the path as one argument, so spaces in it need no manual quoting.
        psi.ArgumentList.Add(worldDescriptionPath);
        // The duplicate check runs immediately before launch to keep two updaters from running on
        // the same install.
        EnsureNoExistingUpdaterProcess(executable);
        // The runner gets a 60-second run limit and a 5-second termination limit.
        var exitCode = await _processRunner.RunAsync(psi, MaximumRunTime,
            MaximumTerminationTime, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException(
                $"WindRose's official world-description updater exited with code {exitCode}.");
    }

    private static void EnsureNoExistingUpdaterProcess(string executable)
    {
        var fullPath = Path.GetFullPath(executable);
        // Lookup is by file name only, so each candidate's full module path is compared to ignore
        // same-named programs elsewhere.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            // Each Process handle is disposed even when the loop continues or throws.
            using (process)
            {
                try
                {
                    if (process.HasExited)
                        continue;
                    var processPath = process.MainModule?.FileName;
                    // A live process whose path cannot be read is treated as unverifiable and
                    // blocks the launch.
                    if (string.IsNullOrWhiteSpace(processPath))
                    {
                        throw new WindRoseUpdaterTerminationUnconfirmedException(
                            "Peldedex found a possible WindRose updater process without a verifiable "
                            + "executable path. Recovery remains fail-closed.", null);
                    }
                    // Comparison ignores case, so the same executable path with different casing
                    // still counts as a match.
                    if (string.Equals(Path.GetFullPath(processPath), fullPath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new WindRoseUpdaterTerminationUnconfirmedException(
                            "A prior WindRose world-description updater process is still running. "
                            + "Peldedex will not launch a second updater or start WindRose until it exits.", null);
                    }
                }
                catch (WindRoseUpdaterTerminationUnconfirmedException)
                {
                    // Rethrown unchanged so the handlers below never wrap or swallow it.
                    throw;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
                {
                    // These exceptions skip the process as not matching instead of blocking.
                    continue;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                    || ex is NotSupportedException)
                {
                    // When the module cannot be read, the launch is blocked and the original error
                    // is kept as the inner exception.
                    throw new WindRoseUpdaterTerminationUnconfirmedException(
                        "Peldedex found a possible WindRose updater process but could not verify "
                        + "its executable identity. Recovery remains fail-closed.", ex);
                }
            }
        }
    }

    private static readonly TimeSpan MaximumRunTime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaximumTerminationTime = TimeSpan.FromSeconds(5);
}
