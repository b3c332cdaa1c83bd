/*
 * Records identifying a game child: its process, its primary thread, and a file given by volume
 * serial, file id, length and SHA-256 hash.
 */
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed record ConsoleOwnerGameFileIdentity(ulong VolumeSerial, string FileId, long Length, string Sha256);

internal sealed record ConsoleOwnerGameChild(ConsoleOwnerProcessIdentity Process, uint PrimaryThreadId, ConsoleOwnerGameFileIdentity File);
