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

    internal static IResult Failure(Exception exception)
    {
        var failure = CreateOperatorFailure(exception);
        return Results.Json(failure, statusCode: failure.StatusCode);
    }
}
