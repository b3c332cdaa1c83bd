namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Rules of the console-owner preparation history; every refusal reads the same.
/// </summary>
internal static class ConsoleOwnerPreparationHistoryPolicy
{
    internal static InvalidDataException Invalid() => new("Console-owner preparation history is invalid.");
}
