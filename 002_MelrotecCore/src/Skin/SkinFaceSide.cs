/*
 * The six faces of a box-shaped skin part.
 */
namespace Melrotec.Core.Skin;

public enum SkinFaceSide
{
    Front,
    Back,
    Right,
    Left,
    Top,
    Bottom,
}
