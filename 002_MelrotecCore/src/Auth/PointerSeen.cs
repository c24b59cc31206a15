/*
 * Three-way verdict where Silent stands beside Same and Different and needs its own handling.
 */
namespace Melrotec.Core.Auth;

public enum PointerSeen
{
    Same,
    Different,
    Silent,
}
