/*
 * Self-update source kinds: Web or Local.
 */
namespace Melrotec.Core.Updates;

public enum SelfUpdateFeedKind
{
    Web,
    Local,
}
