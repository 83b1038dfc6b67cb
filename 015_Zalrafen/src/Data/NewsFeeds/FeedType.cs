/*
 * Feed formats; None is the default value, zero, of the enum.
 */
namespace Zalrafen.Data.NewsFeeds
{
    public enum FeedType { None, RDF_0_9, RDF_1_0, RSS }
}
