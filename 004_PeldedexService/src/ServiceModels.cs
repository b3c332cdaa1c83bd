using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Discord;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service;

    /// <summary>A permanent game-removal journal.</summary>
    internal sealed record PermanentGameRemovalJournal
    {
        /// <summary>
        /// The constructor stamps this version, so a journal built here always records the current
        /// schema.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Defaults keep every reference property non-null even when a field is absent from the
        /// stored JSON.
        /// </summary>
        public PermanentGameRemovalJournal()
        {
            SchemaVersion = CurrentSchemaVersion;
            StagingRelativePath = string.Empty;
            Paths = [];
            OriginalCatalog = new ServerCatalog();
            // An empty receipt is the default when no launch credential was recorded.
            RemoteStartPassword = RemoteStartPasswordReceipt.Empty;
        }

        public int SchemaVersion { get; init; }
        public Guid TransactionId { get; init; }
        public Guid ProfileId { get; init; }
        public PermanentGameRemovalPhase Phase { get; init; }
        /// <summary>Relative path of the staging folder for this transaction.</summary>
        public string StagingRelativePath { get; init; }
        /// <summary>Paths staged as part of the removal.</summary>
        public IReadOnlyList<PermanentGameRemovalPath> Paths { get; init; }
        /// <summary>Catalog image before the removal.</summary>
        public ServerCatalog OriginalCatalog { get; init; }
        /// <summary>
        /// The launch credential receipt captured together with the catalog image.
        /// </summary>
        public RemoteStartPasswordReceipt RemoteStartPassword { get; init; }
    }

    /// <summary>A child of a managed server root staged as part of a permanent-removal transaction.</summary>
    internal sealed record PermanentGameRemovalPath(
        string SourceRelativePath,
        string StagedRelativePath,
        bool IsDirectory);
