/*
 * Tests ServerRename.Apply, which builds a display name by joining a label to the package's game
 * name with " · ". On the first rename it also records the earlier name as the router name basis.
 * Renaming refuses a name another profile already holds, a label containing the separator and a
 * blank label.
 */
using Peldedex.Core.Configuration;
using Peldedex.Service.Supervisor;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class ServerRenameTests
{
    /// <summary>
    /// Profiles built here differ only in display name, so each rename outcome depends on the label
    /// and the other names in the list.
    /// </summary>
    private static ServerProfile Profile(string displayName) => new()
    {
        DisplayName = displayName,
        Package = new GamePackageMetadata { PackageId = "valheim", DisplayName = "Valheim", PackageVersion = "1", Distribution = new DistributionMetadata { InstallDirectoryRelativePath = "game" } },
        Launch = new ProcessLaunchConfiguration { ExecutableRelativePath = "server.exe", WorkingDirectoryRelativePath = "." },
    };

    [Fact]
    public void Rename_joins_the_label_to_the_game_name_and_keeps_the_first_router_basis()
    {
        var first = Profile("Valheim");
        // The label is trimmed before it is joined to the game name.
        var renamed = ServerRename.Apply(first, [first], " Survival ");
        Assert.Equal("Valheim · Survival", renamed.DisplayName);
        // RouterNameBasis keeps the display name from before the first rename.
        Assert.Equal("Valheim", renamed.RouterNameBasis);

        var again = ServerRename.Apply(renamed, [renamed], "Creative");
        Assert.Equal("Valheim · Creative", again.DisplayName);
        // A later rename leaves the basis as the first rename set it.
        Assert.Equal("Valheim", again.RouterNameBasis);
        // Renaming to the current label returns the same instance rather than a new copy.
        Assert.Same(again, ServerRename.Apply(again, [again], "Creative"));
    }

    [Fact]
    public void Rename_refuses_a_name_another_server_holds_and_a_label_with_the_separator()
    {
        var one = Profile("Valheim");
        var two = Profile("Valheim · Two");
        // The label "Two" would produce the second profile's existing display name, so the rename
        // is refused with that name in the message.
        var taken = Assert.Throws<InvalidOperationException>(() => ServerRename.Apply(one, [one, two], "Two"));
        Assert.Equal("Another server is already named Valheim · Two.", taken.Message);
        Assert.Throws<InvalidOperationException>(() => ServerRename.Apply(one, [one, two], "A · B"));
        // A label that is only spaces is refused as well.
        Assert.Throws<InvalidOperationException>(() => ServerRename.Apply(one, [one, two], "  "));
    }
}
