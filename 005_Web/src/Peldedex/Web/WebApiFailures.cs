/*
 * Turns an exception a route caught into a JSON failure answer. IsServiceUnavailable decides which
 * exception types a route catches at all. CreateOperatorFailure picks the status code, the message
 * the operator reads and an optional refusal code, and Failure sends that response with its own
 * status.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Peldedex.Web;

internal static partial class WebApiPresentation
{
    /// <summary>
    /// The failures a route turns into a JSON answer: the Service absent or late (503), and a
    /// request the Service or the route refused (400). Anything else propagates.
    /// </summary>
    internal static bool IsServiceUnavailable(Exception exception) =>
        exception is TimeoutException
            or IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or ArgumentException
            or JsonException;

    /// <summary>
    /// The HTTP status is taken from the response's StatusCode, so the body and the status always
    /// agree.
    /// </summary>
    internal static IResult Failure(Exception exception)
    {
        var failure = CreateOperatorFailure(exception);
        return Results.Json(failure, statusCode: failure.StatusCode);
    }

    /// <summary>
    /// Only the exception's type, and in one case the start of its message, choose the answer. The
    /// exception's own message reaches the browser only in the demo-limit case.
    /// </summary>
    internal static WebFailureResponse CreateOperatorFailure(Exception exception)
    {
        // A null exception throws ArgumentNullException here rather than producing an answer.
        ArgumentNullException.ThrowIfNull(exception);

        // Only timeouts and IO failures give 503. UnauthorizedAccessException,
        // InvalidOperationException, ArgumentException and JsonException are also caught by
        // IsServiceUnavailable, but they become 400.
        var statusCode = exception is TimeoutException or IOException
            ? StatusCodes.Status503ServiceUnavailable
            : StatusCodes.Status400BadRequest;
        // This is an ordinal prefix match on the message, so changing the opening words of that
        // thrown message makes the case a plain refusal with no code.
        var requiresInitialWindRoseStart = exception is InvalidOperationException invalidOperation &&
            invalidOperation.Message.StartsWith(
                "Start WindRose once so it can generate its server identity",
                StringComparison.Ordinal);
        // A demo-limit exception is handled first: 400, its own message and the code demo-limit.
        // For example, an InvalidOperationException starting with the WindRose text gives 400, the
        // initialization message and windrose-initialization-required.
        return exception is Core.Edition.DemoLimitException demoLimit
            ? new(
                StatusCodes.Status400BadRequest,
                false,
                demoLimit.Message,
                "demo-limit")
            : new(
                statusCode,
                false,
                statusCode == StatusCodes.Status503ServiceUnavailable
                    ? "The local Peldedex service could not complete the request. Retry, then use Download Logs for local diagnostic details."
                    : requiresInitialWindRoseStart
                    ? "Start WindRose once and let it create its first server identity and world, then stop it before importing. Peldedex needs that game-created ServerDescription.json to safely select the imported world."
                    : "Peldedex refused the request. Review the visible settings and the Operations Center for details.",
                requiresInitialWindRoseStart
                    ? "windrose-initialization-required"
                    : null);
    }
}
