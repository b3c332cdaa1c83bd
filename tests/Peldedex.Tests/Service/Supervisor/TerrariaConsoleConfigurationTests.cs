/*
 * Checks how a console configuration is prepared from a base document. Prepare first checks that
 * the base already holds each owned value. It then returns two byte variants: one for an existing
 * world and one that also enables autocreate. Other inputs must throw InvalidDataException: a base
 * that already contains autocreate, an owned value the base contradicts, or an owned autocreate. A
 * flat key-value document must also reject a required key it lacks without changing anything.
 */
using System.Text;
using Peldedex.Core.Packages;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;

namespace Peldedex.Tests.Service.Supervisor;

public sealed class TerrariaConsoleConfigurationTests
{
    private static readonly byte[] Base = Encoding.UTF8.GetBytes("world=Worlds/first.wld\nport=7777\n");

    [Fact]
    public void The_world_path_variant_is_the_base_and_only_the_creation_variant_adds_autocreate()
    {
        // The existing-world bytes equal the base exactly, and the fresh variant only appends
        // autocreate=1 on a new line.
        var (existing, fresh) = TerrariaConsoleConfigurationPolicy.Prepare(
            Base, [new GameAdapterFlatOwnedValue("port", "7777", GameAdapterDocumentValueKind.Integer)]);

        Assert.Equal("world=Worlds/first.wld\nport=7777\n", Encoding.UTF8.GetString(existing));
        Assert.Equal("world=Worlds/first.wld\nport=7777\nautocreate=1\n", Encoding.UTF8.GetString(fresh));
    }

    [Fact]
    public void A_base_that_already_creates_or_differs_from_its_signed_values_is_refused()
    {
        var owned = new[] { new GameAdapterFlatOwnedValue("port", "7777", GameAdapterDocumentValueKind.Integer) };
        // Refused because the base already contains autocreate.
        Assert.Throws<InvalidDataException>(() => TerrariaConsoleConfigurationPolicy.Prepare(
            Encoding.UTF8.GetBytes("port=7777\nautocreate=1\n"), owned));
        // Refused because the owned value says port 7778 while the base holds 7777.
        Assert.Throws<InvalidDataException>(() => TerrariaConsoleConfigurationPolicy.Prepare(
            Base, [new GameAdapterFlatOwnedValue("port", "7778", GameAdapterDocumentValueKind.Integer)]));
        // An owned autocreate value is refused as well, even though the base does not contain that
        // key.
        Assert.Throws<InvalidDataException>(() => TerrariaConsoleConfigurationPolicy.Prepare(
            Base, [new GameAdapterFlatOwnedValue("autocreate", "1", GameAdapterDocumentValueKind.Integer)]));
    }

    [Fact]
    public void A_required_native_key_that_is_missing_leaves_the_document_unchanged()
    {
        var document = GameAdapterFlatKeyValueDocument.Parse(Base, "base-console");

        // With requireExisting true, a key missing from the document throws instead of being
        // appended.
        Assert.Throws<InvalidDataException>(() =>
            document.SetTypedLiteral("maxplayers", "8", GameAdapterDocumentValueKind.Integer, requireExisting: true));
        document.SetTypedLiteral("port", "7778", GameAdapterDocumentValueKind.Integer, requireExisting: true);

        // Only the port changed: the failed maxplayers call left no trace, and line order and
        // endings are kept.
        Assert.Equal("world=Worlds/first.wld\nport=7778\n", Encoding.UTF8.GetString(document.Encode()));
    }
}
