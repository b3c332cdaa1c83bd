/*
 * Tests restore phrases. Create draws WordCount words from a fixed list, and TryParse turns typed
 * input back into the canonical phrase or reports a problem. PeldedexSettingsSecrets seals data
 * under a key derived from the phrase and a salt, and opens it again from typed text.
 */
using System.Text;
using Peldedex.Core.Backup.PeldedexSettings;

namespace Peldedex.Tests.Core;

public sealed class RestorePhraseTests
{
    [Fact]
    public void AMadePhraseIsConfirmedAsTypedAndOpensWhatItSealed()
    {
        var phrase = RestorePhrase.Create();
        Assert.Equal(RestorePhrase.WordCount, phrase.Split(' ').Length);

        // Extra spaces, tabs, upper case and a trailing newline must all normalize back to the
        // created phrase.
        var typed = "  " + phrase.ToUpperInvariant().Replace(" ", " \t ", StringComparison.Ordinal) + "\n";
        Assert.Equal(phrase, RestorePhrase.TryParse(typed, out var problem));
        Assert.Null(problem);

        using var key = PeldedexSettingsSecrets.DeriveKey(phrase, PeldedexSettingsSecrets.NewSalt(), PeldedexSettingsSecrets.MinimumIterations);
        var sealedSecrets = PeldedexSettingsSecrets.Seal(Encoding.UTF8.GetBytes("secret"), key, "backup-1");
        // Open is given the raw typed phrase, not the normalized one, and the same label that was
        // used when sealing.
        Assert.Equal("secret", Encoding.UTF8.GetString(PeldedexSettingsSecrets.Open(sealedSecrets, typed, "backup-1")));

        // Keep the first three words and swap in a list word that is not in the phrase, so the
        // phrase still parses but derives the wrong key.
        var other = RestorePhrase.Words.First(word => !phrase.Split(' ').Contains(word));
        Assert.Throws<WrongRestorePhraseException>(() => PeldedexSettingsSecrets.Open(sealedSecrets, string.Join(' ', phrase.Split(' ')[..3].Append(other)), "backup-1"));
    }

    [Theory]
    [InlineData("", "Enter the four words")]
    [InlineData("abacus abacus abacus", "this has 3")]
    [InlineData("abacus abacus abacus notaword", "\"notaword\"")]
    public void TypedPhrasesThatAreNotFourListWordsAreRefused(string typed, string expected)
    {
        // A refused phrase returns null, and problem describes why: the word count, or the unknown
        // word in quotes.
        Assert.Null(RestorePhrase.TryParse(typed, out var problem));
        Assert.Contains(expected, problem);
    }
}
