/*
 * Kinds of value a key may hold: integer, boolean or string.
 */
namespace Melrotec.Core.Contract;

public enum KeyValueKind
{
    Integer,
    Boolean,
    String,
}
