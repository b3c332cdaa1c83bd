namespace Peldedex.Service;

/// <summary>
/// MsiQueryProductState results as TerrariaXnaAvailability names them: Advertised is the state
/// the reader treats as installed (INSTALLSTATE_DEFAULT, 5), for which it reads the version;
/// NotInstalled is INSTALLSTATE_UNKNOWN (-1), a product the installer does not know.
/// </summary>
internal static class MsiProductState
{
    internal const int NotInstalled = -1;
    internal const int Advertised = 5;
}
