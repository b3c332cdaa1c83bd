/*
 * Record holding one server's external port test results, ready for display, with one line per
 * tested port.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

internal sealed record ExternalPortGame(
    Guid ProfileId,
    string Title,
    string StatusLabel,
    ExternalPortTone StatusTone,
    string Note,
    string FailureText,
    IReadOnlyList<ExternalPortLine> Ports);
