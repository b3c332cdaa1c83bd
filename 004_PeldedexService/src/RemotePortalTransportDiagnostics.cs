/*
 * Reduces a transport exception to a short label: Timeout, NotHttp, or Http:<HttpRequestError
 * name>, with ;Socket:<SocketError name> appended when a SocketException is in the inner chain.
 * Undefined enum values become Unknown.
 */
namespace Peldedex.Service;

internal static class RemotePortalTransportDiagnostics
{
    internal static string Classify(Exception exception)
    {
        if (exception is TimeoutException)
        {
            return "Timeout";
        }

        if (exception is not System.Net.Http.HttpRequestException httpException)
        {
            return "NotHttp";
        }

        var code = Enum.GetName(httpException.HttpRequestError) ?? "Unknown";
        var socketCode = "";
        var current = httpException.InnerException;
        // Walks at most 8 inner exceptions and keeps the first SocketException found. For example,
        // a ConnectionError wrapping ConnectionRefused gives
        // Http:ConnectionError;Socket:ConnectionRefused.
        for (var depth = 0; current is not null && depth < 8; depth += 1, current = current.InnerException)
        {
            if (current is not System.Net.Sockets.SocketException socketException)
            {
                continue;
            }

            socketCode = Enum.GetName(socketException.SocketErrorCode) ?? "Unknown";
            break;
        }

        return socketCode.Length == 0 ? "Http:" + code : "Http:" + code + ";Socket:" + socketCode;
    }
}
