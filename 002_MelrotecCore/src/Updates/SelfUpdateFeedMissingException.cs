/*
 * A missing update feed; the update flow reports it as NO_FEED.
 */
namespace Melrotec.Core.Updates;

public sealed class SelfUpdateFeedMissingException(string message, Exception? inner = null)
    : Exception(message, inner);
