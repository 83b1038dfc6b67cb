/*
 * Feed formats are numbered from 1; None (0) is what an unset field holds.
 */
namespace Zalrafen.Data.NewsFeeds
{
    public enum FeedType
    {
        None   = 0,
        RDF_0_9= 1,
        RDF_1_0= 2,
        RSS    = 3,
    }
}
