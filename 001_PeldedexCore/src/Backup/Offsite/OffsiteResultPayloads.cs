using System;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>Payload of <c>offsite.deleteServerCopies</c>.</summary>
public sealed record DeleteOffsiteServerCopiesPayload(Guid SourceProfileId, string Confirmation);

/// <summary>One place's deletion outcome.</summary>
public sealed record OffsiteDeletedPlace(OffsiteTargetKind Target, int Deleted);
