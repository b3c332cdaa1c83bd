/*
 * Checks that TerrariaXnaAvailability.Evaluate reports ManagedAvailable for a snapshot holding the
 * expected product, installed at its expected version, together with a present x86 observation for
 * each required assembly name.
 */
using Peldedex.Service;
using Peldedex.Service.Games;

namespace Peldedex.Tests.Service.Supervisor;

public sealed class TerrariaXnaAvailabilityTests
{
    [Fact]
    public void The_reviewed_32_bit_assemblies_from_GAC_32_make_xna_available()
    {
        var product = new TerrariaXnaProductObservation(TerrariaXnaAvailability.ProductCode, MsiProductState.Installed, TerrariaXnaAvailability.ProductVersion);
        // Builds one Present x86 observation per required name, and every field except the name is
        // the same across them.
        var assemblies = TerrariaXnaAvailability.RequiredNames.Select(name => new TerrariaXnaAssemblyObservation(name, TerrariaXnaReadState.Present,
            "4.0.0.0", "842cf8be1de50553", "v4.0.30319", TerrariaXnaArchitecture.X86, true, new string('a', 64), new Version(4, 0, 30901, 0)));

        var result = TerrariaXnaAvailability.Evaluate(new TerrariaXnaSnapshot(true, product, [product], [.. assemblies]));

        Assert.Equal(TerrariaXnaAvailabilityState.ManagedAvailable, result.State);
    }
}
