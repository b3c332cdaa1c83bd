namespace Peldedex.Waker;

// Test stand-in for the Waker's PairingStore: the real one protects the
// string with Windows data protection, which does not run here.
public sealed class PairingStore
{
    public string? Saved { get; private set; }

    public string? Load() => Saved;

    public void Save(string pairing) => Saved = pairing;

    public void Delete() => Saved = null;
}
