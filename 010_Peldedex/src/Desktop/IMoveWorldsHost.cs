using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldedex.Desktop;

/// <summary>
/// How the Move Worlds window talks to whatever is hosting it. The UI lists servers and wants
/// worlds imported into one; the host supplies the servers and does the import.
/// </summary>
public interface IMoveWorldsHost
{
    /// <summary>Every server a package can be imported into.</summary>
    IReadOnlyList<MoveWorldsServer> ServersFor(string packageId);

    /// <summary>Import <paramref name="importZip"/> into the named game on one server.</summary>
    Task ImportIntoServerAsync(MoveWorldsServer server, string gameName, string importZip);

    /// <summary>Report a status line, with an optional success flag.</summary>
    void Notify(string message, bool? succeeded);
}
