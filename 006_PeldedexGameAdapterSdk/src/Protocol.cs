/*
 * Immutable records for SDK setup fixture cases, each with optional expected outcomes, for their
 * per-case results, and for the overall fixture report that bundles the input and fixture digests,
 * verification flags and the case results.
 */
using System.Text.Json;
using Peldedex.Core.Packages;

namespace Peldedex.GameAdapterSdk;

/// <summary>
/// A null expectation field, including ExpectAccepted, leaves that aspect of the outcome unstated.
/// </summary>
internal sealed record SdkSetupFixtureCase(
    string Id,
    GameAdapterProfileSetupV2 Setup,
    bool? ExpectAccepted,
    IReadOnlyList<string>? ExpectedActivePortIds = null,
    IReadOnlyList<string>? ExpectedActiveFirewallRuleIds = null,
    int? ExpectedArgumentCount = null);

internal sealed record SdkFixtureCaseResult(string Id, string Status, string Reason);

internal sealed record SdkFixtureReport(
    string State,
    string Mode,
    string InputSha256,
    string FixturesSha256,
    string HostVersion,
    bool SignatureVerified,
    bool CompilerChecked,
    bool ReleaseCertified,
    bool AcceptanceVerifiedByTool,
    IReadOnlyList<SdkFixtureCaseResult> Cases);
