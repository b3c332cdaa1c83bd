using System.Runtime.InteropServices;

namespace Peldedex.Desktop;

internal static partial class TaskbarButtonKeeper
{
    /// <summary>The shell's TaskbarList coclass, created for its ITaskbarList interface.</summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    private class TaskbarList
    {
    }
}
