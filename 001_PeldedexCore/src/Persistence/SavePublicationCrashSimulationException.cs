/*
 * Exception with a fixed message for simulating process termination during save publication.
 */
namespace Peldedex.Core.Persistence;

internal sealed class SavePublicationCrashSimulationException : Exception
{
    public SavePublicationCrashSimulationException()
        : base("Simulated process termination during save publication.")
    {
    }
}
