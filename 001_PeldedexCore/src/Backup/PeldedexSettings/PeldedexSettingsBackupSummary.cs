using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>The printable shape of one Peldedex data backup, without the data itself.</summary>
public sealed record PeldedexSettingsBackupSummary(
    string BackupId,
    DateTimeOffset CreatedUtc,
    string PeldedexVersion,
    IReadOnlyList<string> Groups);
