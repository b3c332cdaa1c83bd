/*
 * Checks a request to send a player message before it goes out, throwing an ArgumentException
 * carrying user-facing text for the first rule it breaks.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Core.Notifications;

public sealed record PlayerMessageResult(bool Sent, string Detail, string? SentText = null);

public static class PlayerMessageRules
{
    public const int MaximumTypedLength = 500;
    public const string EmptyMessage = "Type a message with letters or numbers. Quotes, slashes and line breaks are removed before it is sent.";

    public static void Validate(SendPlayerMessagePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.ProfileId == Guid.Empty)
            throw new ArgumentException("Choose a server.");

        if (payload.Text is null || payload.Text.Length > MaximumTypedLength)
            throw new ArgumentException("Keep the message under 120 characters.");

        // The length limit applies to the raw typed text, but this check runs on the normalized
        // text, so a non-empty message made only of characters that normalization strips is
        // rejected with EmptyMessage.
        if (GameAdapterPackageV2Codec.NormalizePlayerMessageText(payload.Text).Length == 0)
            throw new ArgumentException(EmptyMessage);
    }
}
