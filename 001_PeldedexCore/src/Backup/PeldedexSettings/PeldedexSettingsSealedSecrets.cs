namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>The sealed secrets carried inside a settings backup file.</summary>
public sealed record PeldedexSettingsSealedSecrets
{
    /// <summary>How the key is derived.</summary>
    public string Kdf { get; init; } = "pbkdf2-sha256";

    /// <summary>The iteration count the file was sealed with.</summary>
    public int Iterations { get; init; }

    /// <summary>The salt the key was derived from.</summary>
    public string Salt { get; init; } = string.Empty;

    /// <summary>The nonce.</summary>
    public string Nonce { get; init; } = string.Empty;

    /// <summary>The ciphertext.</summary>
    public string Ciphertext { get; init; } = string.Empty;

    /// <summary>The tag authenticating the ciphertext.</summary>
    public string Tag { get; init; } = string.Empty;
}

/// <summary>Thrown when a restore phrase is not the one a backup was sealed with.</summary>
public sealed class WrongRestorePhraseException : Exception
{
    /// <summary>
    /// Carries no inner exception or detail, so the message does not show why the phrase failed.
    /// </summary>
    public WrongRestorePhraseException()
        : base("Those four words do not open the secrets in this settings backup. Check the restore phrase you wrote down.") { }
}
