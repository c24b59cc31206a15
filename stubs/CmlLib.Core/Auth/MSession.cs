// Stands in for the CmlLib.Core library, which no package registry here serves.
namespace CmlLib.Core.Auth;

// A class rather than a record so the token never shows up in a generated ToString.
public sealed class MSession(string? username, string? accessToken, string? uuid)
{
    public string? Username { get; } = username;
    public string? AccessToken { get; } = accessToken;
    public string? UUID { get; } = uuid;
    public string? UserType { get; init; }
}
