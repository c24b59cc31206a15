namespace Melrotec.Core.Skin;

/// <summary>A player's skin and cape as fetched, with the outcome of the fetch.</summary>
public sealed record SkinProfile(
    byte[]? SkinBytes,
    byte[]? CapeBytes,
    bool Slim,
    SkinResult Result,
    bool Legacy = false)
{
    /// <summary>
    /// Both fallbacks have no images and classic arms; only Result tells them apart.
    /// </summary>
    public static SkinProfile Default { get; } = new(null, null, false, SkinResult.Default);
    public static SkinProfile Down { get; } = new(null, null, false, SkinResult.Down);

    public string ReportResult => Result.ToString().ToUpperInvariant();
    /// <summary>
    /// Without a skin the model reports classic, whatever Slim holds.
    /// </summary>
    public string ReportModel => SkinBytes is null ? "classic" : Slim ? "slim" : "classic";
    public string ReportCape => CapeBytes is null ? "0" : "1";
}
