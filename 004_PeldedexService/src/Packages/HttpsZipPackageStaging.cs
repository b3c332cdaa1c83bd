/*
 * Phase enums for publishing and for staging an HTTPS-downloaded zip package.
 */
namespace Peldedex.Service.Packages;

internal enum HttpsZipPublicationPhase { Prepared, Published, Committed, RolledBack }
internal enum HttpsZipStagingPhase { Downloading, VerifyingArchive, Extracting, Ready }
