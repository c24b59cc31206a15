using System.Numerics;

namespace Melrotec.Core.Skin;

/// <summary>
/// The render target and camera for the projection step: an output size
/// in pixels, a scale and a camera distance.
/// </summary>
public readonly record struct SkinViewport(int Width, int Height, float Scale)
{
    /// <summary>
    /// Camera distance along +Z, 100 by default.
    /// </summary>
    public float CameraDistance { get; init; } = 100.0f;
}
