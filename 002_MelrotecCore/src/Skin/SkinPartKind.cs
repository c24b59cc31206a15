/*
 * Skin parts: head, body, both arms, both legs and a cape.
 */
namespace Melrotec.Core.Skin;

public enum SkinPartKind
{
    Head,
    Body,
    RightArm,
    LeftArm,
    RightLeg,
    LeftLeg,
    Cape,
}
