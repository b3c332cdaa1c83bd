using Peldedex.Core.Activity;

namespace Peldedex.Service.Activity;

/// <summary>Who asked for an installation, and any details its activity row should carry from the start.</summary>
internal sealed record InstallationActivityContext(PeldedexActivityOrigin Origin, string? Details = null);
