/*
 * Holds one saved login as a record whose properties are written and read under fixed JSON names,
 * and round-trips it through UTF-8 JSON bytes. The reader maps malformed JSON to null rather than
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrotec.Core.Auth;

/// <summary>
/// One persisted launcher login, stored as camel-case JSON.
/// </summary>
public sealed record Session(
    [property: JsonPropertyName("accessToken")] string? AccessToken,
    [property: JsonPropertyName("clientToken")] string? ClientToken,
    [property: JsonPropertyName("profileId")] string? ProfileId,
    [property: JsonPropertyName("profileName")] string? ProfileName,
    [property: JsonPropertyName("login")] string? Login,
    [property: JsonPropertyName("savedAt")] DateTimeOffset SavedAt)
{
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>Returns null for empty bytes or a blob missing AccessToken/ProfileName.</summary>
    public static Session? FromJsonBytes(byte[] json)
    {
        try
        {
            Session? s = JsonSerializer.Deserialize<Session>(json);
            return s is null || string.IsNullOrEmpty(s.AccessToken) || string.IsNullOrEmpty(s.ProfileName) ? null : s;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the profile name appears, so the tokens and login stay out of any text built from
    /// ToString.
    /// </summary>
    public override string ToString() => "Session { ProfileName = " + ProfileName + " }";
}
