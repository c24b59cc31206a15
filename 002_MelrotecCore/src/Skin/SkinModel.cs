using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Melrotec.Core.Skin;

/// <summary>
/// Mesh of a 64-pixel-wide skin (modern or legacy) and its projection to the
/// screen. Parts are boxes in model space; <see cref="Faces(SkinPart)"/> turns
/// a part into its six faces with their rectangles on the sheet.
/// </summary>
public static class SkinModel
{
    /// <summary>
    /// Overlay boxes grow by this much on every side, so each overlay box is 1 unit larger per axis
    /// than its base and sits just outside it.
    /// </summary>
    public const float OverlayInflate = 0.5f;

    public static readonly Vector3 Pivot = new(0f, 16f, 0f);

    /// <summary>
    /// Backward tilt of the cape, in radians, about its top edge.
    /// </summary>
    public const float CapeTilt = 0.14f;

    /// <summary>
    /// Legacy sheets are 64×32, modern ones 64×64.
    /// </summary>
    public static bool IsSkinSize(int w, int h) => w == 64 && (h == 64 || h == 32);

    public static bool IsCapeSize(int w, int h) =>
        w == 64 && h == 32 || w == 22 && h == 17;

    /// <summary>Areas that must be fully opaque, in sheet pixels.</summary>
    public static IReadOnlyList<(int X, int Y, int W, int H)> OpaqueRegions(bool legacy) => legacy
        ? [(0, 0, 32, 16), (0, 16, 64, 16)]
        : [(0, 0, 32, 16), (0, 16, 64, 16), (16, 48, 32, 16)];

    /// <summary>
    /// Whether a legacy skin's hat area holds any pixel that is less than half opaque.
    /// </summary>
    public static bool LegacyHatVisible(Func<int, int, byte> alpha)
    {
        // The legacy hat rectangle is x 32..63, y 0..15, which is the head overlay area.
        for (var y = 0; y < 16; y++)
        for (var x = 32; x < 64; x++)
            if (alpha(x, y) < 128) return true;
        return false;
    }

    /// <summary>
    /// The model's parts in model space (+Z front, +Y up, origin at the feet),
    /// overlays where the sheet has them, and the cape if asked for.
    /// </summary>
    public static IReadOnlyList<SkinPart> Parts(bool slim, bool legacy,
        bool cape = false, bool legacyHat = true)
    {
        // Slim arms are 3 units wide and classic ones 4; the right arm's origin moves so it still
        // meets the body at x = -4.
        var arm = slim ? 3f : 4f;
        var parts = new List<SkinPart>
        {
            new(SkinPartKind.Head, 0, new(-4f, 24f, -4f), new(8f, 8f, 8f), 0, 0),
            new(SkinPartKind.Body, 0, new(-4f, 12f, -2f), new(8f, 12f, 4f), 16, 16),
            new(SkinPartKind.RightArm, 0, new(-4f - arm, 12f, -2f), new(arm, 12f, 4f), 40, 16),
            // The left limbs: a mirrored copy of the right limb on a legacy
            // skin, their own columns on a modern one.
            legacy
                ? new(SkinPartKind.LeftArm, 0, new(4f, 12f, -2f), new(arm, 12f, 4f), 40, 16, true)
                : new(SkinPartKind.LeftArm, 0, new(4f, 12f, -2f), new(arm, 12f, 4f), 32, 48),
            new(SkinPartKind.RightLeg, 0, new(-4f, 0f, -2f), new(4f, 12f, 4f), 0, 16),
            legacy
                ? new(SkinPartKind.LeftLeg, 0, new(0f, 0f, -2f), new(4f, 12f, 4f), 0, 16, true)
                : new(SkinPartKind.LeftLeg, 0, new(0f, 0f, -2f), new(4f, 12f, 4f), 16, 48),
        };
        // A legacy sheet carries only a head overlay; it is added unless the caller turns it off.
        if (!legacy || legacyHat)
            parts.Add(new(SkinPartKind.Head, 1, new(-4f, 24f, -4f), new(8f, 8f, 8f), 32, 0, false, OverlayInflate));
        if (!legacy)
        {
            parts.Add(new(SkinPartKind.Body, 1, new(-4f, 12f, -2f), new(8f, 12f, 4f), 16, 32, false, OverlayInflate));
            parts.Add(new(SkinPartKind.RightArm, 1, new(-4f - arm, 12f, -2f), new(arm, 12f, 4f), 40, 32, false, OverlayInflate));
            parts.Add(new(SkinPartKind.LeftArm, 1, new(4f, 12f, -2f), new(arm, 12f, 4f), 48, 48, false, OverlayInflate));
            parts.Add(new(SkinPartKind.RightLeg, 1, new(-4f, 0f, -2f), new(4f, 12f, 4f), 0, 32, false, OverlayInflate));
            parts.Add(new(SkinPartKind.LeftLeg, 1, new(0f, 0f, -2f), new(4f, 12f, 4f), 0, 48, false, OverlayInflate));
        }
        if (cape) parts.Add(Cape());
        return parts;
    }

