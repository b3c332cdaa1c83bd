/*
 * The two feedback transport failure kinds: a network error or a timeout.
 */
namespace Peldedex.Service.Diagnostics;

internal enum FeedbackDiagnosticTransportFailure
{
    Network = 0,
    Timeout = 1
}
