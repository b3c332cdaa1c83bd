// Stand-in for the Feedback website, which cannot be had here: an HTTP server on 127.0.0.1 that
// starts a pairing for the posted key, approves it on the first poll, hands out purpose-bound
// challenges, and confirms a claim, heartbeat or status only when its signature verifies with that
// key. Every other path answers 404.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Feedback;

namespace Peldedex.Stubs.FeedbackServer;

public sealed class FeedbackServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string PublicKey, string Secret, string PairingId)> _installations = [];
    private readonly Dictionary<string, (string InstallationId, string Purpose, string Nonce, long ExpiresAt)> _challenges = [];
    /// <summary>The usage consent of each heartbeat taken, in order.</summary>
    public readonly List<bool> Heartbeats = [];
    private const long AccountId = 42;

    public FeedbackServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUri { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            var (status, reply) = Answer(context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body.RootElement);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, object) Answer(string path, string? authorization, JsonElement body)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)[3..];
        if (parts is ["pairings"])
        {
            var installationId = body.GetProperty("installationId").GetString()!;
            var publicKey = body.GetProperty("publicKey").GetString()!;
            var secret = NewSecret();
            var pairingId = Guid.NewGuid().ToString("D");
            _installations[installationId] = (publicKey, secret, pairingId);
            return (200, new
            {
                protocolVersion = 1, pairingId, userCode = "ABCDE-23456", deviceSecret = secret,
                verificationUri = "https://portal.example/feedback/link", keyFingerprint = Fingerprint(publicKey)[..12],
                expiresAt = now + 600, pollIntervalSeconds = 5
            });
        }
        var known = _installations.FirstOrDefault(item => authorization == "Bearer " + item.Value.Secret);
        if (known.Key is null) return (401, new { error = "unauthorized" });
        if (parts is ["pairings", var pollId, "poll"] && pollId == known.Value.PairingId)
        {
            return (200, new
            {
                state = "approved", accountId = AccountId, installationId = known.Key,
                keyFingerprint = Fingerprint(known.Value.PublicKey)[..12], challenge = NewChallenge(known.Key, now, "claim")
            });
        }
        if (parts is ["installations", var asked, "challenge"] && asked == known.Key)
        {
            var purpose = body.GetProperty("purpose").GetString();
            return (200, new { protocolVersion = 1, accountId = AccountId, installationId = asked, purpose, challenge = NewChallenge(asked, now, purpose!), serverTime = now });
        }
        if (parts is ["installations", var id, var signedPurpose and ("claim" or "heartbeat" or "status")] && id == known.Key)
        {
            var challengeId = body.GetProperty("challengeId").GetString()!;
            var usageOptIn = body.GetProperty("usageOptIn").GetBoolean();
            if (!_challenges.Remove(challengeId, out var challenge) || challenge.InstallationId != id || challenge.Purpose != signedPurpose || challenge.ExpiresAt < now)
                return (409, new { error = "challenge" });
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(known.Value.PublicKey), out _);
            var signed = FeedbackProtocol.SigningBytes(signedPurpose, AccountId, id, challengeId, challenge.Nonce, challenge.ExpiresAt,
                body.GetProperty("clientVersion").GetString()!, usageOptIn);
            if (!key.VerifyData(signed, Convert.FromBase64String(body.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return (403, new { error = "signature" });
            if (signedPurpose == "heartbeat") Heartbeats.Add(usageOptIn);
            return (200, new
            {
                state = "linked", installationId = id, accountId = AccountId, displayName = "Tester", usageOptIn,
                lastHeartbeatAt = signedPurpose == "heartbeat" ? now : (long?)null, observedUsageSeconds = 0, heartbeatIntervalSeconds = 900, serverTime = now
            });
        }
        return (404, new { error = "not found" });
    }

    private object NewChallenge(string installationId, long now, string purpose)
    {
        var id = Guid.NewGuid().ToString("D");
        var nonce = NewSecret();
        _challenges[id] = (installationId, purpose, nonce, now + 120);
        return new { id, nonce, expiresAt = now + 120 };
    }

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Fingerprint(string publicKey) => Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKey))).ToLowerInvariant();

    public void Dispose() => _listener.Close();
}
