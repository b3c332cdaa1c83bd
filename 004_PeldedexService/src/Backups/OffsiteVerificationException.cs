/*
 * IOException subtype raised when an offsite copy fails read-back verification.
 */
using System.IO;

namespace Peldedex.Service.Backups;

internal sealed class OffsiteVerificationException(string message) : IOException(message);
