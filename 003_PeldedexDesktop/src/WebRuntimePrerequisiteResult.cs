using System;

namespace Peldedex.Desktop;

/// <summary>
/// The decided prerequisite state for a window that shows a service-served page: the web runtime's
/// availability, the runtime version the desktop needs at least, and the page its download is offered from.
/// </summary>
internal sealed record WebRuntimePrerequisiteResult(
    WebRuntimeAvailability Availability,
    Version? RequiredVersion,
    Uri? DownloadUri);
