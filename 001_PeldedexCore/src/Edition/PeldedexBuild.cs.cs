namespace Peldedex.Core.Edition;

/// <summary>
/// Which Peldedex this process is. Two builds ship on one engine: the full
/// build is the paid one, and the demo build is the same code with
/// <see cref="IsDemo"/> set to <c>true</c>.
/// </summary>
public static class PeldedexBuild
{
    /// <summary>
    /// True in the <see cref="PeldedexBuildKind.Demo"/> build. Read it, do
    /// not flip it: the build's identity is fixed at publish time.
    /// </summary>
    public static bool IsDemo => false;

    /// <summary>
    /// Which build this process is, as the flag above determines it.
    /// </summary>
    public static PeldedexBuildKind Kind =>
        IsDemo ? PeldedexBuildKind.Demo : PeldedexBuildKind.Full;

    /// <summary>
    /// True while a licence is required.
    /// </summary>
    public static bool LicenceRequired => true;
}
