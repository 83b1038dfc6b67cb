/*
 * Builds a GDI+ Font, either from an installed family name or from a font file whose URI fragment
 * names the wanted family, and keeps that font and the objects behind it until disposed. For a
 * file, the family is chosen in this order: the only family in the file, then an exact name match,
 * then a prefix match. TryCreateGdiFont then falls back across the basic styles when the requested
 * style can't be built. Every failure is logged and ends in a generic exception.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using Zalrafen.Kernel;
namespace Zalrafen.Fonts {
	public sealed class PrivateFont : IDisposable {
		public Font Font { get { return font; } }
		private PrivateFontCollection pfc;
		private FontFamily family;
		private Font font;

		/// <summary>
		/// The finalizer passes false, so it releases nothing; only an explicit Dispose frees the
		/// font, family and collection.
		/// </summary>
		~PrivateFont() { Dispose(false); }
		public void Dispose() { Dispose(true); }

		/// <summary>
		/// Each field is nulled after disposal, so repeated Dispose calls do nothing, and the font
		/// is freed before the family and collection it came from.
		/// </summary>
		private void Dispose(bool disposing) {
			if (disposing) {
				if (font != null) font.Dispose();
				font = null;
				if (family != null) family.Dispose();
				family = null;
				if (pfc != null) pfc.Dispose();
				pfc = null;
			}
		}

		/// <summary>
		/// The name-based path holds no collection or family, so Dispose only frees the font.
		/// </summary>
		public PrivateFont(String family, FontStyle style, float size) {
			font = new Font(family, size, style);
		}

		public PrivateFont(Uri uri, FontStyle style, float size) {
			try {
				pfc = new PrivateFontCollection();
				try {
					pfc.AddFontFile(uri.LocalPath);
				} catch (System.IO.FileNotFoundException) {
					// An existing file that still raises FileNotFoundException means GDI+ could
					// not parse it, so a clearer IOException is raised; the outer catch logs it
					// before the final exception. A truly missing file is swallowed, and the
					// search below runs on the collection as it stands.
					if (System.IO.File.Exists(uri.LocalPath)) {
						throw new System.IO.IOException(String.Format("Microsoft GDI+ is unable to read the font {0}. A possible reason could be missing Microsoft Name and Style tables or the font is corrupt. Please use Microsoft Font Validator to check the font.", uri.LocalPath));
					}
				}
				FontFamily[] families = pfc.Families;
				// Example: a fragment "#My%20Face" decodes to "#My Face", and the loop strips
				// leading hashes to leave "My Face".
				String lookFor = System.Web.HttpUtility.UrlDecode(uri.Fragment);
				while (lookFor.StartsWith("#")) lookFor = lookFor.Substring(1);
				// With exactly one family in the file, the fragment is ignored.
				if (families.Length == 1) {
					font = TryCreateGdiFont(uri, families[0], size, style);
					return; // <- done
				}
				// look for exact hit
				for (int i = 0; i < families.Length; ++i) {
					if (String.Equals(lookFor, families[i].Name, StringComparison.InvariantCultureIgnoreCase)) {
						font = TryCreateGdiFont(uri, families[i], size, style);
						return; // <- done
					}
				}
				// no exact hit, just look for a prefix...
				for (int i = 0; i < families.Length; ++i) {
					// Example: "My Face" matches a family named "My Face Light"; the first such
					// family in collection order wins.
					if (families[i].Name.StartsWith(lookFor, StringComparison.InvariantCultureIgnoreCase)) {
						VLog.Warning("Typeface", String.Format("Conversion from WPF to GDI font. Assuming GDI FontFamily '{0}'/{1} matches WPF '{2}'", families[i].Name, style, lookFor), VPopup.Never);
						font = TryCreateGdiFont(uri, families[i], size, style);
						return; // <- done
					}
				}
				// Reached when nothing matched, including an empty collection; the code then falls
				// through to the throw below.
				VLog.Error("Typeface", String.Format("Conversion from WPF to GDI font. Couldn't resolve WPF FontFamily {0} to GDI", lookFor), VPopup.Never);
			} catch (Exception ex) {
				VLog.Error("Typeface", String.Format("Load GDI Font {0} failed", uri), ex, VPopup.Never);
			}
			throw new Exception("could not create GDI font");
		}

		private Font TryCreateGdiFont(Uri uri, FontFamily family, float size, FontStyle style) {
			Font gdiFont = null;
			try {
				gdiFont = new Font(family, size, style);
			} catch (Exception ex) {
				VLog.Error("Typeface", String.Format("Load GDI Font {0} failed", uri), ex, VPopup.Never);
			}
			if (gdiFont != null) return gdiFont;
			VLog.Warning("Typeface", String.Format("Inconsistent Font: {0}", uri), VPopup.Never);
			VLog.Warning("Typeface", "Windows Font Style (GDI) seems to mismatch the Font Weight Classification (WPF)", VPopup.Never);
			// Tries Regular, Bold, Italic and Bold Italic in that order, skipping the requested
			// style and any the family lacks, and returns the first that constructs. The result's
			// style then differs from what was asked.
			foreach (FontStyle combo in allStyles) {
				if (combo != style && family.IsStyleAvailable(combo)) {
					try {
						gdiFont = new Font(family, size, combo);
						VLog.Warning("Typeface", String.Format("trying style {0}: succeeded!", combo), VPopup.Never);
						return gdiFont;
					} catch (Exception) {
						VLog.Error("Typeface", String.Format("trying style {0}: failed!", combo), VPopup.Never);
					}
				}
			}
			throw new Exception("Couldn't find a matching GDI Fonts Style!");
		}

		static FontStyle[] allStyles = { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Italic | FontStyle.Bold };

		/// <summary>
		/// True only when the requested name is not the default family but the held font's family
		/// is; false when no font is held.
		/// </summary>
		public bool IsFallBackFont(string family) {
			if (String.Equals(family, VResGdiFontRG.DEFAULT_FONTFAMILY, StringComparison.InvariantCultureIgnoreCase)) {
				return false;
			} else if (font != null && String.Equals(font.FontFamily.Name, VResGdiFontRG.DEFAULT_FONTFAMILY, StringComparison.InvariantCultureIgnoreCase)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// A null wrapper maps to null; the returned Font stays owned by this object and is
		/// disposed with it.
		/// </summary>
		public static implicit operator Font(PrivateFont pf) {
			if (pf == null) return null;
			return pf.font;
		}
	}
}
