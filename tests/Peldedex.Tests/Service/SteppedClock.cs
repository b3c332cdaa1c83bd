namespace Peldedex.Tests.Service;

/// <summary>A clock that stands still until the test moves it.</summary>
internal sealed class SteppedClock(DateTimeOffset now) : TimeProvider
{
    internal DateTimeOffset Now = now;

    public override DateTimeOffset GetUtcNow() => Now;
}
