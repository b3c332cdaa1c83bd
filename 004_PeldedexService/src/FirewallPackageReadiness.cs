/*
 * Checks, before any firewall change, that a server profile's game package is installed and that
 * every executable named by its planned firewall rules exists under the root directory.
 * Installation eligibility comes from the status store. Schema-2 profiles get their rules from a
 * resolved signed runtime profile, and other profiles are validated and planned directly. Any
 * failure throws InvalidOperationException with a user-facing message.
 */
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

internal static class FirewallPackageReadiness
{
  /// <summary>
  /// Verifies that the selected adapter has a completed, trusted local installation before elevation.
  /// No firewall mutation or user cancellation is performed here.
  /// </summary>
  internal static async Task EnsureInstalledForApplyAsync(
    Core.Persistence.GamePackageInstallationStatusStore installationStore,
    Core.Paths.PeldedexPaths paths,
    Core.Configuration.ServerProfile profile,
    GameAdapterRuntimeProfileResolver runtimeProfileResolver,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(installationStore);
    ArgumentNullException.ThrowIfNull(paths);
    ArgumentNullException.ThrowIfNull(profile);

    // The raw installation record is used only to choose the failure wording below; eligibility is
    // decided by the separate check.
    var installation = await installationStore.GetAsync(
      profile.Id,
      cancellationToken).ConfigureAwait(false);
    var eligibility =
      await InstalledGamePackageEligibility.IsInstalledAsync(
        installationStore,
        profile,
        cancellationToken).ConfigureAwait(false);
    if (eligibility)
    {
      // Schema 2 requires the resolver, and a null resolver throws here. Other schema versions
      // skip resolution and yield null.
      var signedRuntimeProfile = profile.SchemaVersion == 2
        ? await (runtimeProfileResolver ?? throw new InvalidOperationException("Schema-v2 firewall preparation requires the signed adapter runtime resolver."))
          .ResolveAsync(profile, cancellationToken).ConfigureAwait(false)
        : null;
      // Reached when the schema isn't 2 or the resolver returned null, so the profile itself is
      // validated.
      if (signedRuntimeProfile is null)
      {
        TrustedServerProfile.Validate(profile);
      }
      var planNormally = signedRuntimeProfile is null
        ? TrustedFirewallRulePlanner.GetActiveRules(profile, paths)
        : TrustedFirewallRulePlanner.GetActiveRules(signedRuntimeProfile, paths);
      foreach (var rule in planNormally)
      {
        // Each rule path is resolved against the root and passed to the reparse-point check before
        // its existence is tested.
        var executable = paths.ResolveRootRelative(rule.ExecutableRelativePath);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, executable);
        if (!File.Exists(executable))
        {
          throw new InvalidOperationException(
            $"{profile.Package.DisplayName} reports Installed, but its trusted game executable is missing. Retry or repair the package installation before opening Windows Ports. No administrator prompt was started and no firewall rule was changed.");
        }
      }
      // Reached only when every planned executable exists; an empty rule set also passes.
      return;
    }

    // A null record, or any state other than Installing or Failed, gets the "not installed"
    // wording.
    var detail =
      installation?.State == Core.Packages.GamePackageInstallationState.Installing
      ? "is still downloading or installing. Wait until its tile reports Installed"
      : installation?.State == Core.Packages.GamePackageInstallationState.Failed
        ? "did not finish installing. Retry the package installation and wait until its tile reports Installed"
        : "is not installed. Install it and wait until its tile reports Installed";
    throw new InvalidOperationException(
      $"{profile.Package.DisplayName} {detail} before opening Windows Ports. No administrator prompt was started and no firewall rule was changed.");
  }
}
