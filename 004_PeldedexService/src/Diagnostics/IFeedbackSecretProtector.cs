namespace Peldedex.Service.Diagnostics;

/// <summary>Machine-scope DPAPI carrying a service-owned, purpose-specific entropy.</summary>
internal interface IFeedbackSecretProtector
{
    /// <summary>
    /// Machine scope binds the cipher to this computer, so copied bytes won't unprotect on another
    /// one.
    /// </summary>
    byte[] Protect(byte[] clear);
    byte[] Unprotect(byte[] cipher);
}