    public static SkinPart Cape()
    {
        var origin = new Vector3(-5f, 8f, -3.5f);
        var size = new Vector3(10f, 16f, 1f);
        // Top edge of the cape at shoulder height, just behind the body's back face at z = -2.
        var pivot = new Vector3(0f, 24f, -2.5f);
        var c = origin + size / 2f;
        // The half turn about the cape's own centre makes its front rectangle face backwards; the
        // tilt about the top edge then swings the lower end away from the body.
        var pose = Matrix4x4.CreateRotationY(MathF.PI, new(c.X, c.Y, c.Z))
            * Matrix4x4.CreateRotationX(CapeTilt, pivot);
        return new(SkinPartKind.Cape, 0, origin, size, 0, 0, Pose: pose);
    }

    /// <summary>
    /// The six faces of a part in model space, pose applied, each with its
    /// rectangle on the sheet.
    /// </summary>
    public static IReadOnlyList<SkinFace> Faces(SkinPart part)
    {
        var inf = part.Inflate;
        var origin = part.Origin - new Vector3(inf);
        var size = part.Size + new Vector3(2f * inf);
        var x0 = origin.X; var y0 = origin.Y; var z0 = origin.Z;
        var x1 = origin.X + size.X; var y1 = origin.Y + size.Y; var z1 = origin.Z + size.Z;

        var u0 = part.U; var v0 = part.V;
        // Sheet rectangles use the uninflated size, so an overlay samples the same pixel count as
        // its base part while its box is larger.
        var w = part.Size.X; var h = part.Size.Y; var d = part.Size.Z;

        // Sheet layout from (U, V): top and bottom on the first d rows, then right, front, left
        // and rear side by side. Example: the head at (0, 0) with 8×8×8 has its top at 8..16 ×
        // 0..8 and its front at 8..16 × 8..16.
        var top = (u0 + d, v0 + 0f, u0 + d + w, v0 + d);
        var bottom = (u0 + d + w, v0 + 0f, u0 + d + 2f * w, v0 + d);
        var right = (u0 + 0f, v0 + d, u0 + d, v0 + d + h);
        var front = (u0 + d, v0 + d, u0 + d + w, v0 + d + h);
        var left = (u0 + d + w, v0 + d, u0 + 2f * d + w, v0 + d + h);
        var rear = (u0 + 2f * d + w, v0 + d, u0 + 2f * d + 2f * w, v0 + d + h);

        // A mirrored part swaps its side rectangles and flips every face horizontally.
        if (part.Mirror) (left, right) = (right, left);

        var pose = part.Pose ?? Matrix4x4.Identity;
        Vector3 P(float x, float y, float z) => Vector3.Transform(new(x, y, z), pose);

        SkinFace F(SkinFaceSide side, Vector3 a, Vector3 b, Vector3 c, Vector3 d, (float X0, float Y0, float X1, float Y1) r)
        {
            // Swapping the u edges makes a mirrored part read each rectangle right to left.
            var ul = part.Mirror ? r.X1 : r.X0;
            var ur = part.Mirror ? r.X0 : r.X1;
            return new(
                part.Kind,
                part.Layer,
                side,
                [a, b, c, d],
                [new(ul, r.Y0), new(ur, r.Y0), new(ur, r.Y1), new(ul, r.Y1)]);
        }

        // Corners run clockwise as seen from outside the box, in step with the UV order, so the
        // area test in ToScreen keeps only outward faces that point to the camera.
        return
        [
            F(SkinFaceSide.Front, P(x0, y1, z1), P(x1, y1, z1), P(x1, y0, z1), P(x0, y0, z1), front),
            F(SkinFaceSide.Back, P(x1, y1, z0), P(x0, y1, z0), P(x0, y0, z0), P(x1, y0, z0), rear),
            F(SkinFaceSide.Right, P(x0, y1, z0), P(x0, y1, z1), P(x0, y0, z1), P(x0, y0, z0), right),
            F(SkinFaceSide.Left, P(x1, y1, z1), P(x1, y1, z0), P(x1, y0, z0), P(x1, y0, z1), left),
            F(SkinFaceSide.Top, P(x0, y1, z0), P(x1, y1, z0), P(x1, y1, z1), P(x0, y1, z1), top),
            F(SkinFaceSide.Bottom, P(x0, y0, z1), P(x1, y0, z1), P(x1, y0, z0), P(x0, y0, z0), bottom),
        ];
    }

