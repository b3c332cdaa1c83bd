/*
 * Classifies an exception raised while preparing diagnostics into a source, a failure category and
 * an exception-type name drawn from a fixed set. The record can ride on the exception's Data
 * dictionary, so code further up the stack can read back the original classification. From builds
 * the record, Attach stores it and Describe reads it back, falling back to From when nothing was
 * stored. Detail renders the record as one sentence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal sealed record DiagnosticPreparationFailure(
    DiagnosticSource Source,
    DiagnosticFailureCategory Category,
    string ExceptionType)
{
    internal static DiagnosticPreparationFailure From(
        DiagnosticSource source,
        Exception exception)
    {
        // The first matching arm wins, and derived types match their base, so
        // FileNotFoundException counts as FileAccess and TaskCanceledException as Cancelled.
        var category = exception switch
        {
            CryptographicException => DiagnosticFailureCategory.Decryption,
            InvalidDataException or JsonException or FormatException or
                DecoderFallbackException => DiagnosticFailureCategory.InvalidData,
            UnauthorizedAccessException or IOException =>
                DiagnosticFailureCategory.FileAccess,
            TimeoutException => DiagnosticFailureCategory.Timeout,
            OperationCanceledException => DiagnosticFailureCategory.Cancelled,
            _ => DiagnosticFailureCategory.Unavailable
        };
        return new DiagnosticPreparationFailure(
            source,
            category,
            SafeExceptionType(exception));
    }

    /// <summary>
    /// Only the names of these listed types are returned, so FileNotFoundException reports
    /// "IOException" and any unlisted type reports "Exception". InvalidOperationException keeps its
    /// own name here, though From files it under Unavailable.
    /// </summary>
    internal static string SafeExceptionType(Exception exception)
        => exception switch
        {
            CryptographicException => nameof(CryptographicException),
            InvalidDataException => nameof(InvalidDataException),
            JsonException => nameof(JsonException),
            FormatException => nameof(FormatException),
            DecoderFallbackException => nameof(DecoderFallbackException),
            UnauthorizedAccessException => nameof(UnauthorizedAccessException),
            IOException => nameof(IOException),
            TimeoutException => nameof(TimeoutException),
            OperationCanceledException => nameof(OperationCanceledException),
            InvalidOperationException => nameof(InvalidOperationException),
            _ => nameof(Exception)
        };

    internal static T Attach<T>(
        T exception,
        DiagnosticPreparationFailure failure)
        where T : Exception
    {
        // The entry is keyed by this record's Type, so a second Attach on the same exception
        // replaces the first record.
        exception.Data[typeof(DiagnosticPreparationFailure)] = failure;
        return exception;
    }

    /// <summary>
    /// If the exception carries no attached record, it is classified afresh under the fallback
    /// source.
    /// </summary>
    internal static DiagnosticPreparationFailure Describe(
        Exception exception,
        DiagnosticSource fallback)
        => exception.Data[typeof(DiagnosticPreparationFailure)]
               as DiagnosticPreparationFailure
           ?? From(fallback, exception);

    internal string Detail =>
        $"Diagnostic source: {SourceLabel}; category: {Category}; " +
        $"exception type: {ExceptionType}.";

    /// <summary>
    /// Enum values not listed here fall back to their enum name.
    /// </summary>
    private string SourceLabel => Source switch
    {
        DiagnosticSource.RemotePortal => "Remote Portal",
        DiagnosticSource.ManagedPorts => "Managed Ports",
        DiagnosticSource.ProfileSecrets => "server profile secrets",
        DiagnosticSource.ServiceLog => "current Service log",
        DiagnosticSource.Unknown => "secret provider unavailable",
        _ => Source.ToString()
    };
}
