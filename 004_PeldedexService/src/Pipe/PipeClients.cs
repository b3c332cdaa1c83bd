/*
 * Holds the shared client allow-lists that operation entries point to. Frozen sets keep membership
 * checks fixed after startup.
 */
namespace Peldedex.Service.Pipe;

using System.Collections.Frozen;
using Peldedex.Service.Hosting;

/// <summary>Entry allow-lists built from <see cref="PipeClientKind" />, never strings repeated per handler.</summary>
internal static class PipeClients
{
    /// <summary>
    /// The operation table treats an allow-list equal to this set as admitting everyone, so entries
    /// using it need no denial message.
    /// </summary>
    internal static readonly FrozenSet<PipeClientKind> All = FrozenSet.ToFrozenSet(
    [
        PipeClientKind.Desktop,
        PipeClientKind.Web,
        PipeClientKind.Unknown
    ]);

    internal static readonly FrozenSet<PipeClientKind> DesktopAndWeb = FrozenSet.ToFrozenSet(
    [
        PipeClientKind.Desktop,
        PipeClientKind.Web
    ]);

    internal static readonly FrozenSet<PipeClientKind> DesktopOnly = FrozenSet.ToFrozenSet(
    [
        PipeClientKind.Desktop
    ]);
}
