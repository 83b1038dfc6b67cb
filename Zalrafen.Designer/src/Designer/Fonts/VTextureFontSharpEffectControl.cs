using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer.Fonts
{
    /// <summary>
    /// Effect editor of the plain (sharp) texture font effect, named by the effect's Editor
    /// attribute: the effect has no settings, so only its preview is offered.
    /// </summary>
    public class VTextureFontSharpEffectControl : UserControl, ITextureFontEffectEditor
    {
        private Zalrafen.Fonts.VTextureFontSharpEffect effect;

        public VTextureFontSharpEffectControl()
        {
            this.Controls.Add(new Label { Text = "No settings", AutoSize = true, Location = new Point(8, 8) });
        }

        public Zalrafen.Fonts.ITextureFontEffect Effect
        {
            get { return this.effect; }
            set { this.effect = value is Zalrafen.Fonts.VTextureFontSharpEffect ? (Zalrafen.Fonts.VTextureFontSharpEffect)value : default(Zalrafen.Fonts.VTextureFontSharpEffect); }
        }

        public Image Preview
        {
            get { return VTextureFontEffectIconGenerator.CreatePreview(null, this.effect); }
        }

        // The effect cannot change, so neither event is ever raised.
        public event EventHandler PreviewChanged { add { } remove { } }
        public event EventHandler EffectModified { add { } remove { } }
    }
}
