/*
 * Pipe client kind: unknown, desktop or web; Unknown is 0 and the default.
 */
namespace Peldedex.Service.Hosting;

internal enum PipeClientKind
{
    Unknown,
    Desktop,
    Web
}
