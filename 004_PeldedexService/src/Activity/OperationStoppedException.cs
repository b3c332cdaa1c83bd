/*
 * An InvalidOperationException subtype that carries only a message.
 */
namespace Peldedex.Service.Activity;

internal sealed class OperationStoppedException(string message) : InvalidOperationException(message);
