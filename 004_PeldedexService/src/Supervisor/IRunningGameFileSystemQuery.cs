namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage(Justification = "Radical seam for a service-owned transient file; symlink/file/as-is journal is unconditionally pure-tested")]
internal interface IRunningGameFileSystemQuery
{
    /// <summary>
    /// Null means the attributes could not be read, for example on a missing path.
    /// </summary>
    System.IO.FileAttributes? TryGetAttributes(string fullPath);
}
