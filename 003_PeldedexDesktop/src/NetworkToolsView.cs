/*
 * Turns typed licence text into an entry holding a state and, when valid, a normalised hyphenated
 * code, and defines immutable records listing managed ports for each game profile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Peldedex.Desktop;

internal readonly record struct LicenceCodeEntry(LicenceCodeEntryState State, string? Code)
{
    internal const string NotACodeMessage = "That is not a Peldedex licence code. A code looks like KELD-XXXXX-XXXXX-XXXXX-XXXXX.";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public LicenceCodeEntryState State { get; init; } = State;

    public string? Code { get; init; } = Code;

    internal static LicenceCodeEntry Read(string typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return new LicenceCodeEntry(LicenceCodeEntryState.Empty, null);
        }

        // Case and separators are ignored, so "keld abcde-..." and "KELDABCDE..." compact to the
        // same 24 characters: four prefix letters plus a 20-character body.
        var compact = new string(typed.ToUpperInvariant().Where(value => value != '-' && !char.IsWhiteSpace(value)).ToArray());
        if (compact.Length != 24 || !compact.StartsWith("KELD", StringComparison.Ordinal))
        {
            return new LicenceCodeEntry(LicenceCodeEntryState.NotACode, null);
        }

        var body = compact[4..]
            .Select(value => value switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => value
            })
            .ToArray();
        // Any character still outside the 32-symbol alphabet, such as U, makes the whole entry
        // NotACode.
        if (body.Any(value => !Alphabet.Contains(value)))
        {
            return new LicenceCodeEntry(LicenceCodeEntryState.NotACode, null);
        }

        var text = new string(body);
        // The 20 body characters are regrouped into four blocks of five after the KELD prefix.
        return new LicenceCodeEntry(LicenceCodeEntryState.Complete, $"KELD-{text[..5]}-{text[5..10]}-{text[10..15]}-{text[15..]}");
    }
}

internal sealed record ManagedPortLine(string Target, string PointsAt, string StateLabel, ExternalPortTone StateTone);

internal sealed record ManagedPortGame(
    Guid ProfileId,
    string Title,
    string StatusLabel,
    ExternalPortTone StatusTone,
    string Note,
    bool CanTakeOver,
    IReadOnlyList<ManagedPortLine> Ports);
