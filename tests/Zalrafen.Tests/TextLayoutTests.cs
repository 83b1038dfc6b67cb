using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Xunit;
using Zalrafen.Fonts;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
	/// <summary>
	/// A text node's font, font metrics and layout resources, as BlockText asks for them (VResWindowsFontRG,
	/// FontMetricsRG, BlockTextEnriched.TXRG), on DirectWrite's stand-in.
	/// </summary>
	public class TextLayoutTests
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		static readonly Assembly Kernel = typeof(VTypeface2).Assembly;

		static object Member(object o, string name)
		{
			Type t = o as Type ?? o.GetType();
			object target = o is Type ? null : o;
			PropertyInfo p = t.GetProperty(name, Any);
			return p != null ? p.GetValue(target) : t.GetField(name, Any).GetValue(target);
		}

		static VResource Generate(Type generator, VRenderer renderer, object parameterSet)
		{
			var rg = (IResourceGenerator)Member(generator, "SINGLETON");
			return rg.GenerateResource(null, renderer.ResourceManager, null, (ValueType)parameterSet, renderer.Device);
		}

		static VResWindowsFont Font(VRenderer renderer, VTypeface2 typeface)
		{
			object ps = Activator.CreateInstance(Kernel.GetType("Zalrafen.Fonts.VResWindowsFontPS"), typeface);
			return (VResWindowsFont)Generate(Kernel.GetType("Zalrafen.Fonts.VResWindowsFontRG"), renderer, ps);
		}

		/// <summary>BlockText's layout of one line in one font: near aligned, kerned, no box size given.</summary>
		static VResText Layout(VRenderer renderer, VResFontMetrics metrics, string text)
		{
			object enriched = Activator.CreateInstance(Kernel.GetType("Zalrafen.Fonts.StringEnriched"), Any, null, new object[] { text }, null);
			Type psType = typeof(BlockTextEnriched).GetNestedType("TextAdvPS", Any);
			object ps = psType.GetConstructors(Any)[0].Invoke(new object[] { enriched, new[] { metrics }, 0f, 1f, VStringAlignment.Near,
				VerticalTextAlignment.FirstLine, true, WrapType.Word, 0f, 0f, BoundingBoxDefinition.Dynamic, false, MonospaceType.Default, 1f,
				'\0', false, 1f, 0f, 0f });
			return (VResText)Generate(typeof(BlockTextEnriched).GetNestedType("TXRG", Any), renderer, ps);
		}

		/// <summary>
		/// DejaVu Sans (2048 units per em) at the layout's 1728 DIPs, in renderer units (96/72 per DIP): 1.125 per
		/// design unit. "Hello AV World" advances 15284 units, less the kerning of A-V (131) and W-o (120).
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void HelloAVWorld_LaysOutInDejaVuSans(bool projectFont)
		{
			const string dejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
			VRenderer renderer = PrimitivesTests.Renderer();
			string root = Path.Combine(Path.GetTempPath(), "zt_" + Guid.NewGuid().ToString("N"));
			try
			{
				VTypeface2 typeface = new VTypeface2(new Typeface("DejaVu Sans"));
				if (projectFont)
				{
					var project = new ZalrafenProjectSchemeManager(root, false);
					project.EnsureFolder(DataPool.Fonts);
					File.Copy(dejaVu, project.FullPath(DataPool.Fonts, "DejaVuSans.ttf"));
					renderer.UriManager = new UriManager(null);
					renderer.UriManager.SchemeManagers.Add(project);
					typeface = VTypeface2.GetTypefaces(renderer.UriManager).Single();
					Assert.False(typeface.IsSystemSource);
				}

				VResWindowsFont font = Font(renderer, typeface);
				Assert.True(font.IsValid);
				Assert.Equal(projectFont, font.HasProjectFont);
				object metricsPS = Activator.CreateInstance(Kernel.GetType("Zalrafen.Fonts.FontMetricsPS"), font, CharacterSets.Latin);
				var metrics = (VResFontMetrics)Generate(Kernel.GetType("Zalrafen.Fonts.FontMetricsRG"), renderer, metricsPS);
				Assert.True(metrics.IsValid);

				VResText text = Layout(renderer, metrics, "Hello AV World");
				Assert.True(text.IsValid);
				VText vtext = text.Text;
				// The two spaces advance the pen but make no character.
				Assert.Equal(12, (int)Member(vtext, "VCharCount"));
				Assert.Equal(1, (int)Member(vtext, "lineCount"));
				VChar[] chars = vtext.VChars.Take(12).ToArray();
				ushort[] glyphs = "HelloAVWorld".Select(c => metrics.FontMetrics.MapUnicodeToGlyphIndex(c)).ToArray();
				Assert.Equal(glyphs, chars.Select(c => (ushort)(char)Member(c, "Character")));
				Assert.Equal(43, glyphs[0]);

				// A and V have the same left side bearing: V follows A by A's advance less their kerning.
				Assert.Equal((1401 - 131) * 1.125f, chars[6].Origin.X - chars[5].Origin.X, 2);

				var low = (SlimDX.Vector3)Member(vtext, "LowLeftFront");
				var high = (SlimDX.Vector3)Member(vtext, "UpRightRear");
				Assert.Equal(0, low.X, 2);
				Assert.Equal((15284 - 131 - 120) * 1.125f, high.X, 1);
				// From the descent below the baseline to the ascent above it (the Windows values of OS/2).
				Assert.Equal(-483 * 1.125f, low.Y, 2);
				Assert.Equal(1901 * 1.125f, high.Y, 2);
			}
			finally
			{
				if (Directory.Exists(root)) Directory.Delete(root, true);
			}
		}

		/// <summary>
		/// A text effect's result starts as a copy of its source text, first anew, then refilled in the former result: both
		/// keep the source's follow-up baseline, where the text that follows starts.
		/// </summary>
		[Fact]
		public void TextEffect_KeepsTheSourceFollowUpBaseline()
		{
			VRenderer renderer = PrimitivesTests.Renderer();
			object metricsPS = Activator.CreateInstance(Kernel.GetType("Zalrafen.Fonts.FontMetricsPS"),
				Font(renderer, new VTypeface2(new Typeface("DejaVu Sans"))), CharacterSets.Latin);
			var metrics = (VResFontMetrics)Generate(Kernel.GetType("Zalrafen.Fonts.FontMetricsRG"), renderer, metricsPS);
			VResText source = Layout(renderer, metrics, "Hello");
			var effect = new TextEffectAlpha(new VScene(), "alpha") { TextSource = source };
			var ps = (ValueType)DesignerEditorsTests.Call(effect, "GetParameterSet");
			IResourceGenerator rg = effect;
			var result = (VResText)rg.GenerateResource(effect, renderer.ResourceManager, null, ps, renderer.Device);
			Assert.NotEqual(0f, source.Text.FollowUpBaseLine);
			Assert.Equal(source.Text.FollowUpBaseLine, result.Text.FollowUpBaseLine);
			result = (VResText)rg.GenerateResource(effect, renderer.ResourceManager, result, ps, renderer.Device);
			Assert.Equal(source.Text.FollowUpBaseLine, result.Text.FollowUpBaseLine);
		}

		/// <summary>
		/// A font that is not installed: the font resource stays invalid (logged as "Load font failed"), so BlockText
		/// has no metrics to give, and the layout of the text without them is no text.
		/// </summary>
		[Fact]
		public void MissingFont_GivesNoFontAndNoText()
		{
			VRenderer renderer = PrimitivesTests.Renderer();
			VResWindowsFont font = Font(renderer, new VTypeface2(new Typeface("No Such Family")));
			Assert.False(font.IsValid);
			Assert.Null(font.DirectWriteFont);
			Assert.False(Layout(renderer, null, "Hello AV World").IsValid);
		}

		/// <summary>The Extended character set lies beyond U+FFFF: U+10041 (Linear B) does not come back as 'A'.</summary>
		[Fact]
		public void ExtendedCharacterSet_GivesNoBasicPlaneCodes()
		{
			Assert.DoesNotContain((ushort)'A', UnicodeBlockCollection.GetUnicodes(CharacterSets.Extended));
		}

		/// <summary>A simulated bold face ("Bold*") stays simulated in the font resource, which keeps a clone of it.</summary>
		[Fact]
		public void SimulatedBoldTypeface_StaysSimulatedInItsFont()
		{
			VTypeface2 bold = VTypeface2.ParseTypeface("DejaVu Sans, Bold*");
			VResWindowsFont font = Font(PrimitivesTests.Renderer(), bold);
			Assert.True(font.VTypeface.IsBoldSimulated);
			Assert.Equal(bold, font.VTypeface);
		}
	}
}
