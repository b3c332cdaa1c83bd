namespace Peldedex.Service;

/// <summary>
/// MsiQueryProductState results as TerrariaXnaAvailability names them: Installed is
/// INSTALLSTATE_DEFAULT (5), the state for which the reader reads the version; NotInstalled is
/// INSTALLSTATE_UNKNOWN (-1), a product the installer does not know.
/// </summary>
internal static class MsiProductState
{
    internal const int NotInstalled = -1;
    internal const int Installed = 5;
}
