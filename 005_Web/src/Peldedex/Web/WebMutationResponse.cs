namespace Peldedex.Web;

/// <summary>
/// The answer to start, stop and restart. Delivery says whether the Service took the request
/// (delivered) or already reports its outcome (confirmed).
/// </summary>
internal sealed record WebMutationResponse(
    bool Success,
    string Action,
    string? Reference,
    string? Delivery,
    string? Message = null,
    string? Refusal = null);

internal static class PipeMessageProtocol
{
    internal const string Delivered = "delivered";
    internal const string Confirmed = "confirmed";
}
