/*
 * Checks the policy that lets the original console owner process retire. RequirePositiveZero takes
 * two exit snapshots, the expected owner identity and two exit codes, and throws
 * InvalidDataException unless every part agrees.
 */
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.ConsoleOwnerGame;

namespace Peldedex.Tests.Service.ConsoleOwner;

public sealed class ConsoleOwnerOriginalOwnerRetirementTests
{
    /// <summary>
    /// Process id, start time, a third value and the service executable path.
    /// </summary>
    private static readonly ConsoleOwnerProcessIdentity Owner =
        new(4242, 133_000_000_000_000_000, 1, @"C:\Peldedex\App\Service\Peldedex.Service.exe");

    /// <summary>
    /// Signaled, the same process id and start time as the owner, and an exit time.
    /// </summary>
    private static readonly KernelProcessExitIdentitySnapshot Exited =
        new(true, 4242, 133_000_000_000_000_000, 133_000_000_100_000_000);

    [Fact]
    public void The_original_owner_retires_only_on_an_equal_exited_tuple_with_two_zero_codes()
    {
        // A copy made with a with-expression passes, so the snapshots are compared by value rather
        // than by reference.
        ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(Exited, Exited with { }, Owner, 0, 0);

        // Each call breaks one condition: a nonzero second code, snapshots one exit-time tick
        // apart, a snapshot not signaled, or an owner with another process id.
        Assert.Throws<InvalidDataException>(() =>
            ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(Exited, Exited, Owner, 0, 1));
        Assert.Throws<InvalidDataException>(() =>
            ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(Exited, Exited with { ExitedAtFileTimeUtc = Exited.ExitedAtFileTimeUtc + 1 }, Owner, 0, 0));
        Assert.Throws<InvalidDataException>(() =>
            ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(Exited with { Signaled = false }, Exited with { Signaled = false }, Owner, 0, 0));
        Assert.Throws<InvalidDataException>(() =>
            ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(Exited, Exited, Owner with { Pid = 4243 }, 0, 0));
    }
}
