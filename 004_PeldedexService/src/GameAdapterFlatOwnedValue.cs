/*
 * Immutable value pairing a key with a literal string and its document value kind.
 */
using Peldedex.Core.Persistence;
using Peldedex.Core.Security;
using System.IO.Compression;
using System.Text.Json;

namespace Peldedex.Service;

readonly record struct GameAdapterFlatOwnedValue(string Key, string Literal, Peldedex.Core.Packages.GameAdapterDocumentValueKind Kind);
