/*
 * These are the data a call's media path passes around. The session options name the call, its key
 * and whether it is incoming. The crypto context holds a key and a nonce prefix for each
 * direction. One audio message has this JSON shape on the media socket, and its "type" field is
 * always "audio".
 */
using System.Text.Json.Serialization;

namespace Obrilia.Services;

public sealed class CallMediaSessionOptions(string callId, string callKey, bool isIncomingCall)
{
    public string CallId { get; } = callId;
    public string CallKey { get; } = callKey;
    public bool IsIncomingCall { get; } = isIncomingCall;
}

public sealed record CallCryptoContext(CallCryptoDirectionMaterial Send, CallCryptoDirectionMaterial Receive);

public sealed record CallCryptoDirectionMaterial(byte[] Key, byte[] NoncePrefix);

public sealed class MediaSocketAudioMessage
{
    [JsonPropertyName("type")]
    public string Type => "audio";

    [JsonPropertyName("seq")]
    public uint Seq { get; set; }

    [JsonPropertyName("ts")]
    public uint Ts { get; set; }

    [JsonPropertyName("duration_ms")]
    public int DurationMs { get; set; }

    [JsonPropertyName("codec")]
    public string Codec { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public string Data { get; set; } = string.Empty;
}
