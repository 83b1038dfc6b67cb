using System;
using Xunit;
using Zalrafen.Kernel.IO;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
	public class UriTests
	{
		[Fact]
		public void ProjectScheme_ListsPoolEntriesOfAPlainUriPattern()
		{
			string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zt_" + Guid.NewGuid().ToString("N"));
			var mgr = new ZalrafenProjectSchemeManager(root, false);
			try
			{
				mgr.EnsureFolder(DataPool.Images);
				System.IO.File.WriteAllText(mgr.FullPath(DataPool.Images, "a1.png"), "x");
				System.IO.File.WriteAllText(mgr.FullPath(DataPool.Images, "a2.png"), "x");
				System.IO.File.WriteAllText(mgr.FullPath(DataPool.Images, "b+1.jpg"), "x");

				Uri[] entries = mgr.GetEntries(ZalrafenProjectSchemeManager.GetUri(DataPool.Images, "a*.png"));

				Assert.Equal(2, entries.Length);
				long offset, length;
				string path = mgr.GetLocalFSPath(entries[0], out offset, out length, KeepFilename.Yes, false);
				Assert.True(System.IO.File.Exists(path));
				Assert.Equal(1, length);

				// A pool address as the Designer's file browser makes it leads to the file in the pool's folder,
				// a '+' in the name kept as written.
				ZalrafenUri jpg = ZalrafenUri.FromDataPool(DataPool.Images, "b+1.jpg");
				DataPool pool;
				Assert.True(jpg.TryGetDataPool(out pool));
				Assert.Equal(DataPool.Images, pool);
				Assert.Equal(mgr.FullPath(DataPool.Images, "b+1.jpg"), mgr.GetLocalFSPath(jpg, out offset, out length, KeepFilename.Yes, false));
				// So does the pattern an image sequence makes of a numbered file's address.
				var wildcard = typeof(Zalrafen.ImageProc.ImageSequenceTexture).GetNestedType("IMGSEQ", System.Reflection.BindingFlags.NonPublic).GetMethod("GetWildcard", new[] { typeof(Uri), typeof(UriManager) });
				Assert.Equal(mgr.FullPath(DataPool.Images, "b+*.jpg"), ((Uri)wildcard.Invoke(null, new object[] { new Uri(mgr.FullPath(DataPool.Images, "b+1.jpg")), null })).LocalPath);
				// A pool's folder asked for as a folder gives its path.
				Assert.Equal(mgr.FullPath(DataPool.Images), mgr.GetLocalFSPath(ZalrafenUri.FromDataPool(DataPool.Images, ""), out offset, out length, KeepFilename.No, true));
			}
			finally
			{
				System.IO.Directory.Delete(root, true);
			}
		}

		// The font selector's system font address names the family and style the typeface is made of.
		[Fact]
		public void SystemFontUri_ImportsThatFamilyAndStyle()
		{
			var typeface = Zalrafen.Fonts.VTypeface2.Import(ZalrafenUri.MakeSystemFont("DejaVu Sans", System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic), null);
			Assert.Equal("DejaVu Sans", typeface.Source);
			Assert.True(typeface.IsSystemSource);
			Assert.Equal("Bold", typeface.WeightName);
			Assert.Equal("Italic", typeface.StyleName);
		}

		// The MakeURL node builds an HTTP address from a query typed without its leading '?'.
		[Fact]
		public void MakeUrl_HttpQueryWithoutQuestionMark_GivesTheAddress()
		{
			var scene = new Zalrafen.Kernel.Sys.VScene();
			var url = new Zalrafen.Text.MakeURL(scene, "url") { Scheme = Zalrafen.Text.MakeURL.UriScheme.HTTP, Host = "example.org", Path = "news", Query = "page=2" };
			scene.Phase_Validate(null, null);
			Assert.Equal("http://example.org/news?page=2", url.Uri?.ToString());
		}

		// Property values and data reach a Uri property as asset addresses; text that is no address
		// becomes null instead of an error.
		[Fact]
		public void TextConvertedToAUriValue_TakesAddressesAndRejectsJunkQuietly()
		{
			Uri asset = (Uri)Zalrafen.Kernel.CModel.VConvert.ChangeType("internal://Images/checker.png", typeof(Uri));
			Assert.Equal("internal", asset.Scheme);
			Assert.Equal("checker.png", System.IO.Path.GetFileName(asset.AbsolutePath));
			Assert.Null(Zalrafen.Kernel.CModel.VConvert.ChangeType("::no uri::", typeof(Uri)));
		}
	}
}
