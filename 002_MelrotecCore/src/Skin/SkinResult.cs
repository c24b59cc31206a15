/*
 * Skin result: Own, Default or Down.
 */
namespace Melrotec.Core.Skin;

public enum SkinResult
{
    Own,
    Default,
    Down,
}
