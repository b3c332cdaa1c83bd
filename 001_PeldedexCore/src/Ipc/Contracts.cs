using System.Text.Json;

using Peldedex.Core.Configuration;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
///     App 發送給 Rust Core 的請求。
///     Payload 保留成 JSON element，讓上層可依 Operation 反序列化成對應的 Payload。
/// </summary>
public sealed record PipeRequest
{
    /// <summary>IPC schema 版本。</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>用來配對 response 的 request identifier。</summary>
    public Guid RequestId { get; init; }

    /// <summary>要求 Core 執行的 operation。</summary>
    public PipeOperation Operation { get; init; }

    /// <summary>依 operation 決定內容的 JSON payload。</summary>
    public JsonElement? Payload { get; init; }

    /// <summary>
    /// Serializes the payload eagerly with the shared options, so a request holds a detached JSON
    /// element and the payload type is not needed until the receiver reads it by Operation.
    /// </summary>
    public static PipeRequest Create<T>(
        PipeOperation operation,
        T payload,
        Guid? requestId = null)
    {
        return new PipeRequest
        {
            RequestId = requestId ?? Guid.NewGuid(),
            Operation = operation,
            Payload = JsonSerializer.SerializeToElement(payload, PeldedexJson.Options)
        };
    }

    /// <summary>
    /// For operations without a payload: Payload stays null, so GetRequiredPayload on such a
    /// request always throws.
    /// </summary>
    public static PipeRequest Create(
        PipeOperation operation,
        Guid? requestId = null)
    {
        return new PipeRequest
        {
            RequestId = requestId ?? Guid.NewGuid(),
            Operation = operation
        };
    }

    /// <summary>
    /// Throws InvalidDataException both when the payload is absent and when it deserializes to
    /// null, so callers get a non-null T or an exception.
    /// </summary>
    public T GetRequiredPayload<T>()
    {
        if (Payload is null)
        {
            throw new InvalidDataException("The pipe request payload is missing.");
        }

        var payload = Payload.Value.Deserialize<T>(
            PeldedexJson.Options);
        // A JSON literal null deserializes to null for reference types, which counts as invalid
        // here rather than as a missing payload.
        if (payload is null)
        {
            throw new InvalidDataException("The pipe request payload is invalid.");
        }

        return payload;
    }
}

/// <summary>
///     Rust Core 回傳給 App 的回應。
///     Success 時把內容放在 Result；Failure 時把 operation 錯誤放在 Error。
/// </summary>
public sealed record PipeResponse
{
    /// <summary>IPC schema 版本。</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>和原始 request 相同的 identifier。</summary>
    public Guid RequestId { get; init; }

    /// <summary>operation 是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>成功時可為 null 的 JSON result payload。</summary>
    public JsonElement? Result { get; init; }

    /// <summary>失敗時的結構化錯誤。</summary>
    public PipeError? Error { get; init; }

    /// <summary>
    /// Passing a null result still yields a Result element holding JSON null, unlike the overload
    /// without a result, which leaves Result null.
    /// </summary>
    public static PipeResponse Succeeded<T>(Guid requestId, T result)
    {
        return new PipeResponse
        {
            RequestId = requestId,
            Success = true,
            Result = JsonSerializer.SerializeToElement(
                result,
                PeldedexJson.Options)
        };
    }

    public static PipeResponse Succeeded(Guid requestId)
    {
        return new PipeResponse
        {
            RequestId = requestId,
            Success = true
        };
    }

    /// <summary>
    /// Result stays null on failure, so GetRequiredResult on a failed response throws rather than
    /// returning data.
    /// </summary>
    public static PipeResponse Failed(
        Guid requestId,
        PipeErrorCode code,
        string message)
    {
        return new PipeResponse
        {
            RequestId = requestId,
            Success = false,
            Error = new PipeError
            {
                Code = code,
                Message = message
            }
        };
    }

    /// <summary>
    /// Same rule as GetRequiredPayload: a missing Result and a JSON null both raise
    /// InvalidDataException.
    /// </summary>
    public T GetRequiredResult<T>()
    {
        if (Result is null)
        {
            throw new InvalidDataException("The pipe response result is missing.");
        }

        var result = Result.Value.Deserialize<T>(PeldedexJson.Options);
        if (result is null)
        {
            throw new InvalidDataException("The pipe response result is invalid.");
        }

        return result;
    }
}

/// <summary>
///     Operation payload：保存或刪除 Server 設定 profile。
/// </summary>
/// <param name="ProfileId">Server profile identifier。</param>
public sealed record ServerIdPayload(Guid ProfileId);

/// <summary>
///     Operation payload：依 profile 設定重新套用 Windows Firewall 規則。
/// </summary>
/// <param name="ProfileId">Server profile identifier。</param>
/// <param name="AllowPublicFirewallProfile">可覆寫 profile 的 Public Firewall 設定。</param>
public sealed record ApplyServerFirewallRulesPayload(
    Guid ProfileId,
    bool? AllowPublicFirewallProfile);

/// <summary>
///     Operation payload：將修改後的 Server 設定送到 Rust Core。
///     Rust Core 會驗證路徑、建立受管理檔案，並把路徑/Secret 欄位改寫成絕對路徑。
/// </summary>
/// <param name="Profile">要儲存的 Server profile。</param>
public sealed record SaveServerProfilePayload(ServerProfile Profile);

/// <summary>
///     Operation payload：儲存以 WINGS 加密設定檔路徑為鍵的 Server 私人設定值。
/// </summary>
/// <param name="ProfileId">Server profile identifier。</param>
/// <param name="Settings">要覆寫的私人設定值。傳入空字串即可移除該覆寫值。</param>
public sealed record SaveServerSettingsPayload(
    Guid ProfileId,
    IReadOnlyDictionary<string, string> Settings);

/// <summary>
///     Operation payload：依使用者拖曳後的完整可見順序保存 Server profiles。
/// </summary>
/// <param name="ProfileIds">完整可見 Server ID，由上到下排列。</param>
public sealed record ReorderServersPayload(
    IReadOnlyList<Guid> ProfileIds);

/// <summary>
///     Response result：拖曳排序保存後的實際可見 Server ID 順序。
/// </summary>
/// <param name="ProfileIds">實際可見 Server ID，由上到下排列。</param>
public sealed record ReorderServersResult(
    IReadOnlyList<Guid> ProfileIds);
