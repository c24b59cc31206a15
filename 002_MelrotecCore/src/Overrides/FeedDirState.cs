/*
 * Directory state where Link is a separate case from Ok and Missing.
 */
namespace Melrotec.Core.Overrides;

public enum FeedDirState
{
    Missing,
    Ok,
    Link,
}
