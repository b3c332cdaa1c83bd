/*
 * Checks two supervisor helpers. One is log tail parsing, which drops a cut-off first line and
 * redacts password material. The other is the per-server throttle on automatic recovery after an
 * unexpected exit.
 */
using System.Text;
using Peldedex.Service.Supervisor;

namespace Peldedex.Tests.Service.Supervisor;

public sealed class ServerLogAndCrashRecoveryTests
{
    [Fact]
    public void A_log_tail_drops_its_partial_first_line_and_redacts_password_material()
    {
        var bytes = Encoding.UTF8.GetBytes("tail of a line\r\nServer started\r\nadmin login hunter2\nPassword set\nlast");

        // With startsMidFile true, the text before the first line break is dropped. The line
        // containing the given secret and the line mentioning a password both become RedactedLine,
        // and both CRLF and LF endings split lines.
        var result = GameServerLogTail.Parse(bytes, startsMidFile: true, ["hunter2"]);

        Assert.Equal(
            ["Server started", GameServerLogTail.RedactedLine, GameServerLogTail.RedactedLine, "last"],
            result.Lines);
    }

    [Fact]
    public void Only_one_automatic_recovery_is_claimed_per_window_until_reset()
    {
        var throttle = new UnexpectedExitRecoveryThrottle(TimeSpan.FromMinutes(10));
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        // Claims are tracked per Guid. A second claim for first is refused within the ten-minute
        // window, second has a claim of its own, and Reset makes first claimable again.
        Assert.True(throttle.TryClaim(first));
        Assert.False(throttle.TryClaim(first));
        Assert.True(throttle.TryClaim(second));
        throttle.Reset(first);
        Assert.True(throttle.TryClaim(first));
    }
}
