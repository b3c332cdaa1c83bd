using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

/// <summary>
/// Live router-package listings, refreshed from the signed catalogue while serving.
/// </summary>
internal sealed class RouterPackageProvider
{
  private readonly Func<CancellationToken, Task<VerifiedRouterPackagesV1?>>? loadVerified;
  private readonly Version peldedex;
  private readonly TimeProvider time;
  private readonly SemaphoreSlim gate = new(1, 1);

  private RouterPackageSet current = RouterPackageSet.BuiltIn;
  private DateTimeOffset? loadedAt;

  internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

  /// <param name="loadVerified">
  /// Loads and verifies the signed catalogue; yields <see langword="null"/> when none is
  /// configured, which keeps the built-in packages only.
  /// </param>
  internal RouterPackageProvider(Func<CancellationToken, Task<VerifiedRouterPackagesV1?>>? loadVerified, Version peldedex, TimeProvider? clock = null)
  {
    this.loadVerified = loadVerified;
    this.peldedex = peldedex ?? throw new ArgumentNullException(nameof(peldedex));
    time = clock ?? TimeProvider.System;
  }

  /// <summary>Built-ins only: no catalogue, and <see cref="GetAsync"/> never refreshes.</summary>
  internal static RouterPackageProvider BuiltInOnly { get; } = new(loadVerified: null, new Version(0, 0, 0));

  /// <summary>The last resolved listings; safe to read from any thread.</summary>
  internal RouterPackageSet Current => Volatile.Read(ref current);

  /// <summary>
  /// Refreshes the listings when due and returns them. A failed load keeps the previous listings,
  /// so a transient fault does not drop the catalogue's packages.
  /// </summary>
  internal async Task<RouterPackageSet> GetAsync(CancellationToken cancellationToken)
  {
    if (loadVerified is null)
      return Current;

    // Skips the gate when fresh; loadedAt stays null until a load is attempted, so the first call
    // always loads.
    if (loadedAt is { } last && time.GetUtcNow() - last < RefreshInterval)
      return Current;

    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

    try
    {
      // Re-checked under the gate so callers queued behind a refresh return its result instead of
      // loading again.
      if (loadedAt is { } recheck && time.GetUtcNow() - recheck < RefreshInterval)
        return Current;

      try
      {
        VerifiedRouterPackagesV1? listing = await loadVerified(cancellationToken).ConfigureAwait(false);
        // A null listing adds no catalogue packages.
        Volatile.Write(ref current, RouterPackageSet.Combine(listing?.Document.Packages ?? [], peldedex));
      }
      catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
      {
        // keep the previous listings
      }

      // Stamped after a failed load too, so a failing catalogue is retried at most once per
      // RefreshInterval. A cancelled load propagates before this, leaving the stamp unchanged so
      // the next call retries.
      loadedAt = time.GetUtcNow();
      return Current;
    }
    finally
    {
      gate.Release();
    }
  }
}
