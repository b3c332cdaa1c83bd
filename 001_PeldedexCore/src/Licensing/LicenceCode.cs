namespace Peldedex.Core.Licensing;

/// <summary>
/// The activation form accepts the code the customer received, including when it is pasted
/// across lines or separated by hand. The letters I, L and O, which are easily misread as
/// digits, are read as 1 and 0; any other symbol outside the alphabet is refused. The
/// representation returned is the canonical one.
/// </summary>
public static class LicenceCode
{
    public const string Prefix = "KELD";
    public const int BodyLength = 20;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The canonical representation of <paramref name="typed"/>, or null when it cannot be a
    /// code: right prefix, right length, and only symbols of the alphabet once I, L and O
    /// have been read as 1 and 0.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        // The cap leaves room for separators around the 24 significant symbols and bounds the work
        // done on pasted text.
        if (typed is null || typed.Length > 80) return null;
        var value = new string(typed.ToUpperInvariant().Where(value => value is not '-' && !char.IsWhiteSpace(value)).ToArray());
        // The prefix is checked before any mapping, so its L stays a letter.
        if (value.Length != Prefix.Length + BodyLength || !value.StartsWith(Prefix, StringComparison.Ordinal))
            return null;
        // These look like other symbols in these fonts, so the identifier is canonical too.
        var body = value[Prefix.Length..].Select(value => value switch { 'I' or 'L' => '1', 'O' => '0', _ => value }).ToArray();
        // U is neither in the alphabet nor mapped, so it is refused.
        if (body.Any(value => !Alphabet.Contains(value))) return null;
        var token = new string(body);
        // For example "keld 12345 6789o abcde fghjk" becomes "KELD-12345-67890-ABCDE-FGHJK".
        return $"{Prefix}-{token[..5]}-{token[5..10]}-{token[10..15]}-{token[15..]}";
    }
}
