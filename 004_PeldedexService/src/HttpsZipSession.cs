/*
 * Declares the publication and staging phase enums for an HTTPS zip session, each with explicit
 * values starting at zero.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Security;

namespace Peldedex.Service;

internal enum HttpsZipPublicationPhase
{
    Prepared = 0,
    Published = 1,
    Committed = 2,
    RolledBack = 3,
}

internal enum HttpsZipStagingPhase
{
    Downloading = 0,
    VerifyingArchive = 1,
    Extracting = 2,
    Ready = 3,
}
