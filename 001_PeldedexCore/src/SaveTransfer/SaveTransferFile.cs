/*
 * Describes one save-transfer file by its path, size and SHA-256 value.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;

namespace Peldedex.Core.SaveTransfer;

public sealed record SaveTransferFile(string Path, long Size, string Sha256);
