/*
 * Edits an outline font effect through two groups of radio buttons, one for outline weight and one
 * for blur level. Setting Effect copies the effect's values into the buttons through UpdateAll,
 * which then raises PreviewChanged. Changing any button rebuilds an effect from both groups,
 * passes it through UpdateAll again and finally raises EffectModified. The noEvents flag is the
 * state these paths share: it keeps the button writes made by UpdateAll from re-entering the
 * change handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer.Fonts
{
    public partial class VTextureFontOutlineEffectControl : UserControl, ITextureFontEffectEditor
    {
        /// <summary>
        /// True only while UpdateAll writes Checked values; without it each write would fire the
        /// change handler and rebuild the effect halfway through an update.
        /// </summary>
        private bool noEvents = false;

        private Zalrafen.Fonts.VTextureFontOutlineEffect effect;

        public VTextureFontOutlineEffectControl()
        {
            this.InitializeComponent();
        }

        #region ITextureFontEffectEditor Members

        public Zalrafen.Fonts.ITextureFontEffect Effect
        {
            get
            {
                return this.effect;
            }
            set
            {
                // Any value that is not an outline effect, null included, is replaced by the
                // type's default value instead of raising an error.
                this.effect = value is Zalrafen.Fonts.VTextureFontOutlineEffect ? (Zalrafen.Fonts.VTextureFontOutlineEffect)value : default(Zalrafen.Fonts.VTextureFontOutlineEffect);
                this.UpdateAll();
            }
        }

        public Image Preview
        {
            get
            {
                // The icon generator is asked for a preview of the current effect each time this
                // property is read, with null as its first argument.
                return VTextureFontEffectIconGenerator.CreatePreview(null, this.effect);
            }
        }

        private EventHandler previewChanged;
        public event EventHandler PreviewChanged
        {
            add { this.previewChanged += value; }
            remove { this.previewChanged -= value; }
        }

        private EventHandler effectModified;
        public event EventHandler EffectModified
        {
            add { this.effectModified += value; }
            remove { this.effectModified -= value; }
        }

        #endregion

        /// <summary>
        /// Each button is checked only if the effect's value equals its option, so a value matching
        /// none of the four leaves that group with nothing checked. PreviewChanged is raised inside
        /// the try, so its handlers still run with noEvents set, and the finally block clears the
        /// flag even if a handler throws.
        /// </summary>
        private void UpdateAll()
        {
            this.noEvents = true;
            try
            {
                this.rbBlurNone.Checked = this.effect.BlurLevel == Zalrafen.Fonts.VTextureFontOutlineBlur.None;
                this.rbBlurLow.Checked = this.effect.BlurLevel == Zalrafen.Fonts.VTextureFontOutlineBlur.Low;
                this.rbBlurMedium.Checked = this.effect.BlurLevel == Zalrafen.Fonts.VTextureFontOutlineBlur.Medium;
                this.rbBlurHigh.Checked = this.effect.BlurLevel == Zalrafen.Fonts.VTextureFontOutlineBlur.High;

                this.rbLight.Checked = this.effect.Weight == Zalrafen.Fonts.VTextureFontOutlineWeight.Light;
                this.rbNormal.Checked = this.effect.Weight == Zalrafen.Fonts.VTextureFontOutlineWeight.Normal;
                this.rbBold.Checked = this.effect.Weight == Zalrafen.Fonts.VTextureFontOutlineWeight.Bold;
                this.rbExtraBold.Checked = this.effect.Weight == Zalrafen.Fonts.VTextureFontOutlineWeight.ExtraBold;

                if (this.previewChanged != null)
                {
                    this.previewChanged(this, EventArgs.Empty);
                }
            }
            finally
            {
                this.noEvents = false;
            }
        }

        private void rbLowMediumHigh_CheckedChanged(object sender, EventArgs e)
        {
            // Skips the events caused by UpdateAll's own writes.
            if (this.noEvents) return;

            // These defaults hold when no button in a group is checked, for example after
            // UpdateAll matched none of the options.
            Zalrafen.Fonts.VTextureFontOutlineBlur blur = Zalrafen.Fonts.VTextureFontOutlineBlur.None;
            Zalrafen.Fonts.VTextureFontOutlineWeight weight = Zalrafen.Fonts.VTextureFontOutlineWeight.Normal;

            // Both groups are read in full, so the result does not depend on which of the eight
            // buttons raised the event.
            if (this.rbBlurNone.Checked)
            {
                blur = Zalrafen.Fonts.VTextureFontOutlineBlur.None;
            }
            else if (this.rbBlurLow.Checked)
            {
                blur = Zalrafen.Fonts.VTextureFontOutlineBlur.Low;
            }
            else if (this.rbBlurMedium.Checked)
            {
                blur = Zalrafen.Fonts.VTextureFontOutlineBlur.Medium;
            }
            else if (this.rbBlurHigh.Checked)
            {
                blur = Zalrafen.Fonts.VTextureFontOutlineBlur.High;
            }

            if (this.rbLight.Checked)
            {
                weight = Zalrafen.Fonts.VTextureFontOutlineWeight.Light;
            }
            else if (this.rbNormal.Checked)
            {
                weight = Zalrafen.Fonts.VTextureFontOutlineWeight.Normal;
            }
            else if (this.rbBold.Checked)
            {
                weight = Zalrafen.Fonts.VTextureFontOutlineWeight.Bold;
            }
            else if (this.rbExtraBold.Checked)
            {
                weight = Zalrafen.Fonts.VTextureFontOutlineWeight.ExtraBold;
            }

            // A new effect replaces the old one; UpdateAll then resyncs the buttons and raises
            // PreviewChanged before EffectModified is raised.
            this.effect = new Zalrafen.Fonts.VTextureFontOutlineEffect(weight, blur);
            this.UpdateAll();
            this.OnEffectModified();
        }

        private void OnEffectModified()
        {
            if (this.effectModified != null)
            {
                this.effectModified(this, EventArgs.Empty);
            }
        }
    }
}
