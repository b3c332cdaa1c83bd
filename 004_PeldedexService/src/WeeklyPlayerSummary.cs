/*
 * Pairs a weekly unique-player count with a list of player names.
 */
using Peldedex.Core;
using Peldedex.Core.Configuration;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Service;

internal sealed record WeeklyPlayerSummary(
    int UniquePlayers,
    IReadOnlyList<string> PlayerNames);
