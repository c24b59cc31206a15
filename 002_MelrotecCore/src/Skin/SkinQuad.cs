using System.Numerics;

namespace Melrotec.Core.Skin;

/// <summary>
/// One quad as projected viewport points, matching UVs and a depth value,
/// grouped by which face of which layer it belongs to.
/// </summary>
public sealed record SkinQuad(
        SkinPartKind Part,
        int Layer,
        SkinFaceSide Side,
        Vector2[] Positions,
        Vector2[] TexCoords,
        float Depth);