    /// <summary>Turn by yaw about Y, then by pitch about X.</summary>
    public static Matrix4x4 Rotation(float yaw, float pitch) =>
        Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateRotationX(pitch);

    /// <summary>Twice the signed screen area of a triangle; positive when clockwise on screen.</summary>
    public static float Area(Vector2 a, Vector2 b, Vector2 c) =>
        (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);

    /// <summary>
    /// Perspective projection of a model point, turned about <see cref="Pivot"/>,
    /// onto the viewport with its centre at the viewport's middle and y pointing down.
    /// </summary>
    /// <returns>The screen position and the turned depth (larger is nearer).</returns>
    public static Vector2 Project(Vector3 p, Matrix4x4 rot, SkinViewport vp, out float z)
    {
        // Points turn about Pivot, the body's middle, so the figure spins in place rather than
        // about its feet.
        var m = Vector3.Transform(p - Pivot, rot);
        z = m.Z;
        // Perspective factor: a point at turned depth z is scaled by D / (D - z). Example: D = 40,
        // z = 8 gives 1.25. z must stay below CameraDistance or the factor flips sign or divides
        // by zero.
        var perspective = vp.CameraDistance / (vp.CameraDistance - m.Z);
        return new(vp.Width / 2f + m.X * vp.Scale * perspective, vp.Height / 2f - m.Y * vp.Scale * perspective);
    }

    /// <summary>One part's visible quads, turned to the camera and projected.</summary>
    public static IReadOnlyList<SkinQuad> Faces(SkinPart part, float yaw, float pitch, SkinViewport vp)
    {
        var rot = Rotation(yaw, pitch);
        // At most three faces of a box point to the camera.
        var output = new List<SkinQuad>(capacity: 3);
        foreach (var face in Faces(part))
        {
            var turned = ToScreen(face, rot, vp);
            if (turned is not null) output.Add(turned);
        }

        return output;
    }

    /// <summary>
    /// All parts' visible quads, turned to the camera and ordered back to front;
    /// at equal depth the base layer comes before the overlay.
    /// </summary>
    public static IReadOnlyList<SkinQuad> Frame(IEnumerable<SkinPart> parts, float yaw, float pitch, SkinViewport vp)
    {
        var rot = Rotation(yaw, pitch);
        var output = new List<SkinQuad>(capacity: 64);
        foreach (var part in parts)
        {
            foreach (var face in Faces(part))
            {
                var turned = ToScreen(face, rot, vp);
                if (turned is not null) output.Add(turned);
            }
        }

        // The sort is stable, and layer 0 before 1 at equal depth lets an overlay draw over its
        // base.
        return output.OrderBy(q => q.Depth).ThenBy(q => q.Layer).ToList();
    }

    private static SkinQuad? ToScreen(SkinFace f, Matrix4x4 rot, SkinViewport vp)
    {
        var screen = new Vector2[4];
        var depth = 0f;
        for (var i = 0; i < 4; i++)
        {
            screen[i] = Project(f.Corners[i], rot, vp, out var z);
            depth += z;
        }

        // Back-facing quads drop out.
        if (Area(screen[0], screen[1], screen[2]) + Area(screen[0], screen[2], screen[3]) <= 0f) return null;
        // Depth is the mean turned z of the four corners; larger means nearer, so the ascending
        // sort in Frame puts far quads first.
        return new(f.Part, f.Layer, f.Side, screen, f.Uv, depth / 4f);
    }
}
