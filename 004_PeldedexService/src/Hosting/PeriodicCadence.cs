/*
 * Two cadence modes, after each run or from run start; AfterEachRun is the default.
 */
namespace Peldedex.Service.Hosting;

internal enum PeriodicCadence
{
    AfterEachRun,
    FromRunStart
}
