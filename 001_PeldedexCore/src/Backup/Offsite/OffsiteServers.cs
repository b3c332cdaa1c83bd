/*
 * Carries results of offsite server work: deleting copies across places, listing found servers,
 * and creating a server from an offsite backup, with text problems reported beside results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Core.Backup.Offsite;

public sealed record DeleteOffsiteServerCopiesResult(
    Guid SourceProfileId,
    string DisplayName,
    IReadOnlyList<OffsiteDeletedPlace> Places,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Sums Deleted over every place; gives zero when Places is empty.
    /// </summary>
    public int Deleted => Places.Sum(place => place.Deleted);
}

public sealed record OffsiteServersResult(IReadOnlyList<OffsiteFoundServer> Servers, IReadOnlyList<string> Problems);

public sealed record CreateServerFromOffsitePayload(Guid SourceProfileId, string BackupId);

public sealed record CreateServerFromOffsiteResult(
    Guid ProfileId,
    string DisplayName,
    bool InstallationQueued,
    string? SettingsProblem);
