/*
 * Categories of diagnostic failure, numbered explicitly from 0 to 6.
 */
namespace Peldedex.Service.Diagnostics;

internal enum DiagnosticFailureCategory
{
    IncompleteSecretCollection = 0,
    Decryption = 1,
    InvalidData = 2,
    FileAccess = 3,
    Timeout = 4,
    Cancelled = 5,
    Unavailable = 6
}
