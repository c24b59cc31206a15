using System.Numerics;

namespace Melrotec.Core.Skin;

/// <summary>
/// One cuboid of the player model: a kind, a layer, its cuboid origin and
/// size and its UV origin (u, v) on the skin.
/// </summary>
public sealed record SkinPart(
        SkinPartKind Kind,
        int Layer,
        Vector3 Origin,
        Vector3 Size,
        int U,
        int V,
        bool Mirror = false,
        float Inflate = 0f,
        Matrix4x4? Pose = null);
