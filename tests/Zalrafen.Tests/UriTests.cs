using System;
using Xunit;
using Zalrafen.Kernel.IO;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
	public class UriTests
	{
		[Fact]
		public void FromDataPool_GivesZalrafenAddressOfThePool()
		{
			Uri a = UriEx.FromDataPool(DataPool.Fonts, "Arial.ttf");
			Uri b = UriEx.FromString("zalrafen://Fonts/Arial.ttf");
			Assert.True(UriEx.IsZalrafen(a));
			Assert.Equal("Fonts", a.Host, ignoreCase: true);
			Assert.True(UriEx.RealEquals(a, b));
			DataPool pool;
			Assert.True(((ZalrafenUri)a).TryGetDataPool(out pool));
			Assert.Equal(DataPool.Fonts, pool);
			// The pool's own name is the host, also for a pool other versions name differently.
			Assert.Equal("Scenes", UriEx.FromDataPool(DataPool.Scenes, "a.vsz").Host, ignoreCase: true);
		}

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
				System.IO.File.WriteAllText(mgr.FullPath(DataPool.Images, "b.jpg"), "x");

				Uri[] entries = mgr.GetEntries(ZalrafenProjectSchemeManager.GetUri(DataPool.Images, "a*.png"));

				Assert.Equal(2, entries.Length);
				long offset, length;
				string path = mgr.GetLocalFSPath(entries[0], out offset, out length, KeepFilename.Yes, false);
				Assert.True(System.IO.File.Exists(path));
				Assert.Equal(1, length);
			}
			finally
			{
				System.IO.Directory.Delete(root, true);
			}
		}

		[Fact]
		public void SystemFontUri_DecodesFamilyAndStyle()
		{
			Uri u = ZalrafenUri.MakeSystemFont("Arial", System.Drawing.FontStyle.Bold);
			Assert.True(UriEx.IsSystemFont(u));
			Assert.Equal("Arial", UriEx.SystemFontFamilyName(u));
			Assert.Equal(System.Drawing.FontStyle.Bold, UriEx.SystemFontStyle(u));
		}

		[Fact]
		public void UriCreateCoerced_TakesUrisAndRejectsJunkQuietly()
		{
			Assert.True(UriEx.IsInternal("internal://Images/checker.png".UriCreateCoerced(false)));
			Assert.Null("::no uri::".UriCreateCoerced(false));
			Assert.False(UriEx.RealEquals(UriEx.FromString("http://a.example/x#1"), UriEx.FromString("http://a.example/x#2")));
		}
	}
}
