using System.Numerics;

namespace Melrotec.Core.Skin;

/// <summary>
/// One quad of the skin: the four model-space corners and the four UV
/// corners.
/// </summary>
public sealed record SkinFace(
        SkinPartKind Part,
        int Layer,
        SkinFaceSide Side,
        Vector3[] Corners,
        Vector2[] Uv);
