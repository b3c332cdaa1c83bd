/*
 * Declares contracts for setting a wake timer, requesting host sleep, and running a
 * power-configuration command with a list of arguments.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface IScheduledWakeTimer
{
    /// <summary>
    /// The parameter is nullable, so null is a valid argument.
    /// </summary>
    void Configure(DateTimeOffset? wakeAtUtc);
}

internal interface IHostPowerController
{
    Task RequestSleepAsync(CancellationToken cancellationToken);
}

internal interface IPowerCfgRunner
{
    Task<PowerCfgResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default);
}
