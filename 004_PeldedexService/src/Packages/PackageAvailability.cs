/*
 * Works out which server profiles must be set aside because the adapter package they are pinned to
 * is unavailable, stores that set, and returns it. If the check or the write fails with a data or
 * I/O error, the last stored set is returned instead.
 */
using Peldedex.Core.Paths; using Peldedex.Core.Persistence;

namespace Peldedex.Service.Packages;

internal static class PackageAvailability
{
    internal static async Task<IReadOnlySet<System.Guid>> RefreshAsync(
        PeldedexPaths paths,ServerProfileStore profiles,
        GameAdapterRepositoryV2ActivationCoordinator activation,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);ArgumentNullException.ThrowIfNull(profiles);ArgumentNullException.ThrowIfNull(activation);
        IReadOnlyList<GameAdapterRepositoryV2ActivePackage> unavailable;
        try{unavailable=await activation.FindUnavailableAsync(cancellationToken).ConfigureAwait(false);}
        catch(Exception ex) when(ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {return SetAsideServerProfiles.Read(paths);}

        var setAside=new HashSet<System.Guid>();
        if(unavailable.Count>0)
            foreach(var profile in await profiles.ListSignedIncludingSetAsideAsync(cancellationToken).ConfigureAwait(false))
                if(profile.AdapterPackageV2 is {} identity && unavailable.Any(package =>
                    string.Equals(package.PackageId,profile.Package?.PackageId,StringComparison.Ordinal)&&
                    string.Equals(package.ArchiveSha256,identity.ArchiveSha256,StringComparison.Ordinal)))
                    setAside.Add(profile.Id);

        // Writes only when the set changed; if nothing is unavailable, an empty set clears any
        // stored entries.
        if(!setAside.SetEquals(SetAsideServerProfiles.Read(paths)))
            try{SetAsideServerProfiles.Write(paths,setAside);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
            {return SetAsideServerProfiles.Read(paths);}
        return setAside;
    }
}
