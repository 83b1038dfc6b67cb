using System.ComponentModel;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Designer.Fonts;
using Zalrafen.Fonts;

namespace Zalrafen.Tests
{
    public class EditorsTests
    {
        static T Find<T>(Control root, System.Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && match(t)) return t;
                t = Find(c, match);
                if (t != null) return t;
            }
            return null;
        }

        // The Designer opens a text style through the style's Editor attribute; picking an effect
        // for a layer in that editor has to land in the style.
        [Fact]
        public void FontStyleEditorWritesTheChosenLayerEffectIntoTheStyle()
        {
            var style = new VTextureFontStyle();
            var editor = (IFontPropertiesEditor)TypeDescriptor.GetEditor(style, typeof(IFontPropertiesEditor));
            Assert.NotNull(editor);
            editor.FontProperties = style;

            var main = Find<VTextureFontEffectControl>((Control)editor, c => c.Text == "Main");
            Assert.NotNull(main);
            Find<ComboBox>(main, c => true).SelectedIndex = 2;

            Assert.IsType<VTextureFontBlurEffect>(style.MainEffect);
            Assert.Null(style.FrontEffect);
            editor.Dispose();
        }
    }
}
