/*
 * Exercises FeedReader over a UriManager whose sole scheme manager serves files from the Feeds
 * folder beside the test binaries. Poll builds a fresh manager and reader for one file and polls
 * it once; the tests then read the detected FeedType, the channel and its items.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalrafen.Data.NewsFeeds;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Tests
{
	/// <summary>The news feed reader over the kernel's UriManager, as a project sets it up.</summary>
	public class FeedTests
	{
		private static FeedReader Poll(string file)
		{
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Feeds");
			var uriManager = new UriManager(null);
			uriManager.SchemeManagers.Add(new FileSchemeManager(dir, true));
			var reader = new FeedReader(new Uri(Path.Combine(dir, file)), uriManager);
			reader.Poll(false);
			return reader;
		}

		[Fact]
		public void ReadsRss2AndRdf10Feeds()
		{
			var rss = Poll("rss2.xml");
			Assert.Equal(FeedType.RSS, rss.FeedType);
			Assert.Equal("Studio news", rss.Feed.GetChannel().Title);
			Assert.Equal(new[] { "Rain in the north", "Match postponed" }, rss.Feed.GetItems().Select(i => i.Title));

			var rdf = Poll("rdf10.xml");
			Assert.Equal(FeedType.RDF_1_0, rdf.FeedType);
			Assert.Equal("Headlines", rdf.Feed.GetChannel().Title);
			Assert.Equal("Bridge reopens", rdf.Feed.GetItems()[0].Title);
		}

		[Fact]
		public void MalformedFeedLeavesNoDocumentAndNoType()
		{
			// A file that fails to parse leaves Feed null, FeedType None and Generation at 0.
			var reader = Poll("broken.xml");
			Assert.Null(reader.Feed);
			Assert.Equal(FeedType.None, reader.FeedType);
			Assert.Equal(0u, reader.Generation);
		}
	}
}
