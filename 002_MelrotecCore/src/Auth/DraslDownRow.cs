/*
 * Cases with explicit, gapped integer values, so casts and stored numbers depend on these exact
 * numbers.
 */
namespace Melrotec.Core.Auth;

public enum DraslDownRow
{
    NotThisBranch = 0,
    NoSession = 3,
    NoInstall = 4,
    Play = 5,
    PackChanged = 6,
    ServerOn = 7,
    Silent = 8,
}
