namespace Peldedex.Service.ConsoleOwner;

/// <summary>What one finished Native archive download wrote: its lower-case SHA-256 and exact length.</summary>
internal sealed record ConsoleOwnerNativeDownloadFacts(string Sha256, long Length);
