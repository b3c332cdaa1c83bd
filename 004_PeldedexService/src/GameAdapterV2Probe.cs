/*
 * Immutable data that carries the results of a game adapter V2 probe pass. Each probe's outcome is
 * a GameAdapterV2ProbeObservation, and the evaluation gathers readiness, the current player
 * roster, join metadata, world name, join and leave lists and package activity, with observations
 * keyed by string.
 */
using System.Collections.Immutable;
using Peldedex.Service.GameAdapters;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Holds one probe's result kind, its state and its captured values. ReportedPlayerCount is
/// nullable, so a probe that reports no count can be told apart from one that reports zero.
/// </summary>
internal sealed record GameAdapterV2ProbeObservation(string ProbeId,
    GameAdapterProbeResultKind Result,GameAdapterV2ProbeObservationState State,
    ImmutableArray<string> CapturedValues,int? ReportedPlayerCount,
    ImmutableArray<string> PlayerNames);

internal sealed class GameAdapterV2ProbeEvaluation
{
    /// <summary>
    /// Only currentPlayerRosterIsReliable is optional. It defaults to null, which leaves roster
    /// reliability unknown instead of forcing it to true or false.
    /// </summary>
    internal GameAdapterV2ProbeEvaluation(GameAdapterV2ProbeReadinessState readiness,
        string readinessMessage,bool readinessEvidenceAvailable,
        int? currentPlayers,ImmutableArray<string> currentPlayerNames,
        string joinMetadata,string worldName,bool playerEventsAvailable,
        ImmutableArray<string> playerJoins,ImmutableArray<string> playerLeaves,
        PlayerActivitySnapshot packagePlayerActivity,
        ImmutableDictionary<string,GameAdapterV2ProbeObservation> observations,
        bool? currentPlayerRosterIsReliable=null)
    {
        Readiness=readiness;ReadinessMessage=readinessMessage;
        ReadinessEvidenceAvailable=readinessEvidenceAvailable;
        CurrentPlayers=currentPlayers;CurrentPlayerNames=currentPlayerNames;
        CurrentPlayerRosterIsReliable=currentPlayerRosterIsReliable;
        JoinMetadata=joinMetadata;WorldName=worldName;
        PlayerEventsAvailable=playerEventsAvailable;PlayerJoins=playerJoins;
        PlayerLeaves=playerLeaves;PackagePlayerActivity=packagePlayerActivity;
        Observations=observations;
    }

    internal GameAdapterV2ProbeReadinessState Readiness{get;}
    internal string ReadinessMessage{get;}
    internal bool ReadinessEvidenceAvailable{get;}
    internal int? CurrentPlayers{get;}
    internal ImmutableArray<string> CurrentPlayerNames{get;}
    /// <summary>
    /// Has three states: true, false, or null when the caller did not pass a value to the
    /// constructor.
    /// </summary>
    internal bool? CurrentPlayerRosterIsReliable{get;}
    internal string JoinMetadata{get;}
    internal string WorldName{get;}
    internal bool PlayerEventsAvailable{get;}
    internal ImmutableArray<string> PlayerJoins{get;}
    internal ImmutableArray<string> PlayerLeaves{get;}
    internal PlayerActivitySnapshot PackagePlayerActivity{get;}
    internal ImmutableDictionary<string,GameAdapterV2ProbeObservation> Observations{get;}
    /// <summary>
    /// Cumulative match counts keyed by stall rule id; null when no stall rule was counted.
    /// </summary>
    internal IReadOnlyDictionary<string,long>? StallCounts{get;init;}
}
