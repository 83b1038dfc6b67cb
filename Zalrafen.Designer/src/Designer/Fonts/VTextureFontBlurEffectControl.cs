using System;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Fonts;

namespace Zalrafen.Designer.Fonts
{
    /// <summary>
    /// Effect editor of the blur texture font effect, named by the effect's Editor attribute: the
    /// blur level, one button each. A click builds the new effect, then reports the preview and
    /// the change (in that order, as the outline editor does).
    /// </summary>
    public class VTextureFontBlurEffectControl : UserControl, ITextureFontEffectEditor
    {
        private readonly RadioButton[] levels;
        private VTextureFontBlurEffect effect;
        private bool noEvents;

        public VTextureFontBlurEffectControl()
        {
            VTextureFontBlurLevel[] values = (VTextureFontBlurLevel[])Enum.GetValues(typeof(VTextureFontBlurLevel));
            this.levels = new RadioButton[values.Length];
            GroupBox box = new GroupBox { Text = "Blur", Dock = DockStyle.Top, Height = 24 + 22 * values.Length };
            for (int i = 0; i < values.Length; i++)
            {
                this.levels[i] = new RadioButton { Text = values[i].ToString(), Tag = values[i], AutoSize = true, Location = new Point(10, 18 + 22 * i) };
                this.levels[i].CheckedChanged += new EventHandler(this.level_CheckedChanged);
                box.Controls.Add(this.levels[i]);
            }
            this.Controls.Add(box);
        }

        public ITextureFontEffect Effect
        {
            get { return this.effect; }
            set
            {
                // Another kind of effect is replaced by the blur effect's default (Low).
                this.effect = value is VTextureFontBlurEffect ? (VTextureFontBlurEffect)value : default(VTextureFontBlurEffect);
                this.UpdateAll();
            }
        }

        public Image Preview
        {
            get { return VTextureFontEffectIconGenerator.CreatePreview(null, this.effect); }
        }

        public event EventHandler PreviewChanged;
        public event EventHandler EffectModified;

        private void UpdateAll()
        {
            this.noEvents = true;
            try
            {
                foreach (RadioButton rb in this.levels)
                    rb.Checked = (VTextureFontBlurLevel)rb.Tag == this.effect.BlurLevel;
                if (this.PreviewChanged != null) this.PreviewChanged(this, EventArgs.Empty);
            }
            finally
            {
                this.noEvents = false;
            }
        }

        private void level_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            if (this.noEvents || !rb.Checked) return;

            this.effect = new VTextureFontBlurEffect((VTextureFontBlurLevel)rb.Tag);
            this.UpdateAll();
            if (this.EffectModified != null) this.EffectModified(this, EventArgs.Empty);
        }
    }
}
