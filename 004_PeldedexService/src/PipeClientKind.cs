/*
 * Classifies a pipe client as desktop, web or, by default, unknown.
 */
using System.IO.Pipes;

namespace Peldedex.Service;

internal enum PipeClientKind
{
    Unknown,
    Desktop,
    Web,
}
