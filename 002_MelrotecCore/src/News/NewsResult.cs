/*
 * News result, where Empty is kept apart from Bad and Down.
 */
namespace Melrotec.Core.News;

public enum NewsResult
{
    Ok,
    Empty,
    Bad,
    Down,
}
