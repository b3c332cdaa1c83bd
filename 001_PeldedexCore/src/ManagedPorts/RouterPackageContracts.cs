/*
 * Declares immutable records for a router package: a choice made of markers and values, a
 * name/value header pair, a request description with method, path, headers, form, query and body
 * fields, and a detect rule that wraps a required request with marker and JSON checks. The records
 * carry data only and hold no shared state. System.Text.Json attributes leave selected properties
 * out of serialized output while they hold null or false.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Required members mean every object initializer must set both Markers and Values, or the code
/// does not compile.
/// </summary>
public sealed record RouterPackageChoice
{
    public required IReadOnlyList<string> Markers { get; init; }
    public required IReadOnlyDictionary<string, string> Values { get; init; }
}

public sealed record RouterPackageHeader(string Name, string Value);

public sealed record RouterPackageRequest
{
    public required string Method { get; init; }
    public required string Path { get; init; }
    /// <summary>
    /// Headers, Form and Query default to empty dictionaries, so a request built without them
    /// exposes empty collections rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> Form { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();
    public string? Json { get; init; }
    public string? Xml { get; init; }
    public string? ResultPath { get; init; }
    /// <summary>
    /// During System.Text.Json serialization ResultOk is dropped from the output while it is null;
    /// FormPage and ErrorPattern follow the same rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResultOk { get; init; }
    public string? Referer { get; init; }
    public int WaitAfterMilliseconds { get; init; }
    public int TimeoutMilliseconds { get; init; }
    public string? EmptyAnswer { get; init; }

    /// <summary>
    /// WhenWritingDefault omits this flag while it is false, so only flags set to true appear in
    /// serialized output, as with ActionFromFormPage, RedirectIsSuccess and RefusedPageCounts.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OmitEmptyValues { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FormPage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ActionFromFormPage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RedirectIsSuccess { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ErrorPattern { get; init; }
}

public sealed record RouterPackageDetect
{
    public required RouterPackageRequest Request { get; init; }
    /// <summary>
    /// The marker lists and JsonEquals default to empty, so a detect rule only has to supply its
    /// Request.
    /// </summary>
    public IReadOnlyList<string> AllMarkers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NoneOfMarkers { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> JsonEquals { get; init; } = new Dictionary<string, string>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RefusedPageCounts { get; init; }
}
